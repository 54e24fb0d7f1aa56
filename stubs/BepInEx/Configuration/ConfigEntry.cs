// Stand-in for BepInEx (a small working replacement, written from the callers): one bound setting
// of a config file, its value, its text form and the event raised when it changes.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>
        /// The value as an object; setting it works as setting Value.
        /// </summary>
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                  object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        /// <summary>
        /// The value as written in the file.
        /// </summary>
        public string GetSerializedValue()
        {
            return ConfigValueText.ToText(BoxedValue, SettingType);
        }

        /// <summary>
        /// Sets the value from its text form, as the in-game configuration manager does. Text that
        /// is no value of the type gives the default.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            BoxedValue = ParseOrDefault(value);
        }

        internal object ParseOrDefault(string text)
        {
            if (text == null)
            {
                return DefaultValue;
            }
            try
            {
                return ConfigValueText.FromText(text, SettingType);
            }
            catch (Exception)
            {
                return DefaultValue;
            }
        }

        internal object ClampValue(object value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : acceptable.Clamp(value);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        /// <summary>
        /// Raised after Value changed (a value set equal to the current one is no change).
        /// </summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
                             ConfigDescription description, string storedText)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(ParseOrDefault(storedText));
        }

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped))
                {
                    return;
                }
                this.value = clamped;
                ConfigFile.OnValueChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
