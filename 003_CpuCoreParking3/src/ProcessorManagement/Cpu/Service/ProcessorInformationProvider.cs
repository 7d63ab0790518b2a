using Processor.Management.Cpu.Service.Message;

namespace Processor.Management.Cpu.Service
{
    // SKELETON: completed by issue 3.
    public class ProcessorInformationProvider
    {
        public LoadDriverResponse LoadDriver() { return new LoadDriverResponse(); }
        public void UnloadDriver() { }
        public GetProcessorBasicInformationResponse GetProcessorBasicInformation() { return new GetProcessorBasicInformationResponse { CpuInformation = new Model.CpuBasicInformation { NumberOfCores = -1, NumberOfLogicalCores = -1 } }; }
        public CpuIdResponse GetCpuIdResponse() { return new CpuIdResponse(); }
        public GetCpuCacheInfoViewResponse GetCpuCacheInfoView() { return new GetCpuCacheInfoViewResponse(); }
        public double GetMaxCpuFrequency() { return 0; }
        public double GetCurrentCpuFrequency() { return 0; }
        public GetProcessorSensorInformationResponse GetProcessorSensorInformation() { return new GetProcessorSensorInformationResponse(); }
    }
}
