namespace RiversAndLakes;

/// The mod's release version, shared as a compiled constant.
public static class ModVersion
{
    /// <summary>
    /// Compiled constant, so referencing assemblies copy this value at build time.
    /// </summary>
    public const string Value = "1.0.0";
}
