/*
 * One sensor reading, plus the lowest and highest non-null values set since creation or since the
 * last reset.
 */
namespace Processor.Management.Cpu
{
    public class Sensor : ISensor
    {
        private float? _value;

        public Sensor(string name, int index, SensorType sensorType)
        {
            Name = name;
            Index = index;
            SensorType = sensorType;
        }

        public string Name { get; }
        public int Index { get; }
        public SensorType SensorType { get; }
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        public float? Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // A null reading clears the value but leaves Min and Max as they were.
                if (value.HasValue)
                {
                    if (!Min.HasValue || value < Min)
                    {
                        Min = value;
                    }
                    if (!Max.HasValue || value > Max)
                    {
                        Max = value;
                    }
                }
            }
        }

        // Min and Max start over from the current reading.
        public void ResetMinAndMax()
        {
            // When the current value is null, both become null, and the next non-null reading
            // starts them again.
            Min = _value;
            Max = _value;
        }
    }
}
