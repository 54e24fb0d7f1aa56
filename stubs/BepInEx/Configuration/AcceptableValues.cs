// Stand-in for BepInEx (a small working replacement, written from the callers): limits on the
// values a setting takes. A value set outside them is brought back inside.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// The accepted value nearest to the one given.
        /// </summary>
        public abstract object Clamp(object value);

        /// <summary>
        /// One line for the comment written above the setting in its file.
        /// </summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("The minimum is above the maximum.", nameof(minValue));
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigValueText.ToText(MinValue, typeof(T))
                + " to " + ConfigValueText.ToText(MaxValue, typeof(T));
        }
    }
}
