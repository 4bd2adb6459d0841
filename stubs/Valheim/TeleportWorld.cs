// Stand-in for the game's TeleportWorld and EffectFade: a portal. Its ZDO keeps its tag; portals
// with the same tag are paired by the server (Game.ConnectPortals) and one sends a player to its
// partner.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectFade : MonoBehaviour
{
}

public class TeleportWorld : MonoBehaviour, Hoverable
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public MeshRenderer m_model;
    public EffectFade m_target_found;
    public Transform m_proximityRoot;
    public Color m_colorUnconnected = Color.black;
    public Color m_colorTargetfound = Color.white;
    public float m_colorAlpha;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_proximityRoot == null) m_proximityRoot = transform;
    }

    // Glows while a partner is found and a player is near.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        bool glow = TargetFound() && Player.GetClosestPlayer(m_proximityRoot.position, m_activationRange) != null;
        m_colorAlpha = Mathf.MoveTowards(m_colorAlpha, glow ? 1f : 0f, Time.deltaTime);
        if (m_target_found != null) m_target_found.gameObject.SetActive(TargetFound());
        if (m_model != null) m_model.material.SetColor("_EmissionColor", Color.Lerp(m_colorUnconnected, m_colorTargetfound, m_colorAlpha));
    }

    public string GetHoverName() => "Teleport";

    // The word portal, its tag and whether it is connected, and how to set the tag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize("$piece_portal \"" + GetText() + "\" " + (TargetFound() ? "$piece_portal_connected" : "$piece_portal_unconnected")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag, "");

    public void SetText(string text)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }

    public bool HaveTarget() => m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    public bool TargetFound()
    {
        if (!HaveTarget()) return false;
        return ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) != null;
    }

    public void Teleport(Player player)
    {
        if (!TargetFound()) return;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return;
        }
        if (!m_allowAllItems && !player.IsTeleportable())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rot = target.GetRotation();
        Vector3 pos = target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(pos, rot, true);
    }
}
