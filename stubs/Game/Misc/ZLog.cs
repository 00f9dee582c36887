// Stand-in for the game's log: lines go to standard output.
public static class ZLog
{
    public static void Log(object message) => System.Console.WriteLine("[Game] " + message);
    public static void LogWarning(object message) => System.Console.WriteLine("[Game] warning: " + message);
    public static void LogError(object message) => System.Console.WriteLine("[Game] error: " + message);
}
