// Stand-in for the client of the plug-in's licence server, which cannot be reached here: every check
// is refused.
namespace RenviNo.SyrvePOS.StopListMonitorPlugin
{
    public class SmartLicenseClient
    {
        public SmartLicenseClient(string pluginName, string pluginUuid)
        {
        }

        public bool IsLicenseValid() => false;
    }
}
