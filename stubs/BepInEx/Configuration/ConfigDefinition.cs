// Stand-in for BepInEx's config definitions (not BepInEx's code): the section/key pair naming a
// setting, its description with the values it accepts, and the SettingChanged event data.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting; two definitions with the same pair are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] Forbidden = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        // A name that the .cfg text could not hold back is refused.
        private static void Check(string name, string what)
        {
            if (name == null) throw new ArgumentNullException(what);
            if (name != name.Trim()) throw new ArgumentException("Cannot have leading or trailing whitespace", what);
            if (name.IndexOfAny(Forbidden) >= 0)
                throw new ArgumentException("Cannot contain any of the following characters: " + string.Join(" ", Forbidden.Select(c => c.ToString())), what);
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Section, Key);
        }

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b)
        {
            return ReferenceEquals(a, b) || (a is object && a.Equals(b));
        }

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    /// <summary>What a setting is for, and which values it takes (null = any).</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>Extra objects for setting editors; kept, not used here.</summary>
        public object[] Tags { get; }

        internal static readonly ConfigDescription Empty = new ConfigDescription(string.Empty);
    }

    /// <summary>The rule a setting's values must follow.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The nearest value that follows the rule.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue; values outside are moved to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ValueText.Write(MinValue, typeof(T))
                + " to " + ValueText.Write(MaxValue, typeof(T));
        }
    }

    /// <summary>Only the listed values; anything else becomes the first of them.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value)
        {
            return IsValid(value) ? value : AcceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(x => x.Equals(v));
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ValueText.Write(x, typeof(T))));
        }
    }

    /// <summary>Passed with ConfigFile.SettingChanged: the entry whose value changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
