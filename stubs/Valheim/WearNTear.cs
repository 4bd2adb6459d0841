// Stand-in for the game's WearNTear: a building piece's health, kept in its ZDO. The piece shows its
// new, worn or broken model by the share of health left; removing or destroying it takes it away.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject[] m_fragmentRoots;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_burnable = true;
    public bool m_supports = true;
    public bool m_autoCreateFragments = true;
    public Vector3 m_comOffset = Vector3.zero;
    public MaterialType m_materialType;
    public float m_health = 100f;
    public float m_support = 100f;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_switchEffect = new EffectList();

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<float>("RPC_HealthChanged", RPC_HealthChanged);
        UpdateVisual();
    }

    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid()) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }

    // The flat ground carries every piece: support is not worked out.
    public float GetMinSupport() => 0f;

    // Rain falls on it unless a roof is over it.
    public bool IsWet()
    {
        if (!EnvMan.IsWet()) return false;
        Cover.GetCoverForPoint(GetCOM(), out float cover, out bool underRoof);
        return !underRoof;
    }

    public void Damage(HitData hit) => ApplyDamage(hit.GetTotalDamage(), hit);

    public void ApplyDamage(float damage, HitData hitData)
    {
        if (!m_nview.IsValid() || damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_hitEffect.Create(hitData != null ? hitData.m_point : GetCOM(), transform.rotation);
        if (health <= 0f) Destroy();
        else m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", health);
    }

    public Vector3 GetCOM() => transform.position + transform.rotation * m_comOffset;

    public void RPC_HealthChanged(long sender, float health) => UpdateVisual();

    // Over 75 % new, over 25 % worn, else broken.
    public void UpdateVisual()
    {
        float share = GetHealthPercentage();
        GameObject show = share > 0.75f || (m_worn == null && m_broken == null) ? m_new
            : share > 0.25f || m_broken == null ? (m_worn != null ? m_worn : m_new) : m_broken;
        foreach (GameObject model in new[] { m_new, m_worn, m_broken })
            if (model != null) model.SetActive(model == show);
    }

    public bool Repair()
    {
        if (!m_nview.IsValid() || GetHealthPercentage() >= 1f) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", m_health);
        return true;
    }

    // Taken down with the hammer: its building cost comes back unless blockDrop.
    public void Remove(bool blockDrop = false)
    {
        if (!m_nview.IsValid()) return;
        Piece piece = GetComponent<Piece>();
        if (piece != null && !blockDrop) piece.DropResources();
        Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        m_destroyedEffect.Create(GetCOM(), transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}
