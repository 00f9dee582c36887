// Stand-in for the limits a config setting's value is held to.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>A rule for a setting's values: brings any value into the accepted ones.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        internal Type ValueType { get; }

        /// <summary>The nearest accepted value to <paramref name="value"/>.</summary>
        internal abstract object Clamp(object value);

        /// <summary>One comment line for the .cfg file.</summary>
        internal abstract string ToDescriptionString();
    }

    /// <summary>Accepts the values from MinValue to MaxValue inclusive; others are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null || minValue == null || minValue.CompareTo(maxValue) > 0)
                throw new ArgumentException("The range's minimum must not be above its maximum.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal T MinValue { get; }

        internal T MaxValue { get; }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            if (MinValue.CompareTo(v) > 0)
                return MinValue;
            if (MaxValue.CompareTo(v) < 0)
                return MaxValue;
            return v;
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlConverter.Serialize(MinValue, typeof(T)) +
                   " to " + TomlConverter.Serialize(MaxValue, typeof(T));
        }
    }

    /// <summary>Accepts only the listed values; any other value becomes the first of them.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("The list of acceptable values must not be empty.");
            AcceptableValues = acceptableValues;
        }

        internal T[] AcceptableValues { get; }

        internal override object Clamp(object value)
        {
            T v = (T)value;
            return AcceptableValues.Any(x => x.Equals(v)) ? v : AcceptableValues[0];
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlConverter.Serialize(x, typeof(T))));
        }
    }
}
