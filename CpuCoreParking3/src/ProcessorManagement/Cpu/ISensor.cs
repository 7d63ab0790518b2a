/*
 * A read-only view of one sensor's reading and of the range it has observed.
 */
namespace Processor.Management.Cpu
{
    public interface ISensor
    {
        string Name { get; }
        int Index { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
        void ResetMinAndMax();
    }
}
