using System;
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
            return RunTool("schtasks", $"/Create /F /SC ONLOGON /RL HIGHEST /TN \"{taskName}\" /TR \"\\\"{exePath}\\\" {parameter}\"", new Response());
        }

        public Response StartApplicationTaskOnSystemStartupRemove(string taskName)
        {
            return RunTool("schtasks", $"/Delete /F /TN \"{taskName}\"", new Response());
        }

        public RebuildRegistyCacheResponse RebuildRegistyCache()
        {
            var response = new RebuildRegistyCacheResponse();
            RunTool("lodctr", "/R", response);
            return response;
        }

        private static Response RunTool(string fileName, string arguments, Response response)
        {
            try
            {
                string output;
                response.Success = ToolRunner.Run(fileName, arguments, out output) == 0;
                response.Message = output.Trim();
                if (response is RebuildRegistyCacheResponse rebuild)
                {
                    rebuild.Output = response.Message;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;
                response.StackTrace = ex.StackTrace;
            }
            return response;
        }
    }
}
