// Stand-in for BepInEx's config entries (not BepInEx's code): one bound setting with its
// definition, description, default and current value, kept inside the acceptable values and
// announcing every change to its listeners and to its file.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        /// <summary>The value the setting was bound with.</summary>
        public object DefaultValue { get; }

        /// <summary>The current value, boxed.</summary>
        public abstract object BoxedValue { get; set; }

        /// <summary>The current value as it is written in the .cfg file.</summary>
        public string GetSerializedValue()
        {
            return ValueText.Write(BoxedValue, SettingType);
        }

        /// <summary>Reads a value from its .cfg text; text the type cannot read throws.</summary>
        public void SetSerializedValue(string value)
        {
            BoxedValue = ValueText.Read(value, SettingType);
        }

        internal object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        // Called after every real change: the entry's listeners, then the file's (which saves).
        internal void OnSettingChanged(object sender)
        {
            RaiseEntryChanged(sender);
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal abstract void RaiseEntryChanged(object sender);

        // The block written into the .cfg file above "Key = value".
        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", string.Empty).Split('\n'))
                    sb.Append("## ").Append(line).Append('\n');
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ValueText.Write(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)ClampValue(defaultValue);
        }

        /// <summary>Fired after the value changed (sender: the entry).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                T v = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        internal override void RaiseEntryChanged(object sender)
        {
            var handlers = SettingChanged;
            if (handlers == null) return;
            // One failing listener does not stop the others.
            foreach (EventHandler h in handlers.GetInvocationList())
            {
                try { h(sender, EventArgs.Empty); }
                catch (Exception e) { ConfigFile.LogHandlerError(e); }
            }
        }
    }
}
