// Stand-in for the add-in's SharePoint context (the host, not rebuilt here): answers the host web URL it was made with.
namespace Meldevia365.BLL.Factories
{
    public class SharepointContextFactory : ISharepointContextFactory
    {
        private readonly string _spHostUrl;

        public SharepointContextFactory(string spHostUrl)
        {
            _spHostUrl = spHostUrl;
        }

        public string GetSpHostUrl()
        {
            return _spHostUrl;
        }
    }
}
