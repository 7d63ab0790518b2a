/*
 * Checks and starts Windows services by running sc and reading its text output. It handles the WMI
 * service and the service whose name Ring0.Driver supplies. A query's running flag comes from the
 * STATE line of the output.
 */
using MelneZo.CommonTypes;
using Melnezo.Quickcpu.Infrastructure.Service.Message;
using Melnezo.Win32.Core;

namespace Melnezo.Quickcpu.Infrastructure.Service
{
    /// <summary>
    /// Reads and starts the Windows services the application depends on, through sc.
    /// </summary>
    public class ApplicationDependencyService
    {
        private const string WmiServiceName = "Winmgmt";

        public ServiceStatusResponse IsWmiServiceRunning()
        {
            return QueryService(WmiServiceName);
        }

        public ServiceStatusResponse IsApplicationServiceRunning()
        {
            return QueryService(Ring0.Driver.ServiceName);
        }

        public Response StartWmiService()
        {
            var response = new Response();
            ToolRunner.Run("sc", $"start {WmiServiceName}", response);
            return response;
        }

        private static ServiceStatusResponse QueryService(string serviceName)
        {
            var response = new ServiceStatusResponse();
            ToolRunner.Run("sc", $"query {serviceName}", response);
            // Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes. Example:
            // "STATE : 4 RUNNING" splits into "STATE" and "4 RUNNING", so the flag becomes true,
            // while "1 STOPPED" gives false. With no STATE line, or one containing extra colons,
            // the flag keeps its default of false.
            foreach (var line in response.Message.Split('\n'))
            {
                var parts = line.Split(':');
                if (parts.Length == 2 && parts[0].Trim() == "STATE")
                {
                    response.IsServiceRunning = parts[1].Trim().EndsWith("RUNNING");
                }
            }
            return response;
        }
    }
}
