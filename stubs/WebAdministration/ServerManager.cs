// Stand-in for Microsoft.Web.Administration, the IIS configuration API. There is no IIS on this
// machine: opening the host configuration fails, as it does on a server where the configuration
// cannot be read, and the diagnostics page reports that it could not check the IIS settings.
using System;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public Configuration GetApplicationHostConfiguration()
        {
            throw new PlatformNotSupportedException("IIS is not installed on this machine");
        }

        public void Dispose()
        {
        }
    }

    public class Configuration
    {
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            throw new PlatformNotSupportedException("IIS is not installed on this machine");
        }
    }

    public class ConfigurationSection
    {
        public object GetAttributeValue(string attributeName)
        {
            throw new PlatformNotSupportedException("IIS is not installed on this machine");
        }
    }
}
