/*
 * Returns the four-part version of the entry assembly, or of this assembly when GetEntryAssembly
 * returns null.
 */
using System.Reflection;

namespace Melnezo.Quickcpu.Infrastructure.Service
{
    public class VersionManager
    {
        public string GetApplicationVersionString()
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(VersionManager).Assembly;
            return assembly.GetName().Version.ToString();
        }
    }
}
