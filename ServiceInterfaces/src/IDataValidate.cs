/*
 * Sets and checks data by name, prefix and position, returning a uint code and error text.
 */
namespace ServiceInterfaces
{
    public interface IDataValidate
    {
        uint SetData(string name, string prefix, uint pos, uint count, out string errMessage);
        uint CheckData(string name, string prefix, uint pos, out string errMessage);
    }
}
