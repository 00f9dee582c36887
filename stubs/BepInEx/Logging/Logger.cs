// Stand-in for the loader's log hub, which hands out the named log sources.
namespace BepInEx.Logging
{
    public static class Logger
    {
        internal static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
