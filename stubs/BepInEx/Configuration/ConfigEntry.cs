// Stand-in for a bound config setting: its typed value, kept in step with the .cfg file.
using System;

namespace BepInEx.Configuration
{
    /// <summary>A setting bound in a <see cref="ConfigFile"/>, seen without its type.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription(string.Empty);
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException($"The acceptable values of {definition.Section}.{definition.Key} are " +
                    $"{Description.AcceptableValues.ValueType.Name}, but the setting is {settingType.Name}.");
            DefaultValue = ClampValue(defaultValue);
        }

        internal ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        internal Type SettingType { get; }

        internal object DefaultValue { get; }

        /// <summary>The current value, boxed.</summary>
        public abstract object BoxedValue { get; }

        internal abstract void SetBoxedValue(object value);

        internal object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        public string GetSerializedValue() => TomlConverter.Serialize(BoxedValue, SettingType);

        /// <summary>Takes a value written in the file; text that does not parse leaves the value as it is.</summary>
        public bool TrySetSerializedValue(string text)
        {
            object value;
            try
            {
                value = TomlConverter.Deserialize(text, SettingType);
            }
            catch (Exception)
            {
                return false;
            }
            SetBoxedValue(value);
            return true;
        }
    }

    /// <summary>A typed setting. Setting <see cref="Value"/> clamps it, writes the file and raises SettingChanged.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)DefaultValue;
        }

        /// <summary>Raised after the value has changed to a different one.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (TomlConverter.Serialize(clamped, typeof(T)) == TomlConverter.Serialize(_value, typeof(T)))
                    return;
                _value = clamped;
                ConfigFile.OnEntryChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue => _value;

        internal override void SetBoxedValue(object value) => Value = (T)value;
    }
}
