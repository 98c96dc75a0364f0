/*
 * Looks up the pause_24 bitmap by name in the assembly's embedded resources each time it is read.
 */
namespace DP_MIVOVIAPrint.Properties
{
    using System.Drawing;
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan = new ResourceManager("DP_MIVOVIAPrint.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap pause_24
        {
            get { return (Bitmap)resourceMan.GetObject("pause_24"); }
        }
    }
}
