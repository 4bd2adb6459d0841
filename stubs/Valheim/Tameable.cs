// Stand-in for the game's Tameable: a creature that can be tamed and then told to follow or stay.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public MonsterAI m_monsterAI;
    public bool m_commandable;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed()) return;
        m_character.SetTamed(true);
    }

    // Toggles between following the player and staying.
    public void Command(Humanoid user, bool message = true)
    {
        if (m_monsterAI == null) return;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        if (message) user.Message(MessageHud.MessageType.Center, follow ? "$hud_tamefollow" : "$hud_tamestay");
    }
}
