using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.RemoteSync
{
    public static class MobileWebServiceFactory
    {
        /// <summary>A proxy of the web service at the server of the settings.</summary>
        public static MobileWebService NewService()
        {
            return new MobileWebService { Url = Settings.ServerUrl + "MobileService.asmx" };
        }
    }
}
