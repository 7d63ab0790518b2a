/*
 * Carries the values to save: indexes for core parking, frequency scaling and turbo boost, and a
 * power state.
 */
namespace Processor.Management.Power.Message
{
    public class SavePowerSettingsRequest
    {
        public int CpuCoreParkingIndex { get; set; }
        public int CpuFrequencyScalingIndex { get; set; }
        public int CpuTurboBoostIndex { get; set; }
        public PowerStateType PowerState { get; set; }
    }
}
