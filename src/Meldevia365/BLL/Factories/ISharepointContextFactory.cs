/*
 * Supplies the SharePoint host web URL to code that needs it.
 */
namespace Meldevia365.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        string GetSpHostUrl();
    }
}
