// Stand-in for the logic-module host's SDK: the type service and the value objects it makes.
using System;
using System.Globalization;

namespace LogicModule.ObjectModel.TypeSystem
{
    public interface ITypeService
    {
        StringValueObject CreateString(string type, string name, string defaultValue);

        IntValueObject CreateInt(string type, string name, int defaultValue);

        BoolValueObject CreateBool(string type, string name, bool defaultValue);

        DoubleValueObject CreateDouble(string type, string name, double defaultValue);
    }

    public abstract class ValueObject
    {
        public bool HasValue { get; protected set; }

        /// <summary>
        /// True while the host has set this value for the current Execute.
        /// </summary>
        public bool WasSet { get; internal set; }

        /// <summary>
        /// Sets the value from text, parsed for its type in the invariant culture.
        /// </summary>
        internal abstract void Parse(string text);
    }

    public class ValueObject<T> : ValueObject
    {
        private T value;

        public ValueObject(T defaultValue)
        {
            Value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                HasValue = true;
            }
        }

        internal override void Parse(string text)
        {
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            WasSet = true;
        }

        public override string ToString()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class StringValueObject : ValueObject<string>
    {
        public StringValueObject(string defaultValue) : base(defaultValue)
        {
        }
    }

    public class IntValueObject : ValueObject<int>
    {
        public IntValueObject(int defaultValue) : base(defaultValue)
        {
        }
    }

    public class BoolValueObject : ValueObject<bool>
    {
        public BoolValueObject(bool defaultValue) : base(defaultValue)
        {
        }
    }

    public class DoubleValueObject : ValueObject<double>
    {
        public DoubleValueObject(double defaultValue) : base(defaultValue)
        {
        }
    }
}
