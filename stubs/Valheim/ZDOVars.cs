// Stand-in for the game's ZDOVars: the hashed keys of the values objects keep in their ZDO.
public static class ZDOVars
{
    /// <summary>
    /// This stub holds only the keys listed here. The game's ZDOVars has many more, each likewise
    /// the stable hash of its name.
    /// </summary>
    public static readonly int s_animationSpeed = "animationSpeed".GetStableHashCode();
    public static readonly int s_bait = "bait".GetStableHashCode();
    public static readonly int s_catchID = "catchID".GetStableHashCode();
    public static readonly int s_chestItem = "chestItem".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_helmetItem = "helmetItem".GetStableHashCode();
    public static readonly int s_hooked = "hooked".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_leftItem = "leftItem".GetStableHashCode();
    public static readonly int s_legItem = "legItem".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_rightItem = "rightItem".GetStableHashCode();
    public static readonly int s_rodOwner = "rodOwner".GetStableHashCode();
    public static readonly int s_shoulderItem = "shoulderItem".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "tameLastFeeding".GetStableHashCode();
    public static readonly int s_utilityItem = "utilityItem".GetStableHashCode();
    public static readonly int s_wakeup = "wakeup".GetStableHashCode();
}
