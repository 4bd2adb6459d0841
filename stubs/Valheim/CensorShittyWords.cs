// Stand-in for the game's filter of text other players wrote (UGC): it passes the text on as it is.
public enum UGCType
{
    Portal
}

public static class CensorShittyWords
{
    public static string FilterUGC(string text, UGCType type, long playerId = 0L) => text;
}
