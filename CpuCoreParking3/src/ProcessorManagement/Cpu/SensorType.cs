/*
 * Kinds of sensor; Add numbers each sensor's index within its kind.
 */
namespace Processor.Management.Cpu
{
    public enum SensorType
    {
        Clock,
        Multiplier,
        Temperature,
        Load,
        Power,
        Residency,
        Voltage
    }
}
