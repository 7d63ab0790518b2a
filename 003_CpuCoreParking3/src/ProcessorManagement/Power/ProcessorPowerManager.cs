using System;
using Processor.Management.Power.Message;

namespace Processor.Management.Power
{
    // SKELETON: completed by issue 4.
    public class ProcessorPowerManager
    {
        public int GetCpuCoreParkingIndex(PowerStateType powerState) { return 0; }
        public int GetCpuFrequencyScalingIndex(PowerStateType powerState) { return 0; }
        public int GetCpuTurboBoostIndex(PowerStateType powerState) { return 0; }
        public SavePowerSettingsResponse SavePowerSettings(SavePowerSettingsRequest request) { return new SavePowerSettingsResponse(); }
        public void UpdateScheme() { }
        public GetAllPowerSchemesResponse GetAllPowerSchemes() { return new GetAllPowerSchemesResponse(); }
        public string GetActivePowerSchemeName() { return null; }
        public void SetActiveSchemeG(Guid schemeGuid) { }
    }
}
