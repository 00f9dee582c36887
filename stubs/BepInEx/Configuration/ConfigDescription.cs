// Stand-in for a config setting's description: its text, the values it accepts and free-form tags.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        internal string Description { get; }

        /// <summary>Null when any value of the setting's type is accepted.</summary>
        internal AcceptableValueBase AcceptableValues { get; }

        /// <summary>Extra objects for whoever shows or syncs the settings (kept, not interpreted here).</summary>
        public object[] Tags { get; }
    }
}
