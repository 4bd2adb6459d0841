/*
 * Builds the dip net item and runs its swing. NetItem clones the antler pickaxe once vanilla
 * prefabs are available, strips its model and builds a new one through NetModel. It also removes
 * all damage, makes the net a wearing fishing tool and keeps its recipe in step with the
 * configuration. NetCatch.Swing is reached through a Harmony prefix on Attack.OnAttackTrigger that
 * replaces the net's hit. It searches Fish.Instances for fish within a circle ahead of the player,
 * judges each, takes the one nearest the centre and rolls a catch chance, or else takes from a
 * fish pond. The static Last fields record the outcome of the most recent swing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FeelGood.Fishing.Net
{
    /// <summary>
    /// The dip net: a clone of the antler pickaxe with its own model, whose swing scoops fish
    /// instead of hitting anything.
    /// </summary>
    internal static class NetItem
    {
        public const string Prefab = "fg_net";
        public const string Token = "$fg_net";
        private const string BasePrefab = "PickaxeAntler";
        private static GameObject _prefab;

        /// <summary>The registered prefab, once it has been added.</summary>
        public static GameObject Item => _prefab;

        /// <summary>
        /// Recognises the net by its shared name token, so any item data carrying that name counts;
        /// null item or shared data gives false.
        /// </summary>
        public static bool IsNet(ItemDrop.ItemData item) =>
            (item?.m_shared != null) && item.m_shared.m_name == Token;

        public static void Init()
        {
            // The recipe is rewritten on sync and whenever any of the four net settings changes;
            // ApplyConfig returns early until ObjectDB has items.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Add;
            Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += (_, __) => ApplyConfig();
            FishingCfg.Net.SettingChanged += (_, __) => ApplyConfig();
            FishingCfg.NetRecipe.SettingChanged += (_, __) => ApplyConfig();
            FishingCfg.NetStation.SettingChanged += (_, __) => ApplyConfig();
            FishingCfg.NetStationLevel.SettingChanged += (_, __) => ApplyConfig();
        }

        /// <summary>
        /// Writes the configured requirements, crafting station, station level and enabled state
        /// into the net's recipe.
        /// </summary>
        public static void ApplyConfig()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            try
            {
                // The recipe is found by the result item's prefab name, so it must already have
                // been added; without it nothing changes.
                Recipe r = ObjectDB.instance.m_recipes.Find(x => x != null && x.m_item != null && x.m_item.name == Prefab);
                if (r == null) return;
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                foreach (Jotunn.Configs.RequirementConfig rq in RecipeNow())
                {
                    ItemDrop item = ObjectDB.instance.GetItemPrefab(rq.Item)?.GetComponent<ItemDrop>();
                    // An unknown item name is skipped with a warning rather than aborting, so the
                    // other requirements still apply.
                    if (item == null) { FeelGoodPlugin.Log.LogWarning("fg_net recipe: unknown item '" + rq.Item + "'."); continue; }
                    reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = rq.Amount, m_recover = true });
                }
                // If no requirement resolved, the previous resources are left in place rather than
                // leaving an empty recipe.
                if (reqs.Count > 0) r.m_resources = reqs.ToArray();
                string st = (FishingCfg.NetStation.Value ?? "").Trim();
                // A blank station setting makes the net craftable without any station.
                if (st.Length == 0) r.m_craftingStation = null;
                else
                {
                    // The station is looked up in ZNetScene first, then among Jotunn's prefabs; if
                    // neither knows it, the previous station stays.
                    CraftingStation cs = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(st)?.GetComponent<CraftingStation>() : null;
                    if (cs == null) cs = Jotunn.Managers.PrefabManager.Instance.GetPrefab(st)?.GetComponent<CraftingStation>();
                    if (cs != null) r.m_craftingStation = cs;
                    else FeelGoodPlugin.Log.LogWarning("fg_net: unknown crafting station '" + st + "'.");
                }
                // Values below 1 are raised to 1, so a configured 0 or -3 gives level 1.
                r.m_minStationLevel = Math.Max(1, FishingCfg.NetStationLevel.Value);
                // Only the recipe is disabled; nets already owned still swing, though Swing then
                // only wears them and plays the effect.
                r.m_enabled = FishingCfg.Net.Value;
            }
            catch (Exception e)
            {
                FeelGoodPlugin.Log.LogWarning("Could not apply the recipe of the dip net: " + e.Message);
            }
        }

        private static List<Jotunn.Configs.RequirementConfig> RecipeNow()
        {
            // If the configured text yields no valid requirement, the built-in default text is
            // parsed instead.
            List<Jotunn.Configs.RequirementConfig> reqs = Pieces.ParseRecipe(FishingCfg.NetRecipe.Value, Prefab);
            if (reqs.Count > 0) return reqs;
            FeelGoodPlugin.Log.LogWarning("No valid entry in the recipe of fg_net; using the default.");
            return Pieces.ParseRecipe(FishingCfg.NetDefaultRecipe, Prefab);
        }

        private static void Add()
        {
            // ApplyConfig runs straight after cloning so the configured requirements and station
            // are written into the new recipe at once.
            try { AddNet(); ApplyConfig(); }
            catch (Exception e) { FeelGoodPlugin.Log.LogError("Could not register the dip net: " + e); }
            finally { Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= Add; }
        }

        private static void AddNet()
        {
            // Without the base prefab no net is registered and _prefab stays null.
            if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(BasePrefab) == null)
            {
                FeelGoodPlugin.Log.LogError("No " + BasePrefab + "; no dip net.");
                return;
            }

            Jotunn.Configs.ItemConfig cfg = new Jotunn.Configs.ItemConfig
            {
                Name = Token,
                Description = "$fg_net_desc",
                CraftingStation = (FishingCfg.NetStation.Value ?? "").Trim(),
                MinStationLevel = Math.Max(1, FishingCfg.NetStationLevel.Value),
                Amount = 1,
            };
            // The same parsed requirements that ApplyConfig uses, so the first recipe already
            // matches the configuration.
            foreach (Jotunn.Configs.RequirementConfig rq in RecipeNow()) cfg.AddRequirement(rq);

            Jotunn.Entities.CustomItem ci = new Jotunn.Entities.CustomItem(Prefab, BasePrefab, cfg);
            if (ci.ItemPrefab == null) { FeelGoodPlugin.Log.LogError("Cloning " + BasePrefab + " failed; no dip net."); return; }
            GameObject g = ci.ItemPrefab;
            // On a headless server no models or icons are built; only the empty attach and model
            // holders are made.
            bool headless = Jotunn.Managers.GUIManager.IsHeadless();

            Transform root = g.transform;
            int layer = g.layer;
            // attach is the transform the held model hangs from; it is looked up before anything
            // is destroyed.
            Transform attach = root.Find("attach");

            // The pole's direction and the head's direction are read off the meshes under attach.
            Vector3 along = Vector3.up, head = Vector3.forward;
            // Must run before attach's children are destroyed below, since the directions are
            // measured from the pickaxe meshes under it.
            if (attach != null) Directions(attach, out along, out head);

            // The pickaxe's own parts are taken away; attach and equipoffset are kept.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                // Walks backwards so that destroying a child does not shift the indices still to
                // visit.
                if (root.GetChild(i) != attach && root.GetChild(i).name != "equipoffset")
                    UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
            }
            // The root's own colliders and renderers are removed too, so no part of the pickaxe
            // stays visible or collidable.
            foreach (Collider col in g.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
            foreach (Renderer r in g.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);

            if (attach == null)
            {
                // Created on the root's layer when the base has no attach, so the held model still
                // has a parent.
                attach = new GameObject("attach") { layer = layer }.transform;
                attach.SetParent(root, false);
            }
            for (int i = attach.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(attach.GetChild(i).gameObject);
            foreach (Renderer r in attach.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);
            // Includes inactive children, so no pickaxe collider survives under attach.
            foreach (Collider col in attach.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);

            // The model shown in the inventory and on the ground.
            GameObject inv = new GameObject("model") { layer = layer };
            inv.transform.SetParent(root, false);

            // The model in the hand is built in a child of attach, turned to the pole's axes and
            // with the hand's scale undone.
            GameObject held = null;
            if (!headless)
            {
                held = new GameObject("held") { layer = attach.gameObject.layer };
                held.transform.SetParent(attach, false);
                // LookRotation points the model's forward along the head direction and its up
                // along the pole direction found by Directions.
                held.transform.localRotation = Quaternion.LookRotation(head, along);
                float s = Mathf.Abs(attach.localScale.x);
                // Undoes attach's scale: with attach at 0.5 the held model gets 2, so it shows at
                // its built size; a scale near zero is left alone to avoid dividing by it.
                if (s > 0.0001f) held.transform.localScale = Vector3.one / s;
                NetModel.Build(held.transform, icon: false);

                Transform iobj = NetModel.Build(inv.transform, icon: false);
                // The inventory copy is laid with its forward pointing up and shifted along x.
                iobj.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.right);
                iobj.localPosition = new Vector3(-0.62f, 0.04f, 0f);
            }

            attach.gameObject.SetActive(false);

            // A box around the hoops.
            BoxCollider tb = g.AddComponent<BoxCollider>();
            // The box is 2.08 long, 0.14 tall and 0.54 wide, centred 0.07 up so its bottom sits at
            // the root's origin.
            tb.center = new Vector3(0f, 0.07f, 0f);
            tb.size = new Vector3(2.08f, 0.14f, 0.54f);

            // The net trains the fishing skill.
            ItemDrop.ItemData.SharedData sd = ci.ItemDrop.m_itemData.m_shared;
            // The same skill is raised on each catch in Swing, and its factor feeds the catch
            // chance.
            sd.m_skillType = Skills.SkillType.Fishing;

            // No damage of any kind.
            // default zeroes every damage type, both the base values and the per-level gains.
            sd.m_damages = default;
            sd.m_damagesPerLevel = default;

            // Tool tier, attack force, block and deflection values are all zeroed, so the swing
            // pushes nothing and blocking gives nothing.
            sd.m_toolTier = 0;
            sd.m_attackForce = 0f;
            sd.m_blockPower = 0f;
            sd.m_blockPowerPerLevel = 0f;
            sd.m_deflectionForce = 0f;
            sd.m_deflectionForcePerLevel = 0f;

            // Multipliers of 1 leave timed blocks and backstabs unscaled rather than zeroing them.
            sd.m_timedBlockBonus = 1f;
            sd.m_backstabBonus = 1f;

            sd.m_weight = 2f;
            sd.m_maxQuality = 1;
            // Quality 1 allows no upgrades; a stack size of 1 keeps each net separate, so each one
            // wears on its own.
            sd.m_maxStackSize = 1;

            // It wears with use and can be repaired like a tool.
            sd.m_useDurability = true;
            // With a drain of 1 and a durability rate of 1, each swing takes 1 point, giving 100
            // swings from full.
            sd.m_maxDurability = 100f;
            sd.m_useDurabilityDrain = 1f;
            sd.m_canBeReparied = true;
            sd.m_teleportable = true;
            sd.m_movementModifier = 0f;
            sd.m_equipStatusEffect = null;
            sd.m_attackStatusEffect = null;
            sd.m_value = 0;

            sd.m_spawnOnHit = null;
            sd.m_spawnOnHitTerrain = null;
            // New nets start at full durability rather than at the cloned pickaxe's value.
            ci.ItemDrop.m_itemData.m_durability = sd.m_maxDurability;

            Attack attack = sd.m_attack;
            // Each swing costs 8 stamina; the spawn-on-trigger and spawn-on-hit objects are
            // cleared and terrain is not struck.
            attack.m_attackStamina = 8f;
            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            attack.m_hitTerrain = false;
            attack.m_attackStartNoise = 2f;

            // No secondary attack.
            sd.m_secondaryAttack = new Attack { m_attackAnimation = "" };

            if (!headless)
            {
                // Rendered only with a GUI; if rendering returns null, the cloned icons stay.
                Sprite icon = RenderIcon();
                if (icon != null) sd.m_icons = new Sprite[] { icon };
            }

            Jotunn.Managers.ItemManager.Instance.AddItem(ci);
            // Set only after full success, so Item stays null whenever registration stops early.
            _prefab = g;
        }

        /// <summary>
        /// The longest axis of the meshes under attach is the pole's direction, the next longest
        /// the head's; each is signed by the side of the origin the bounds' centre lies on.
        /// Without any mesh, up and forward are returned.
        /// </summary>
        private static void Directions(Transform attach, out Vector3 along, out Vector3 head)
        {
            // any records whether at least one mesh corner has been collected; b starts from the
            // first corner and grows.
            bool any = false;
            Bounds b = default;
            foreach (MeshFilter f in attach.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds bn = f.sharedMesh.bounds;
                // Maps mesh-local points into attach's local space, so the bounds are measured in
                // the frame the held model is later built in.
                Matrix4x4 m = attach.worldToLocalMatrix * f.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick a sign per axis, so i from 0 to 7 visits all
                    // eight corners; i = 5 gives (+x, -y, +z).
                    Vector3 c = bn.center + Vector3.Scale(bn.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = m.MultiplyPoint3x4(c);
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            if (!any) { along = Vector3.up; head = Vector3.forward; return; }
            int poleAxis = 0, headAxis = 1;
            // With sizes (0.2, 1.5, 0.6), poleAxis becomes 1, headAxis is reset to 0, then axis 2
            // beats 0.2, so headAxis is 2: the pole runs along y and the head along z.
            for (int i = 1; i < 3; i++) if (b.size[i] > b.size[poleAxis]) poleAxis = i;
            if (headAxis == poleAxis) headAxis = 0;
            for (int i = 0; i < 3; i++) if (i != poleAxis) if (b.size[i] > b.size[headAxis]) headAxis = i;
            // The sign comes from the centre's side of the origin: a centre at y = 0.4 gives +y,
            // one at -0.4 gives -y, and exactly 0 counts as positive.
            along = Axis(poleAxis, b.center[poleAxis] >= 0f);
            head = Axis(headAxis, b.center[headAxis] >= 0f);
            FeelGoodPlugin.Log.LogInfo($"[net] pickaxe in the hand: centre {b.center}, size {b.size}; pole {along}, bag {head}");
        }
        private static Vector3 Axis(int i, bool positive)
        {
            Vector3 v = Vector3.zero; v[i] = positive ? 1f : -1f; return v;
        }

        /// <summary>Renders the net's model, on its own, into the inventory icon.</summary>
        private static Sprite RenderIcon()
        {
            // Declared outside the try so that finally can destroy whatever was built, whether the
            // render worked or threw.
            GameObject root = null;
            try
            {
                root = new GameObject("fg_net_icon");
                GameObject m = new GameObject("m");
                m.transform.SetParent(root.transform, false);
                // Turned 45 degrees about z so that the net lies diagonally in the square icon.
                m.transform.localRotation = Quaternion.Euler(0f, 0f, -45f);
                NetModel.Build(m.transform, icon: true);
                // A 128 by 128 render, turned slightly, with caching off so a fresh image is made
                // each time.
                return Jotunn.Managers.RenderManager.Instance.Render(new Jotunn.Managers.RenderManager.RenderRequest(root)
                {
                    Rotation = Quaternion.Euler(12f, 14f, 0f),
                    Width = 128, Height = 128,
                    ParticleSimulationTime = -1f,
                    UseCache = false,
                });
            }
            catch (Exception e) { FeelGoodPlugin.Log.LogWarning("Dip net icon failed: " + e.Message); return null; }
            finally { if (root != null) UnityEngine.Object.DestroyImmediate(root); }
        }

        /// <summary>Applies the recipe settings again when a world starts.</summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class ApplyOnWorldStart { private static void Postfix() => ApplyConfig(); }
    }

    /// <summary>
    /// The net's swing: a circle in front of the player is searched for a fitting fish, which is
    /// put into the inventory; with no fish there, a fish pond under the circle is taken from.
    /// </summary>
    internal static class NetCatch
    {
        /// <summary>How far in front of the player the circle's centre lies.</summary>
        public const float Reach = 2.2f;

        /// <summary>The radius of the circle.</summary>
        public const float Radius = 1.6f;

        /// <summary>Passed to the rules as the greatest depth below the surface.</summary>
        public const float MaxBelow = 2.5f;

        /// <summary>The greatest height difference between the player and a fish.</summary>
        public const float MaxStep = 3f;

        /// <summary>
        /// Holds the time each fish was taken; a fish taken less than Cooldown seconds ago is
        /// skipped during the search.
        /// </summary>
        private static readonly Dictionary<Fish, float> Taken = new Dictionary<Fish, float>();
        private const float Cooldown = 3f;

        /// <summary>The fish caught by the last swing.</summary>
        public static Fish LastCaught;

        /// <summary>How many fish in the circle passed the checks in the last swing.</summary>
        public static int LastFitting;

        /// <summary>The last refusal of the last swing, if any.</summary>
        public static NetVerdict? LastRefused;

        /// <summary>The swings since the last load.</summary>
        public static int Swings;

        /// <summary>The pond taken from in the last swing.</summary>
        public static Farm.FishPond LastPond;

        /// <summary>The circle's centre, in front of the player.</summary>
        public static Vector3 ScoopPoint(Player p)
        {
            // Uses the flattened forward direction, so looking up or down does not lift the point
            // off the horizontal.
            return p.transform.position + Ahead(p) * Reach;
        }

        private static Vector3 Ahead(Player p)
        {
            Vector3 f = p.transform.forward;
            f.y = 0f;
            return f.normalized;
        }

        /// <summary>One swing of the net: wears it, plays its effect and scoops the nearest fitting fish.</summary>
        public static void Swing(Player p, ItemDrop.ItemData net)
        {
            // The result fields are reset first, so they describe this swing even when it returns
            // early.
            Swings++;
            LastCaught = null;
            LastFitting = 0;
            LastRefused = null;
            LastPond = null;
            if (net.m_shared.m_useDurability)
                net.m_durability = Mathf.Max(0f, net.m_durability - net.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            net.m_shared.m_triggerEffect.Create(p.transform.position + Vector3.up, p.transform.rotation, p.transform);
            // Wear and the effect happen even with the net disabled; only the scoop is skipped.
            if (!FishingCfg.Net.Value) return;

            Vector3 origin = p.transform.position;
            Vector3 ahead = Ahead(p);
            // right lies on the ground at a right angle to ahead, so across and forward below are the
            // fish's sideways and forward offsets in the player's frame.
            Vector3 right = Vector3.Cross(Vector3.up, ahead);
            Vector3 centre = origin + ahead * Reach;

            // Of the fish under the circle that pass the checks, the one nearest its centre.
            Fish found = null;
            float best = float.MaxValue;
            foreach (IMonoUpdater u in Fish.Instances)
            {
                Fish f = u as Fish;
                // Skips destroyed entries and fish without a valid network view, since Judge reads
                // the view's ZDO.
                if (f == null || f.m_nview == null || !f.m_nview.IsValid()) continue;
                Vector3 d = f.transform.position - origin;
                // Fish more than MaxStep above or below the player are dropped before the other
                // checks.
                if (Mathf.Abs(d.y) > MaxStep) continue;
                float across = Vector3.Dot(d, right);
                float forward = Vector3.Dot(d, ahead);
                // UnderScoop receives the two offsets together with Reach and Radius and decides
                // whether the fish lies under the circle.
                if (!FishingRules.UnderScoop(across, forward, Reach, Radius)) continue;

                if (Taken.TryGetValue(f, out float t) && Time.time - t < Cooldown) continue;
                NetVerdict v = Judge(f);
                // Only the last refusal is kept, so a later message reflects whichever refused
                // fish came last.
                if (v != NetVerdict.Ok) { LastRefused = v; continue; }
                // Counts every fish that passed the checks, not only the one chosen.
                LastFitting++;
                // The distance is measured on the ground plane only, and to the circle's centre
                // rather than to the player.
                float dist = Utils.DistanceXZ(f.transform.position, centre);
                if (dist < best) { found = f; best = dist; }
            }

            // Called before the branches, so the splash shows for a catch, a miss and a pond
            // alike.
            Splash(p, centre, found);

            if (found == null)
            {
                // No fish: a pond under the circle is taken from, if allowed.
                Farm.FishPond pond = Farm.FishPond.Under(centre, 0.96f);
                // Taking from the pond also needs the Pond setting and access at the pond's
                // position; otherwise the refusal messages follow.
                if (pond != null && FishingCfg.Pond.Value && PrivateArea.CheckAccess(pond.transform.position, 0f, true, false))
                {
                    LastPond = pond;
                    pond.AskTake(true, true);
                    return;
                }
                // Only too-big and depth refusals produce a message; any other outcome ends
                // silently.
                if (LastRefused == NetVerdict.TooBig)
                    p.Message(MessageHud.MessageType.Center, "$fg_net_toobig");
                else if (LastRefused == NetVerdict.TooDeepWater || LastRefused == NetVerdict.TooFarBelow)
                    p.Message(MessageHud.MessageType.Center, "$fg_net_toodeep");
                return;
            }

            ItemDrop drop = found.GetComponent<ItemDrop>();
            // A fish without an ItemDrop counts as quality 1, as it does in Judge.
            int quality = drop != null ? drop.m_itemData.m_quality : 1;
            float chance = FishingRules.CatchChance(FishingCfg.NetCatchChance.Value, found.m_staminaUse, quality,
                p.GetSkillFactor(Skills.SkillType.Fishing));
            // The roll fails when it is at or above the chance: with a chance of 0.6, a roll of
            // 0.7 lets the fish slip and a roll of 0.4 catches it.
            if ((ForceRoll >= 0f ? ForceRoll : UnityEngine.Random.value) >= chance)
            {
                p.Message(MessageHud.MessageType.Center, "$fg_net_slipped");
                return;
            }

            // With an ItemDrop, its item data is tested; otherwise the pickup item and its stack
            // size are tested, and a fish with neither passes.
            if (drop != null ? !p.GetInventory().CanAddItem(drop.m_itemData) : found.m_pickupItem != null && !p.GetInventory().CanAddItem(found.m_pickupItem, found.m_pickupItemStackSize))
            {
                // Checked before Pickup, so that the fish is not lost.
                p.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return;
            }
            // The name is read before Pickup, which may remove the fish.
            string name = found.GetHoverName();
            // If Pickup fails, the skill, stats and Taken stay unchanged.
            if (!found.Pickup(p)) return;
            // Cleared wholesale once it holds more than 64 entries, which keeps the dictionary
            // small at the cost of resetting all cooldowns.
            if (Taken.Count > 64) Taken.Clear();
            Taken[found] = Time.time;
            LastCaught = found;
            // Each catch adds one point of fishing skill.
            p.RaiseSkill(Skills.SkillType.Fishing, 1f);
            Game.instance.GetPlayerProfile().IncrementStatPickable(name);
            Game.instance.IncrementPlayerStat((PlayerStatType)160);
            p.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fishing_catched " + name));
        }

        /// <summary>
        /// Whether a fish may be scooped: from the depth of the water under it, how far below the
        /// surface it is, its quality and whether it is hooked on a float.
        /// </summary>
        public static NetVerdict Judge(Fish fish)
        {
            Vector3 w = fish.transform.position;
            float depth = 0f;
            float below = 0f;
            // For a fish out of water, depth and below both stay 0.
            if (!fish.IsOutOfWater())
            {
                float level = Floating.GetLiquidLevel(w, 0f);
                float ground = ZoneSystem.instance.GetGroundHeight(w);
                // Above a height of 3000, the ground is taken as half a unit below the fish
                // instead of the terrain height.
                if (w.y > 3000f) ground = w.y - 0.5f;
                // A level at or below -1000 means no liquid was found, leaving both values at 0.
                if (level > -1000f)
                {
                    // With the surface at 30, the ground at 28.5 and the fish at 29.2, depth is
                    // 1.5 and below is 0.8.
                    depth = Mathf.Max(0f, level - ground);
                    below = Mathf.Max(0f, level - w.y);
                }
            }
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            int quality = drop != null ? drop.m_itemData.m_quality : 1;
            // A fish counts as hooked only if its ZDO flag is 1 and a float for it is actually
            // found.
            bool hooked = fish.m_nview.GetZDO().GetInt(ZDOVars.s_hooked, 0) == 1
                && FishingFloat.FindFloat(fish) != null;
            // The water depth and size limits come from the configuration, while the below-surface
            // limit is the fixed MaxBelow.
            return FishingRules.Judge(depth, below, quality, hooked,
                FishingCfg.NetMaxWaterDepth.Value, MaxBelow, FishingCfg.NetMaxFishSize.Value);
        }

        /// <summary>The splash at the circle's centre; nothing where there is no water.</summary>
        private static void Splash(Player p, Vector3 centre, Fish fish)
        {
            float level = Floating.GetLiquidLevel(centre, 0f);
            // No splash where no liquid is found or where the ground rises above the surface.
            if (level < -1000f || ZoneSystem.instance.GetGroundHeight(centre) > level) return;
            Fish fx = fish;
            // Without a caught fish, the jump effect of the Fish1 prefab is used; if that prefab
            // is missing too, nothing plays.
            if (fx == null) fx = ZNetScene.instance.GetPrefab("Fish1")?.GetComponent<Fish>();
            // The effect is placed at the water's surface height, not at the player's.
            fx?.m_jumpEffects.Create(new Vector3(centre.x, level, centre.z), Quaternion.identity);
        }

        /// <summary>When not negative, used in place of the random roll.</summary>
        public static float ForceRoll = -1f;

        /// <summary>
        /// A swing with the net runs the scoop instead of the weapon's hit.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class SwingInsteadOfHit
        {
            /// <summary>
            /// Returning false skips the original trigger for the net, whoever swings it; returning
            /// true leaves every other weapon untouched.
            /// </summary>
            private static bool Prefix(Attack __instance)
            {
                if (!NetItem.IsNet(__instance.m_weapon)) return true;
                // Only the local player's own swing scoops, and not while staggering.
                if (__instance.m_character is Player p && p == Player.m_localPlayer && !p.IsStaggering())
                    NetCatch.Swing(p, __instance.m_weapon);
                return false;
            }
        }
    }
}
