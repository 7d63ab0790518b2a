/*
 * Wraps two command-line tools: schtasks creates or deletes a logon task, and lodctr rebuilds the
 * performance counter settings. Each method returns the Response that ToolRunner.Run filled.
 */
using MelneZo.CommonTypes;
using Melnezo.Quickcpu.Infrastructure.Service.Message;
using Melnezo.Win32.Core;

namespace Melnezo.Quickcpu.Infrastructure.Service
{
    /// <summary>
    /// Startup task and performance counter upkeep through schtasks and lodctr.
    /// </summary>
    public class SystemService
    {
        public Response StartApplicationTaskOnSystemStartup(string exePath, string parameter, string taskName)
        {
            var response = new Response();
            // /F replaces a task of the same name, /SC ONLOGON runs it at logon, and /RL HIGHEST
            // runs it with the highest privileges. The exe path is wrapped in escaped quotes so
            // spaces survive: C:\My App\q.exe with parameter -t gives /TR "\"C:\My App\q.exe\"
            // -t".
            ToolRunner.Run("schtasks", $"/Create /F /SC ONLOGON /RL HIGHEST /TN \"{taskName}\" /TR \"\\\"{exePath}\\\" {parameter}\"", response);
            return response;
        }

        public Response StartApplicationTaskOnSystemStartupRemove(string taskName)
        {
            var response = new Response();
            ToolRunner.Run("schtasks", $"/Delete /F /TN \"{taskName}\"", response);
            return response;
        }

        public RebuildRegistryCacheResponse RebuildRegistryCache()
        {
            var response = new RebuildRegistryCacheResponse();
            // Output is set only when Run reports success; otherwise it stays null.
            if (ToolRunner.Run("lodctr", "/R", response))
            {
                response.Output = response.Message;
            }
            return response;
        }
    }
}
