// Stand-in for the game's Bed: a bed a player claims as theirs and their spawn point, then sleeps
// in at night when no enemies are near and they are dry.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps the owner's ID and name in the ZDO; Interact claims the bed, sets the profile's spawn
/// point or starts sleeping, and IsCurrent counts spawn points within 1 m as this bed.
/// </summary>
public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public Transform m_spawnPoint;
    public float m_enemyRange = 10f;
    public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";

    public void SetOwner(long uid, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }

    public bool IsMine() => Player.m_localPlayer != null && GetOwner() == Player.m_localPlayer.GetPlayerID();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string text = owner.Length == 0 ? "$piece_bed_unclaimed" : owner;
        if (owner.Length == 0 || IsMine())
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (owner.Length == 0 ? "$piece_bed_claim" : IsCurrent() ? "$piece_bed_sleep" : "$piece_bed_setspawn");
        return Localization.instance.Localize(text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize("$piece_bed");

    // Unclaimed: claim it and make it the spawn point. Own: make it the spawn point, or sleep if it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player)) return false;
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        long owner = GetOwner();
        if (owner == 0L)
        {
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
            profile?.SetCustomSpawnPoint(GetSpawnPoint());
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        if (owner != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_bednotyours");
            return false;
        }
        if (!IsCurrent())
        {
            profile?.SetCustomSpawnPoint(GetSpawnPoint());
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        if (!EnvMan.CanSleep()) { player.Message(MessageHud.MessageType.Center, "$msg_cantsleep"); return false; }
        // Only enemies and wetness are checked before lying down; the game's Bed also refuses when
        // there is no roof overhead or no fire nearby.
        if (!CheckEnemies(player) || !CheckWet(player)) return false;
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCurrent()
    {
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return IsMine() && profile != null && profile.HaveCustomSpawnPoint()
            && Vector3.Distance(profile.GetCustomSpawnPoint(), GetSpawnPoint()) < 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSpawnPoint() => m_spawnPoint != null ? m_spawnPoint.position : transform.position;

    public bool CheckEnemies(Player human)
    {
        foreach (var c in Character.GetAllCharacters())
            if (!c.IsPlayer() && !c.IsTamed() && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) < m_enemyRange)
            {
                human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
                return false;
            }
        return true;
    }

    public bool CheckWet(Player human)
    {
        if (!human.IsWet()) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedwet");
        return false;
    }
}
