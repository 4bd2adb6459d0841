// Stand-in for the game's combat types: HitData (damage, hit kind, attacker), Attack (a weapon's
// swing, which triggers at once: no animation; a bow's shot uses one of its ammo, a rod's shot is
// its float) and Projectile (a shot flying in a straight line).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// HitData carries a damage sum and the attacker's ZDOID, which ZNetScene resolves back to a
/// Character; Attack.Start spends stamina, spawns the projectile or float and uses up one ammo.
/// </summary>
public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean,
        AshlandsLava, Incinerator, DrawBridge,
    }

    public struct DamageTypes
    {
        /// <summary>
        /// Only plain and blunt damage exist here; the game's DamageTypes also has slash, pierce,
        /// chop, pickaxe, fire, frost, lightning, poison and spirit.
        /// </summary>
        public float m_damage;
        public float m_blunt;

        public float GetTotalDamage() => m_damage + m_blunt;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public HitType m_hitType;
    public int m_toolTier;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker()
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
}

[System.Serializable]
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_drawStaminaDrain;
    public float m_attackStartNoise = 10f;
    public bool m_hitTerrain = true;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!character.HaveStamina(m_attackStamina)) return false;
        ItemDrop.ItemData ammo = null;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            // A weapon with an ammo type shoots one of it: of the equipped kind when the inventory
            // has it, else the first it finds, which is then equipped. None: no attack.
            Inventory inv = character.GetInventory();
            ItemDrop.ItemData worn = character.m_ammoItem;
            if (worn != null && worn.m_dropPrefab != null)
                ammo = inv.GetAmmoItem(weapon.m_shared.m_ammoType, worn.m_dropPrefab.name);
            if (ammo == null) ammo = inv.GetAmmoItem(weapon.m_shared.m_ammoType);
            if (ammo == null) return false;
            if (ammo != worn) character.EquipItem(ammo, false);
        }
        m_character = character;
        m_weapon = weapon;
        character.UseStamina(m_attackStamina);
        OnAttackTrigger();
        // An arrow flies off with the shot; a cast float keeps its bait on the line.
        if (ammo != null && (m_attackProjectile == null || m_attackProjectile.GetComponent<FishingFloat>() == null))
        {
            character.GetInventory().RemoveItem(ammo, 1);
            if (ammo.m_stack <= 0) character.UnequipItem(ammo, false);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        var t = m_character.transform;
        if (m_spawnOnTrigger != null) Object.Instantiate(m_spawnOnTrigger, t.position, t.rotation);
        if (m_attackProjectile != null)
        {
            var go = Object.Instantiate(m_attackProjectile, m_character.GetCenterPoint() + t.forward, t.rotation);
            var projectile = go.GetComponent<Projectile>();
            if (projectile != null)
                projectile.Setup(m_character, t.forward * m_projectileVel, m_attackStartNoise,
                    new HitData { m_damage = m_weapon.GetDamage(), m_attacker = m_character.GetZDOID() }, m_weapon, m_character.m_ammoItem);
            var bobber = go.GetComponent<FishingFloat>();
            if (bobber != null) bobber.Setup(m_character, t.forward * m_projectileVel, m_attackStartNoise, null, m_weapon, m_character.m_ammoItem);
        }
        if (m_weapon.m_shared.m_useDurability)
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_originalHitData;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }

    /// <summary>
    /// Moves with no gravity and never hits anything, where the game's Projectile falls and applies
    /// its hit data on impact.
    /// </summary>
    public void FixedUpdate() => transform.position += m_vel * Time.fixedDeltaTime;
}
