/*
 * Holds one sensor's type and its current, lowest, highest and recorded readings as properties on
 * a CObject, each registered in the constructor with a zero default.
 */
using System;
using Core;

namespace RDM
{
    public class Sensor : CObject
    {
        /// <summary>
        /// _SensorIndex is not registered as a property, so unlike the readings it is a plain field
        /// with no property behind it.
        /// </summary>
        protected byte _SensorIndex;

        [Internal()]
        public IProperty<SensorType> TypeProperty = null!;
        public SensorType Type { get => TypeProperty.Value; set => TypeProperty.Value = value; }

        [Internal()]
        public IProperty<short> ValueProperty = null!;
        /// <summary>
        /// Readings are signed 16-bit values, ranging from -32768 to 32767.
        /// </summary>
        public short Value { get => ValueProperty.Value; set => ValueProperty.Value = value; }

        [Internal()]
        public IProperty<short> LowestValueProperty = null!;
        public short LowestValue { get => LowestValueProperty.Value; set => LowestValueProperty.Value = value; }

        [Internal()]
        public IProperty<short> HighestValueProperty = null!;
        public short HighestValue { get => HighestValueProperty.Value; set => HighestValueProperty.Value = value; }

        [Internal()]
        public IProperty<short> RecordedValueProperty = null!;
        public short RecordedValue { get => RecordedValueProperty.Value; set => RecordedValueProperty.Value = value; }

        public Sensor()
        {
            // Each property field is assigned here and holds null until the constructor has run.
            TypeProperty = AddCompileTimeProperty("Type", (SensorType)0x00);
            ValueProperty = AddCompileTimeProperty("Value", (short)0x00);
            LowestValueProperty = AddCompileTimeProperty("LowestValue", (short)0x00);
            HighestValueProperty = AddCompileTimeProperty("HighestValue", (short)0x00);
            RecordedValueProperty = AddCompileTimeProperty("RecordedValue", (short)0x00);
        }
    }

}
