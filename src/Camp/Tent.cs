/*
 * Runs a pitched tent. On Awake it collects numbered child lie and stand points, registers the
 * claim RPC and the pack handler, and joins a static list of live tents. Spot ownership is stored
 * in the networked ZDO and written only by the ZDO owner in RPC_Claim. Every reader goes through
 * Owner and OwnerName, which yield 0 or an empty string for ghosts and out-of-range spots.
 * Interact advances a player through three stages on successive uses: claim a spot and set the
 * spawn, reset a spawn that points elsewhere, then sleep. Each stage passes cover, fire and the
 * bed's enemy and wet checks first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FeelGood.Camp
{
    // The behaviour on a pitched tent's prefab. Each sleeping spot is claimed
    // by one player and becomes their spawn point. Claiming a place is a
    // network write, so the whole group sees who lies where; each player's own
    // spawn stays their own write, as in Valheim.
    public class Tent : MonoBehaviour
    {
        // Which tent this is, an index into TentKind.All.
        public int KindIndex = -1;
        /// <summary>
        /// Null while KindIndex is still -1 or out of range. HoverName, Awake and Exposure all fall
        /// back when it is null.
        /// </summary>
        internal TentKind Kind
        {
            get { return KindIndex < 0 || KindIndex >= TentKind.All.Length ? null : TentKind.All[KindIndex]; }
        }

        ZNetView _nview;
        Bed _bed; // reused for its sleep gates and wet check
        /// <summary>
        /// Start empty so Count reads 0 until Awake fills them.
        /// </summary>
        Transform[] _lie = new Transform[0], _stand = new Transform[0];
        Transform _door, _middle;

        const string Use = "[<color=yellow><b>$KEY_Use</b></color>]";
        const string AltUse = "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]";

        public int Count { get { return _lie.Length; } }
        /// <summary>
        /// Placement previews carry no ZDO. Interact refuses them, and Awake skips registration for
        /// them.
        /// </summary>
        public bool IsGhost { get { return _nview == null || _nview.GetZDO() == null; } }

        public static IReadOnlyList<Tent> All { get { return Instances; } }
        /// <summary>
        /// Holds every Tent, ghosts included: each is added in Awake and removed in OnDestroy.
        /// </summary>
        static readonly List<Tent> Instances = new List<Tent>();

        internal ZNetView NView { get { return _nview; } }

        // Spot 0 reuses Valheim's owner keys.
        public static int OwnerKey(int i) { return i == 0 ? ZDOVars.s_owner : StringExtensionMethods.GetStableHashCode("fg_tent_owner" + i); }
        /// <summary>
        /// Name keys pair with OwnerKey by index. Spots above 0 hash a per-index string, for
        /// example "fg_tent_ownername2" for spot 2.
        /// </summary>
        public static int OwnerNameKey(int i) { return i == 0 ? ZDOVars.s_ownerName : StringExtensionMethods.GetStableHashCode("fg_tent_ownername" + i); }

        void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _bed = GetComponent<Bed>();

            // Child sleeping points, in lie-down order.
            var lie = new List<Transform>();
            var stand = new List<Transform>();
            // Stops at the first index missing either child, so points must be numbered from 0
            // without gaps and come in pairs. fg_lie_0–2 with only fg_stand_0–1 gives Count 2.
            for (int i = 0; ; i++)
            {
                var l = transform.Find("fg_lie_" + i);
                var s = transform.Find("fg_stand_" + i);
                if (l == null || s == null) break;
                lie.Add(l); stand.Add(s);
            }
            _lie = lie.ToArray(); _stand = stand.ToArray();
            _door = transform.Find("fg_door");
            _middle = transform.Find("fg_middle");

            // Registration needs a ZDO, but ghosts are still added to Instances below.
            if (_nview != null && _nview.GetZDO() != null)
            {
                // Placement ghosts have no ZDO and register nothing.
                _nview.Register<int, long, string>("FG_TentClaim", RPC_Claim);
                CampPack.Register(_nview, Kind != null ? Kind.Item : null, PackBlockedOnOwner);
            }
            Instances.Add(this);
        }

        void OnDestroy() { Instances.Remove(this); }

        /// <summary>
        /// Out-of-range indexes clamp to the nearest spot: LiePoint(5) on a three-spot tent returns
        /// spot 2.
        /// </summary>
        public Transform LiePoint(int i) { return _lie[Mathf.Clamp(i, 0, _lie.Length - 1)]; }
        public Transform StandPoint(int i) { return _stand[Mathf.Clamp(i, 0, _stand.Length - 1)]; }

        static long LocalId
        {
            // Returns 0 when there is no game or profile. 0 also marks a free spot, so MySpot must
            // not match on it.
            get { return Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L; }
        }

        public long Owner(int i)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            // An unset key reads as 0, which every caller treats as unclaimed.
            return zdo != null && i >= 0 && i < Count ? zdo.GetLong(OwnerKey(i)) : 0L;
        }

        public string OwnerName(int i)
        {
            var zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo == null || i < 0 || i >= Count) return "";
            string n = zdo.GetString(OwnerNameKey(i), "");
            long owner = Owner(i);
            // Other players' names go through CensorShittyWords.FilterUGC with their id; the local
            // player's own name is shown unchanged.
            return owner != LocalId ? CensorShittyWords.FilterUGC(n, UGCType.Portal, owner) : n;
        }

        // Which spot the local player lies in, -1 if they don't.
        public int MySpot()
        {
            long id = LocalId;
            if (id == 0L) return -1;
            for (int i = 0; i < Count; i++)
                if (Owner(i) == id) return i;
            return -1;
        }

        // Only the ZDO owner writes the claim. A taken spot is refused, and so
        // is a second spot for a player who already holds one.
        void RPC_Claim(long sender, int i, long uid, string name)
        {
            // Any peer may receive the call, but only the ZDO owner writes. The checks run in
            // order: valid index and id, spot still free, player not already holding a spot. If
            // two players race for one spot, the first call applied wins and the second finds
            // Owner ≠ 0.
            if (!_nview.IsOwner()) return;
            if (i < 0 || i >= Count || uid == 0L) return;
            if (Owner(i) != 0L) return;
            for (int k = 0; k < Count; k++) if (Owner(k) == uid) return;
            _nview.GetZDO().Set(OwnerKey(i), uid);
            _nview.GetZDO().Set(OwnerNameKey(i), name);
        }

        internal void Claim(int i, long uid, string name)
        {
            // Sends the claim to be applied by RPC_Claim rather than writing it directly.
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("FG_TentClaim", i, uid, name);
        }

        // Where this spot's spawn point sits: its stand point.
        public Vector3 SpawnPoint(int i) { return StandPoint(i).position; }

        // The local player's spot, or the first one if they hold none.
        public Vector3 SpawnPointForLocal()
        {
            int s = MySpot();
            // Falls back to spot 0 when the local player holds none.
            return SpawnPoint(s >= 0 ? s : 0);
        }

        public bool IsCurrent()
        {
            int s = MySpot();
            if (s < 0 || Game.instance == null) return false;
            var profile = Game.instance.GetPlayerProfile();
            // The saved spawn is only a position, so this matches within 1 m. If the stand point
            // moves, the spawn stops counting as current.
            return profile.HaveCustomSpawnPoint() && Vector3.Distance(SpawnPoint(s), profile.GetCustomSpawnPoint()) < 1f;
        }

        public Player Occupant(int i)
        {
            var spot = LiePoint(i);
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.InBed() && Vector3.Distance(p.transform.position, spot.position) < 0.6f)
                    return p;
            return null;
        }

        public bool AnyoneInside()
        {
            for (int i = 0; i < Count; i++) if (Occupant(i) != null) return true;
            return false;
        }

        // The tent this player is lying in, if they are attached to one of its
        // lie points, and which spot that is.
        public static Tent AttachedTo(Player p, out int spot)
        {
            spot = -1;
            if (p == null || !p.IsAttached()) return null;
            var at = p.GetAttachPoint();
            var tent = at != null ? at.GetComponentInParent<Tent>() : null;
            if (tent == null) return null;
            // Compares transform identity, so the attach point must be the lie transform itself,
            // not one of its children.
            for (int i = 0; i < tent.Count; i++) if (tent._lie[i] == at) spot = i;
            return spot < 0 ? null : tent;
        }

        // ---------------------------------------------------------------
        // Interaction: use claims a spot, sets the spawn, then sleeps;
        // alt use packs the tent.
        // ---------------------------------------------------------------

        public string HoverName()
        {
            return Kind != null ? Lang.T(Kind.Item) : Localization.instance.Localize("$piece_bed");
        }

        public string HoverText()
        {
            var me = Player.m_localPlayer;
            var text = HoverName();

            int taken = 0; var names = new List<string>();
            for (int i = 0; i < Count; i++)
            {
                long o = Owner(i);
                if (o == 0L) continue;
                taken++;
                string n = OwnerName(i);
                names.Add(o == LocalId ? "<color=orange>" + n + "</color>" : n);
            }
            // Several spots show "taken of Count: names". A single spot shows just its owner's
            // name.
            if (Count > 1)
                text += "\n" + Lang.T("fg_tent_places", taken, Count) + (names.Count > 0 ? ": " + string.Join(", ", names) : "");
            else if (names.Count > 0)
                text += "\n" + names[0];

            if (Kind != null)
                text += "\n" + Lang.T("fg_tent_comfort", Kind.Comfort)
                    + (Count > 1 && Cfg.TentWarmTogether.Value ? ", " + Lang.T("fg_tent_warm_hint", 1) : "");

            // The prompt mirrors Interact's stages: sleep, set spawn, claim, or full.
            if (MySpot() >= 0) text += "\n" + Use + " " + (IsCurrent() ? "$piece_bed_sleep" : "$piece_bed_setspawn");
            else if (FreeSpotNear(me) >= 0) text += "\n" + Use + " " + Lang.T("fg_tent_claim");
            else text += "\n" + Lang.T("fg_tent_full");
            text += "\n" + AltUse + " " + Lang.T("fg_camp_pack");
            return Localization.instance.Localize(text);
        }

        public bool Interact(Humanoid human, bool repeat, bool alt)
        {
            // Ignoring repeat keeps a held key from running through claim, spawn and sleep in one
            // press.
            if (repeat || IsGhost) return false;
            var p = human as Player;
            if (p == null || p != Player.m_localPlayer || Game.instance == null) return false;

            // Alt-use packs whatever spot the player holds. The local block reason, or null, is
            // passed along with the request.
            if (alt) { CampPack.Request(this, _nview, p, PackBlockedLocally(p)); return true; }

            var profile = Game.instance.GetPlayerProfile();
            int mine = MySpot();
            if (mine < 0)
            {
                int free = FreeSpotNear(p);
                if (free < 0) { p.Message(MessageHud.MessageType.Center, Lang.T("fg_tent_full")); return false; }
                if (!ExposureOk(p, free)) return false;
                // The spawn is set locally straight after the claim request is sent; the claim
                // itself is written later by the ZDO owner.
                Claim(free, profile.GetPlayerID(), profile.GetName());
                profile.SetCustomSpawnPoint(SpawnPoint(free));
                p.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
                return true;
            }

            if (!IsCurrent())
            {
                if (!ExposureOk(p, mine)) return false;
                profile.SetCustomSpawnPoint(SpawnPoint(mine));
                p.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
                return true;
            }

            // The checks run in order: time of day, then spot occupancy, then enemies, cover, fire
            // and wetness. Any failure returns false without attaching.
            if (!EnvMan.CanSleep()) { p.Message(MessageHud.MessageType.Center, "$msg_cantsleep"); return false; }
            if (Occupant(mine) != null) return false;
            if (!_bed.CheckEnemies(p) || !ExposureOk(p, mine) || !FireOk(p) || !_bed.CheckWet(p)) return false;

            p.AttachStart(LiePoint(mine), gameObject, true, true, false, "attach_bed", DetachOffset(mine), null);
            return false;
        }

        // Nearest free spot to where the player is looking or standing. Looking
        // at the structure beats raw distance for a shell with several places.
        public int FreeSpotNear(Player p)
        {
            var at = p != null ? p.transform.position : transform.position;
            if (GameCamera.instance != null && p != null)
            {
                var t = GameCamera.instance.transform;
                // RaycastAll returns hits unordered, so the loop keeps the nearest hit on this
                // tent. If the camera does not hit the tent, the player's position is used.
                var hits = Physics.RaycastAll(t.position, t.forward, 50f, p.m_interactMask);
                float best = float.MaxValue;
                foreach (var h in hits)
                    if (h.distance < best && h.collider != null && h.collider.GetComponentInParent<Tent>() == this)
                    { best = h.distance; at = h.point; }
            }
            int pick = -1; float nearest = float.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                // Claimed spots are skipped, so the result is -1 once every spot is taken.
                if (Owner(i) != 0L) continue;
                float d = Vector3.Distance(at, LiePoint(i).position);
                if (d < nearest) { nearest = d; pick = i; }
            }
            return pick;
        }

        // Cover under the actual lie spot: the field as the player stands is a
        // soft blend near a base's edge and would let an open tent pass.
        public bool ExposureOk(Player p, int i)
        {
            float cover; bool roof;
            Exposure(i, out cover, out roof);
            if (!roof) { p.Message(MessageHud.MessageType.Center, "$msg_bedneedroof"); return false; }
            if (cover < 0.8f) { p.Message(MessageHud.MessageType.Center, "$msg_bedtooexposed"); return false; }
            return true;
        }

        // One reading of this spot's cover. A tent without side walls (Hw 0)
        // that reads exposed is measured again over a tighter radius, and the
        // better of the two readings counts.
        public void Exposure(int i, out float cover, out bool roof)
        {
            // Samples 0.1 m above the lie point. If the first reading is 0.6 and the tighter one
            // is 0.85, cover becomes 0.85 and passes ExposureOk.
            var point = LiePoint(i).position + Vector3.up * 0.1f;
            Cover.GetCoverForPoint(point, out cover, out roof, 0.5f);
            if (Kind != null && Kind.Hw <= 0f && cover < 0.8f)
            {
                float local; bool localRoof;
                Cover.GetCoverForPoint(point, out local, out localRoof, 0.05f);
                cover = Mathf.Max(cover, local);
                roof = roof || localRoof;
            }
        }

        public bool FireOk(Player p)
        {
            // With the config option off, this always passes without looking for heat.
            if (!Cfg.TentNeedsFire.Value || NearFire()) return true;
            p.Message(MessageHud.MessageType.Center, "$msg_bednofire");
            return false;
        }

        // A heat source reaching the tent, sampled at the door, the middle,
        // each mat and each stand point.
        public bool NearFire()
        {
            var points = new List<Vector3>();
            if (_door != null) points.Add(_door.position);
            if (_middle != null) points.Add(_middle.position);
            points.AddRange(_lie.Select(t => t.position));
            points.AddRange(_stand.Select(t => t.position + Vector3.up * 0.5f));
            // Passes if any sample point lies inside a Heat area, with a 0.5 radius given to the
            // lookup.
            return points.Any(x => EffectArea.IsPointInsideArea(x, EffectArea.Type.Heat, 0.5f) != null);
        }

        // Where the player lands when they drop out of the spot: the ground under
        // the stand point, ignoring the tent's own colliders.
        Vector3 DetachOffset(int i)
        {
            var stand = StandPoint(i).position;
            // The ray starts 1.5 m above the stand point and reaches 2 m below it.
            var ray = new Ray(stand + Vector3.up * 1.5f, Vector3.down);
            int mask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            float best = float.MaxValue;
            Vector3 ground = stand;
            foreach (var h in Physics.RaycastAll(ray, 3.5f, mask, QueryTriggerInteraction.Ignore))
            {
                // Skips the tent's own colliders and keeps the nearest other hit. If nothing is
                // hit, the stand point itself is used.
                if (h.distance >= best || h.collider.transform.IsChildOf(transform)) continue;
                best = h.distance; ground = h.point;
            }
            // Lifted 0.05 m and returned in the lie point's local space, which is how AttachStart
            // receives it.
            return LiePoint(i).InverseTransformPoint(ground + Vector3.up * 0.05f);
        }

        // Nobody may pack a tent someone is lying in. Anyone but its builder is
        // also blocked while another player holds a spot in it.
        internal string PackBlockedLocally(Player p)
        {
            // Occupancy blocks everyone. A tent with no Piece component treats every player as not
            // its builder.
            if (AnyoneInside()) return Lang.T("fg_tent_occupied");
            long id = LocalId;
            var piece = GetComponent<Piece>();
            if (piece == null || piece.GetCreator() != id)
                for (int i = 0; i < Count; i++)
                    if (Owner(i) != 0L && Owner(i) != id) return Lang.T("fg_tent_claimed");
            return null;
        }

        bool PackBlockedOnOwner()
        {
            // Checks only occupancy, not the claimed-spot rule that PackBlockedLocally also
            // applies.
            return AnyoneInside();
        }

        // Clears the local player's spawn point when it is this tent.
        internal void ForgetLocalSpawn()
        {
            // Clears the spawn only while it still matches this tent's spot, so a spawn already
            // moved elsewhere is kept.
            if (IsCurrent())
                Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
        }
    }
}
