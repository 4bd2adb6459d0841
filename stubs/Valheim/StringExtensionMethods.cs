// Stand-in for the game's string extension GetStableHashCode: a hash that is the same on every run
// and machine (32-bit FNV-1a over the UTF-16 code units), so a key and its hash meet in a ZDO.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ (uint)(c & 0xFF)) * 16777619;
                h = (h ^ (uint)(c >> 8)) * 16777619;
            }
            return (int)h;
        }
    }
}
