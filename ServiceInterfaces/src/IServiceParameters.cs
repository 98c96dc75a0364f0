/*
 * A service's identifying values: name, display name, description and TCP port.
 */
namespace ServiceInterfaces
{
    public interface IServiceParameters
    {
        string GetServiceName();
        string GetDisplayName();
        string GetDescription();
        int GetTcpPort();
    }
}
