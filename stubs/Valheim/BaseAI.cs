// Stand-in for the game's BaseAI, MonsterAI, AnimalAI and StaticTarget: a creature's brain. Each
// physics step the owner's AI thinks; a monster with a follow target and nothing to fight follows it.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Only the network owner runs UpdateAI each physics step; a MonsterAI with a follow target and no
/// creature or static target steers its Character toward that target.
/// </summary>
public class StaticTarget : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    public static int m_solidRayMask;
    public static int m_viewBlockMask;

    public Character m_character;
    public ZNetView m_nview;
    public Pathfinding.AgentType m_pathAgentType;
    public bool m_smoothMovement = true;
    public float m_moveMinAngle = 10f;
    public float m_jumpInterval;
    public float m_jumpTimer;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_solidRayMask == 0) m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (m_viewBlockMask == 0) m_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
    }

    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual void UpdateAI(float dt)
    {
        m_jumpTimer += dt;
    }

    // Walks toward the target and stops within 3 m of it, running when more than 10 m away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        Vector3 to = go.transform.position - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (distance < 3f)
        {
            StopMoving();
            return;
        }
        // Heads straight at the target with no path search, where the game's BaseAI routes
        // movement through Pathfinding.
        MoveTowards(to / distance, distance > 10f);
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir = dir.normalized;
        LookTowards(dir);
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }

    public void LookTowards(Vector3 dir)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(dir);
    }

    public void LookAt(Vector3 point) => LookTowards(point - transform.position);
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    public override void UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_follow != null && m_targetCreature == null && m_targetStatic == null) Follow(m_follow, dt);
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
}

public class AnimalAI : BaseAI
{
}
