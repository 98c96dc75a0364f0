/*
 * Adds an onEventSetText event to the action-running contract for reporting text.
 */
namespace ServiceInterfaces
{
    public interface IAdditionalActionsEvents : IAdditionalActions
    {
        event EventSetText onEventSetText;
    }
}
