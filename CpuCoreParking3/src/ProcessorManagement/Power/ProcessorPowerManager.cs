using System;
using System.Globalization;
using System.Text.RegularExpressions;
using MelneZo.CommonTypes;
using Melnezo.Win32.Core;
using Processor.Management.Power.Message;

namespace Processor.Management.Power
{
    /// <summary>
    /// Reads and writes the processor settings of the active power plan through powercfg. The index
    /// getters and the plan switches throw with powercfg's message when it refuses; the responses
    /// carry it instead.
    /// </summary>
    public class ProcessorPowerManager
    {
        private const string PowerCfg = "powercfg";
        private const string CoreParking = "CPMINCORES";
        private const string FrequencyScaling = "PROCTHROTTLEMIN";
        private const string TurboBoost = "PERFBOOSTPOL";
        private const string IdleDisable = "IDLEDISABLE";

        private static readonly Regex _schemeLine = new Regex(@"^\s*Power Scheme GUID:\s*(\S+)\s+\((.*)\)\s*\*?\s*$", RegexOptions.Multiline);

        public int GetCpuCoreParkingIndex(PowerStateType powerState)
        {
            return GetIndex(CoreParking, powerState);
        }

        public int GetCpuFrequencyScalingIndex(PowerStateType powerState)
        {
            return GetIndex(FrequencyScaling, powerState);
        }

        public int GetCpuTurboBoostIndex(PowerStateType powerState)
        {
            return GetIndex(TurboBoost, powerState);
        }

        public bool IsCpuIdleStateEnabled(PowerStateType powerState)
        {
            return GetIndex(IdleDisable, powerState) == 0;
        }

        public SavePowerSettingsResponse SavePowerSettings(SavePowerSettingsRequest request)
        {
            var state = request.PowerState;
            return Respond(new SavePowerSettingsResponse(), () =>
                SetIndex(state, CoreParking, request.CpuCoreParkingIndex)
                ?? SetIndex(state, FrequencyScaling, request.CpuFrequencyScalingIndex)
                ?? SetIndex(state, TurboBoost, request.CpuTurboBoostIndex));
        }

        public Response SaveCpuIdleStateSettings(bool enabledOnAc, bool enabledOnDc)
        {
            return Respond(new Response(), () =>
                SetIndex(PowerStateType.AC, IdleDisable, enabledOnAc ? 0 : 1)
                ?? SetIndex(PowerStateType.DC, IdleDisable, enabledOnDc ? 0 : 1));
        }

        public void UpdateScheme()
        {
            Run("/setactive SCHEME_CURRENT");
        }

        public void SetActiveScheme(Guid schemeGuid)
        {
            Run("/setactive " + schemeGuid);
        }

        public GetAllPowerSchemesResponse GetAllPowerSchemes()
        {
            var response = new GetAllPowerSchemesResponse();
            return Respond(response, () =>
            {
                string output;
                string refusal = Refusal("/list", out output);
                if (refusal == null)
                {
                    foreach (Match match in _schemeLine.Matches(output))
                    {
                        response.PowerSchemes.Add(new PowerScheme
                        {
                            SchemeGuid = new Guid(match.Groups[1].Value),
                            SchemeName = match.Groups[2].Value
                        });
                    }
                }
                return refusal;
            });
        }

        public string GetActivePowerSchemeName()
        {
            try
            {
                var match = _schemeLine.Match(Run("/getactivescheme"));
                return match.Success ? match.Groups[2].Value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static int GetIndex(string setting, PowerStateType powerState)
        {
            string output = Run("/query SCHEME_CURRENT SUB_PROCESSOR " + setting);
            var match = Regex.Match(output, $@"Current {powerState} Power Setting Index:\s*0x([0-9a-fA-F]+)");
            if (!match.Success)
            {
                throw new FormatException($"powercfg gave no {powerState} index for {setting}: {output.Trim()}");
            }
            return int.Parse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private static string SetIndex(PowerStateType powerState, string setting, int value)
        {
            string command = powerState == PowerStateType.AC ? "/setacvalueindex" : "/setdcvalueindex";
            string output;
            return Refusal($"{command} SCHEME_CURRENT SUB_PROCESSOR {setting} {value}", out output);
        }

        /// <summary>
        /// Success when the work gives no refusal; a refusal is the Message, an exception also gives
        /// its StackTrace.
        /// </summary>
        private static T Respond<T>(T response, Func<string> work) where T : Response
        {
            try
            {
                response.Message = work();
                response.Success = response.Message == null;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
                response.StackTrace = ex.StackTrace;
            }
            return response;
        }

        private static string Run(string arguments)
        {
            string output;
            string refusal = Refusal(arguments, out output);
            if (refusal != null)
            {
                throw new InvalidOperationException(refusal);
            }
            return output;
        }

        /// <summary>
        /// powercfg's message when it refuses (non-zero exit), null when it succeeds.
        /// </summary>
        private static string Refusal(string arguments, out string output)
        {
            return ToolRunner.Run(PowerCfg, arguments, out output) == 0 ? null : output.Trim();
        }
    }
}
