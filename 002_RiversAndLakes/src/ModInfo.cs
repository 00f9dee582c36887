/*
 * Holds the mod's version constant and a three-value access-mode choice.
 */
namespace RiversAndLakes
{
    /// <summary>The mod's version string.</summary>
    public static class ModVersion
    {
        public const string Value = "1.1.0";
    }

    internal enum AccessMode { Everyone, AdminsOnly, Whitelist }
}
