/*
 * Declares the class CheckInterfaces, which has no members and no behavior.
 */
namespace ServiceInterfaces
{
    public class CheckInterfaces
    {
    }
}
