// Stand-in for the game's CharacterAnimEvent: each physics step it runs the creature's animator at
// the game's own rate (held while paused) and the owner writes that rate into the ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public ZNetView m_nview;
    public float m_pauseTimer;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = GetComponentInParent<ZNetView>();
        m_animator = GetComponent<Animator>();
    }

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null || m_animator == null) return;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_animationSpeed, m_animator.speed);
        if (m_pauseTimer > 0f)
        {
            m_pauseTimer -= fixedDeltaTime;
            m_animator.speed = m_pauseTimer > 0f ? 0f : 1f;
            return;
        }
        m_animator.speed = 1f;
    }
}
