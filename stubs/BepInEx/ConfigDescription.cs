// Stand-in for BepInEx's setting descriptions and value limits (BepInEx.Configuration.ConfigDescription,
// AcceptableValueBase, AcceptableValueRange<T>, AcceptableValueList<T>).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string here, where BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        public AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigEntryBase.ToText(MinValue) + " to " + ConfigEntryBase.ToText(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigEntryBase.ToText(a)));
    }
}
