// Stand-in for the game's stable string hash: FNV-1a over the UTF-16 code units, the same in every run.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ (c & 0xFFu)) * 16777619u;
                hash = (hash ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)hash;
        }
    }
}
