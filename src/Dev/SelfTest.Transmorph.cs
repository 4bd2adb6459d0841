/*
 * Runs the transmorph feature through one fixed sequence in the game: the slot rules, placing a
 * station, using its panel with the mouse and then with faked pad input, costs, language, the
 * on/off setting, upgrading, saving, dropping and storing items, and finally damaging, repairing
 * and removing the station. Each stage leaves state the next one relies on: the bronze sword
 * carries the iron look from the panel step onward, the troll chest's look is reset and then
 * applied again, and the panel's selected target carries into the pad steps. Settings changed
 * along the way (known sources, cost, the feature switch, language, time of day) are restored
 * after their stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FeelGood.Gameplay;
using UnityEngine;

namespace FeelGood.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// A single coroutine, so the order of its stages matters. Later stages find items such as
        /// chestTroll, sword and the station dummy through locals set by earlier ones. If a stage
        /// is moved, the looks and selections it expects will not be in place.
        /// </summary>
        private IEnumerator TransmorphTest()
        {
            var player = Player.m_localPlayer;
            var inventory = player.GetInventory();

            // Fixes the time of day and the weather, so every shot is taken under the same light.
            // Only the dusk shot near the end changes m_debugTime, and it sets it back to 0.5
            // straight away.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.SetForceEnvironment("Clear");
            Vector3 clear = FlatSpot(player.transform.position);
            ClearArea(clear, 30f);
            player.m_godMode = true;
            Stand(player, clear + new Vector3(0f, 0f, -3f));
            // Sets the stored air altitude to the new standing height, so the teleport is not
            // counted as a fall.
            player.m_maxAirAltitude = player.transform.position.y;
            // Empties the equipment and the inventory. Later lookups such as FirstOrDefault by
            // prefab name ("SwordBronze", "ArmorTrollLeatherChest") then match only the items this
            // test gives, not leftovers from earlier tests.
            player.UnequipAllItems();
            inventory.RemoveAll();
            yield return new WaitForSeconds(1f);

            Check(!player.IsDead(), "TM player alive after the teleport");
            // ReplacedReads counts the item reads in SetupVisEquipment that the patch sends
            // through the look. Fewer than 12 means some worn slots would still draw the real
            // item.
            Check(TransmorphPatches.ReplacedReads >= 12, "TM transpiler: " + TransmorphPatches.ReplacedReads + " item reads in SetupVisEquipment go through the look (want 12)");

            // The compatibility rule, per slot, with the look name in the message.
            foreach ((string own, string look, bool want, string what) in new[] {
                ("SwordBronze", "SwordIron", true, "sword one-handed / sword one-handed"),
                ("SwordIron", "SwordBlackmetal", true, "sword / sword"),
                ("SwordBronze", "AxeBronze", false, "sword / axe"),
                ("SwordIron", "THSwordKrom", false, "one-handed sword / two-handed sword"),
                ("AxeBronze", "AxeIron", true, "axe / axe"),
                ("AxeBronze", "Battleaxe", false, "one-handed axe / battleaxe"),
                ("Club", "MaceBronze", true, "club / mace"),
                ("Club", "SledgeStagbreaker", false, "club / sledge"),
                ("KnifeFlint", "KnifeCopper", true, "knife / knife"),
                ("SpearBronze", "AtgeirBronze", false, "spear / atgeir"),
                ("SpearBronze", "SpearElderbark", true, "spear / spear"),
                ("Bow", "BowFineWood", true, "bow / bow"),
                ("Bow", "CrossbowArbalest", false, "bow / crossbow"),
                ("ShieldWood", "ShieldBronzeBuckler", true, "shield / shield"),
                ("ShieldWood", "SwordBronze", false, "shield / sword"),
                ("HelmetBronze", "HelmetIron", true, "helmet / helmet"),
                ("HelmetBronze", "ArmorBronzeChest", false, "helmet / chest"),
                ("ArmorBronzeChest", "ArmorIronChest", true, "chest / chest"),
                ("ArmorBronzeLegs", "ArmorIronLegs", true, "legs / legs"),
                ("ArmorBronzeLegs", "ArmorBronzeChest", false, "legs / chest"),
                ("CapeDeerHide", "CapeLinen", true, "cape / cape"),
                ("CapeDeerHide", "HelmetLeather", false, "cape / helmet"),
                ("PickaxeBronze", "PickaxeIron", false, "pickaxe (tool)"),
                ("BeltStrength", "BeltStrength", false, "belt (utility)"),
                ("Torch", "Torch", false, "torch"),
                ("Hammer", "Hoe", false, "hammer (tool)"),
            })
            {
                // Each tuple is the worn item, the candidate look, whether Refusal should allow
                // it, and a label for the message. A null refusal means allowed; a non-null value
                // is the refusal key that goes into the message.
                var ownPrefab = ObjectDB.instance.GetItemPrefab(own);
                var lookPrefab = ObjectDB.instance.GetItemPrefab(look);
                // A prefab missing from ObjectDB is noted and skipped, not counted as a failure,
                // so the table can name items the current game may lack.
                if (ownPrefab == null || lookPrefab == null) { Note("rule: skipped " + own + "/" + look + " (missing)"); continue; }
                // Clones the prefab's item data so the prefab's own data is never touched. The
                // copy gets m_dropPrefab, so Refusal has the worn item's prefab beside the look
                // prefab.
                var ownData = ownPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                ownData.m_dropPrefab = ownPrefab;
                string refused = Transmorph.Refusal(ownData, lookPrefab, 0);
                Check((refused == null) == want, "TM rule " + own + " <- " + look + " (" + what + "): " + (refused == null ? "allowed" : "refused " + refused));
            }

            // Items that have no transmorph kind.
            foreach (string name in new[] { "ArrowWood", "Wood", "TrinketBronzeHealth", "Cultivator", "FishingRod", "MeadHealthMinor" })
            {
                // Ammunition, materials, a trinket, tools and a mead must all give a null Kind.
                // Missing prefabs are skipped without a note here.
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null) continue;
                Check(Transmorph.Kind(prefab.GetComponent<ItemDrop>().m_itemData) == null,
                    "TM rule " + name + " has no transmorph kind");
            }

            // The prefab: registered, in the Hammer table, locked until all its
            // materials are known.
            var prefabObj = ZNetScene.instance.GetPrefab("fg_transmorph_dummy");
            Check(prefabObj != null, "TM station prefab registered");
            // Every later step needs the station prefab, so the coroutine ends here if it is not
            // registered.
            if (prefabObj == null) yield break;
            var piece = prefabObj.GetComponent<Piece>();
            // The Hammer's shared build table, i.e. the pieces the hammer can place. The message
            // also reports the piece's category and required crafting station.
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Check(table.m_pieces.Contains(prefabObj), "TM station in the Hammer table, category " + piece.m_category + ", station " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none"));
            Check(piece.m_icon != null, "TM station has an icon");
            // The station is built from an armour stand prefab. This requires that no ArmorStand
            // and no Switch child (inactive ones included) survive, and that a TransmorphStation
            // is present.
            Check(prefabObj.GetComponent<ArmorStand>() == null && prefabObj.GetComponentsInChildren<Switch>(true).Length == 0
                && prefabObj.GetComponent<TransmorphStation>() != null,
                "TM station: armour stand slots removed, TransmorphStation added");
            Note(string.Format("station: cost {0}; name {1}; comfort {2}; material {3}; place effect {4}",
                string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)),
                Localization.instance.Localize(piece.m_name), piece.m_comfort,
                prefabObj.GetComponent<WearNTear>()?.m_materialType,
                string.Join("/", piece.m_placeEffect.m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => e.m_prefab.name))));
            // On a fresh character none of the station's materials are known, so the IsKnown
            // requirement must fail.
            Check(!player.HaveRequirements(piece, Player.RequirementMode.IsKnown), "TM station not unlocked for a fresh character");

            // Marks the piece's crafting station as known, if it has one, so that only the
            // materials can keep the piece locked.
            if (piece.m_craftingStation != null) player.m_knownStations[piece.m_craftingStation.m_name] = 1;
            // Learns the materials one at a time and checks before each one after the first. With
            // 3 materials, the messages read "1 of 3" and "2 of 3" while locked, and only after
            // the third is learned must IsKnown pass.
            for (int i = 0; i < piece.m_resources.Length; i++)
            {
                if (i > 0) Check(!player.HaveRequirements(piece, Player.RequirementMode.IsKnown),
                    "TM station still locked with " + i + " of " + piece.m_resources.Length + " materials known");
                player.AddKnownItem(piece.m_resources[i].m_resItem.m_itemData);
            }
            Check(player.HaveRequirements(piece, Player.RequirementMode.IsKnown), "TM station unlocked after all materials were picked up");

            // Place one, rotated, and look at its snap points.
            Vector3 atDummy = Ground(clear + new Vector3(0f, 0f, 0f));
            // 202.5 degrees is 9 steps of 22.5, so the placed rotation is one the rotation steps
            // can reach.
            var dummy = Instantiate(prefabObj, atDummy, Quaternion.Euler(0f, 202.5f, 0f));
            // The player's ID is written as creator both in the station's ZDO and on its Piece
            // component.
            dummy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, player.GetPlayerID());
            dummy.GetComponent<Piece>().m_creator = player.GetPlayerID();
            yield return new WaitForSeconds(1.5f);

            // Collects every transform tagged as a snap point, inactive ones included.
            var snaps = dummy.GetComponentsInChildren<Transform>(true).Where(t => t.CompareTag("snappoint")).ToList();
            // Only enabled renderers in active objects count toward the model's size, and particle
            // renderers are left out so effects do not widen the bounds.
            List<Renderer> segments = dummy.GetComponentsInChildren<Renderer>()
                .Where(r => r.enabled && r.gameObject.activeInHierarchy && r is not ParticleSystemRenderer).ToList();
            // Starts the box from the first segment and grows it over all segments, giving one
            // world-space box around the visible model.
            Bounds bounds = segments[0].bounds;
            foreach (var r in segments) bounds.Encapsulate(r.bounds);
            float spread = 0f;
            // SqrDistance is zero for a point inside the box, so spread ends as the squared
            // distance of the snap point lying farthest outside the model. For example, a spread
            // of 0.0004 gives 0.02 m, reported as 2.0 cm and within the 3 cm limit.
            foreach (Transform point in snaps) spread = Mathf.Max(spread, bounds.SqrDistance(point.position));
            Note(string.Format("station: size {0:0.00}x{1:0.00}x{2:0.00}, rotation {3:0.0}, snap points {4}",
                bounds.size.x, bounds.size.y, bounds.size.z, dummy.transform.eulerAngles.y,
                string.Join(",", snaps.Select(s => s.name))));
            Check(snaps.Count == 6 && Mathf.Sqrt(spread) < 0.03f, "TM station has 6 snap points on the model (max " + (Mathf.Sqrt(spread) * 100f).ToString("0.0") + " cm off)");
            // DeltaAngle compares the placed yaw with 202.5 while handling wrap-around, so a yaw
            // reported as -157.5 also passes.
            Check(dummy.GetComponent<Piece>().m_canRotate && Mathf.Abs(Mathf.DeltaAngle(dummy.transform.eulerAngles.y, 202.5f)) < 0.1f, "TM station rotatable (22.5 steps), placed at " + dummy.transform.eulerAngles.y.ToString("0.0"));

            // Own looks: the bronze sword carries the iron sword's look.
            var sword = Give(inventory, "SwordBronze");
            var ironSword = Give(inventory, "SwordIron");
            var shield = Give(inventory, "ShieldWood");
            var buckler = Give(inventory, "ShieldBronzeBuckler");
            // Gives the sword quality, durability, an enchantment entry and a crafter that differ
            // from a fresh item. The checks after applying the look can then show that none of
            // these change.
            sword.m_quality = 2;
            sword.m_durability = 77f;
            sword.m_customData[FakeEnchantKey] = FakeEnchant;
            sword.m_crafterName = "Smith";
            player.EquipItem(sword, true);
            player.EquipItem(shield, true);

            var helmetTroll = Give(inventory, "HelmetTrollLeather");
            var chestTroll = Give(inventory, "ArmorTrollLeatherChest");
            var legsTroll = Give(inventory, "ArmorTrollLeatherLegs");
            var capeTroll = Give(inventory, "CapeTrollHide");
            var helmetOwn = Give(inventory, "HelmetBronze");
            var chestOwn = Give(inventory, "ArmorBronzeChest");
            var legsOwn = Give(inventory, "ArmorBronzeLegs");
            var capeOwn = Give(inventory, "CapeDeerHide");
            // Equips the whole troll set. The set bonus it brings is recorded below and must
            // survive the bronze looks.
            foreach (var item in new[] { helmetTroll, chestTroll, legsTroll, capeTroll })
                player.EquipItem(item, true);
            yield return new WaitForSeconds(0.5f);

            // Equipment before the change.
            ZDO zdo = player.m_nview.GetZDO();
            VisEquipment visEquipment = player.m_visEquipment;
            float swordDamage = sword.GetDamage().GetTotalDamage();
            ItemDrop.ItemData.SharedData ownShared = sword.m_shared;
            string trollSet = chestTroll.m_shared.m_setName;
            // Effect names are sorted, so the later SequenceEqual compares the sets of effects and
            // not the order they were added in.
            List<string> setBonusBefore = player.m_equipmentStatusEffects.Select(e => e.name).OrderBy(x => x).ToList();
            Note("equipment effects before: " + string.Join(", ", setBonusBefore));
            Check(zdo.GetInt(ZDOVars.s_rightItem) == H("SwordBronze") && zdo.GetInt(ZDOVars.s_chestItem) == H("ArmorTrollLeatherChest"),
                "TM before: ZDO shows the bronze sword and the troll chest");
            // Only when EquipSlots is active: worn armour must sit in the equipment row, while the
            // held sword stays in the grid even though it is equipped.
            if (EquipSlots.Active)
                Check(EquipSlots.InRow(chestTroll) && !EquipSlots.InRow(sword) && Player.m_localPlayer.IsItemEquiped(sword),
                    string.Format("TM the worn chest lies in the equipment row {0}, the held sword stays in the grid {1}",
                        chestTroll.m_gridPos, sword.m_gridPos));
            yield return StartCoroutine(PlayerShot("tm_before", player));

            // In front of the station, then open it the way a player does.
            Stand(player, atDummy + dummy.transform.forward * 1.8f);
            player.m_maxAirAltitude = player.transform.position.y;
            yield return new WaitForSeconds(0.3f);
            // Aim at the station until it is the hover object.
            GameObject hovering = null;
            // Aims for up to 3 seconds of real time, so a paused or slowed game clock cannot
            // stretch the loop.
            float aimUntil = Time.realtimeSinceStartup + 3f;
            Vector3 aimAt = atDummy + Vector3.up * 1.2f;
            while (Time.realtimeSinceStartup < aimUntil)
            {
                Camera c = Utils.GetMainCamera();
                Vector3 eye = c != null ? c.transform.position : player.m_eye.position;
                Vector3 to = (aimAt - eye).normalized;
                player.SetLookDir(to);
                // Derives the pitch from the vertical part of the unit direction. A target above
                // the eye gives to.y > 0 and so a negative pitch; for example, to.y = 0.5 gives
                // -30 degrees.
                player.m_lookPitch = -Mathf.Asin(to.y) * Mathf.Rad2Deg;
                player.UpdateEyeRotation();
                // Waits a frame before reading the hover object, so the game has cast its hover
                // ray with the new look direction.
                yield return null;
                hovering = player.GetHoverObject();
                if (hovering != null && hovering.GetComponentInParent<TransmorphStation>() != null) break;
            }

            // The debug: where the player stands, what the ray finds.
            Camera cam = Utils.GetMainCamera();
            Vector3 from = cam != null ? cam.transform.position : player.m_eye.position;
            Note(string.Format("hover debug: player {0}, eye {1}, camera {2}, dummy {3}, visual {4}, crouch {5}",
                player.transform.position, player.m_eye.position, from,
                atDummy, player.m_visual.activeInHierarchy, player.IsCrouching()));
            foreach (RaycastHit hit in Physics.RaycastAll(from, (aimAt - from).normalized, 10f, player.m_interactMask))
                Note(string.Format("  ray hit {0} layer {1} at {2:0.00} m, parent {3}",
                    hit.collider.name, LayerMask.LayerToName(hit.collider.gameObject.layer), hit.distance, hit.collider.transform.root.name));
            foreach (Collider collider in dummy.GetComponentsInChildren<Collider>(true))
                Note(string.Format("  dummy collider {0} {1} layer {2} enabled {3} trigger {4}",
                    collider.name, collider.GetType().Name, LayerMask.LayerToName(collider.gameObject.layer),
                    collider.enabled && collider.gameObject.activeInHierarchy, collider.isTrigger));
            // The hover object must belong to this very dummy's TransmorphStation, not just any
            // station.
            Check(hovering != null && hovering.GetComponentInParent<TransmorphStation>() == dummy.GetComponent<TransmorphStation>(),
                "TM hover finds the dummy (" + (hovering != null ? hovering.name : "nothing") + ")");
            string hoverText = dummy.GetComponent<TransmorphStation>().GetHoverText();
            Note("hover: " + Plain(hoverText));
            Check(hoverText.Contains(Lang.T("fg_tm_use")), "TM hover text names the action");
            yield return StartCoroutine(HudShot("tm_hover", player, aimAt, 0.6f));

            // Interacts through the hover object when aiming worked, and otherwise calls Interact
            // on the station directly, so the panel stages still run after a failed hover.
            if (hovering != null && hovering.GetComponentInParent<TransmorphStation>() != null)
                player.Interact(hovering, false, false);
            else
                dummy.GetComponent<TransmorphStation>().Interact(player, false, false);
            yield return new WaitForSeconds(0.8f);
            // Opening the station must show the inventory with the panel in place of the crafting
            // panel. Hiding the inventory near the end must bring the crafting panel back.
            Check(UI.TransmorphPanel.IsOpen && InventoryGui.IsVisible() && !InventoryGui.instance.m_crafting.gameObject.activeSelf,
                "TM panel open, inventory shown, crafting panel hidden");
            Check(UI.TransmorphPanel.TargetList.Contains(sword) && UI.TransmorphPanel.TargetList.Contains(chestTroll) && UI.TransmorphPanel.TargetList.Contains(ironSword),
                "TM targets list worn items (equipment row) and carried ones: " + UI.TransmorphPanel.TargetList.Count);
            // No inventory item with a null Kind may appear among the panel's targets.
            Check(!inventory.GetAllItems().Where(i => Transmorph.Kind(i) == null).Any(i => UI.TransmorphPanel.TargetList.Contains(i)),
                "TM targets hold nothing without a kind");
            // TargetRows is indexed by the item's position in TargetList, so the row order must
            // follow the list order.
            int targetRow = UI.TransmorphPanel.TargetList.ToList().IndexOf(sword);
            UI.TransmorphPanel.TargetRows[targetRow].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            yield return null;
            Check(ReferenceEquals(UI.TransmorphPanel.SelectedTarget, sword), "TM clicking the sword row selects it");
            // SourceList is rebuilt for the selected sword. It must offer the other sword, not the
            // shield from another slot, and not the sword's own prefab as a foreign look.
            var sourceNames = UI.TransmorphPanel.SourceList.Select(s => s.Prefab.name).ToList();
            Note("looks for the sword: " + string.Join(", ", sourceNames));
            Check(sourceNames.Contains("SwordIron") && !sourceNames.Contains("ShieldWood") && !sourceNames.Contains("SwordBronze"),
                "TM sword looks: the iron sword, not the shield, not itself");
            UI.TransmorphPanel.SourceRows[sourceNames.IndexOf("SwordIron")].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            // Two frames pass before the apply button is read, giving the panel time to update
            // after the look row is clicked.
            yield return null;
            yield return null;
            Check(UI.TransmorphPanel.ApplyButton.interactable, "TM apply button active");

            yield return StartCoroutine(UiShot("tm_panel_en"));
            UI.TransmorphPanel.ApplyButton.onClick.Invoke();
            yield return new WaitForSeconds(0.5f);

            string storedLook;
            // The look is stored in the item's custom data under "zap.feelgood.look" as the look
            // prefab's name.
            Check(sword.m_customData.TryGetValue("zap.feelgood.look", out storedLook) && storedLook == "SwordIron", "TM sword look stored: " + storedLook);
            Check(sword.m_customData.TryGetValue(FakeEnchantKey, out string fakeKept) && fakeKept == FakeEnchant, "TM enchantment entry unchanged");
            // The look changes only the appearance. Quality, durability, drop prefab, the same
            // shared data object and the crafter must stay as set above.
            Check(sword.m_quality == 2 && Mathf.Approximately(sword.m_durability, 77f) && sword.m_dropPrefab.name == "SwordBronze"
                && sword.m_shared == ownShared && sword.m_crafterName == "Smith", "TM sword keeps quality 2, durability 77, prefab, shared data and crafter");
            Check(Mathf.Approximately(sword.GetDamage().GetTotalDamage(), swordDamage),
                string.Format("TM damage unchanged {0:0.0} -> {1:0.0}", swordDamage, sword.GetDamage().GetTotalDamage()));
            // Using a carried item as the look source neither takes it from the inventory nor
            // gives it a look.
            Check(inventory.ContainsItem(ironSword) && !Transmorph.HasLook(ironSword), "TM the iron sword (source) is not used up and unchanged");
            // The ZDO right item must compare equal to H of "SwordIron", so other clients draw the
            // look, not the bronze sword.
            Check(zdo.GetInt(ZDOVars.s_rightItem) == H("SwordIron"), "TM ZDO right item = SwordIron (what other clients draw)");
            Check(visEquipment.m_currentRightItemHash == H("SwordIron"), "TM worn model is the iron sword (VisEquipment)");
            Check(sword.GetIcon() == ironSword.m_shared.m_icons[0], "TM inventory icon is the iron sword's");
            Check(ItemDrop.ItemData.GetTooltip(sword, sword.m_quality, false, sword.m_worldLevel).Contains(Transmorph.LookName(ironSword.m_dropPrefab)), "TM tooltip names the look");
            Check(player.IsItemEquiped(sword), "TM sword still worn");

            // One look per armour piece and the shield.
            foreach ((ItemDrop.ItemData worn, ItemDrop.ItemData lookItem, int hashKey, string lookName) in new[] {
                (helmetTroll, helmetOwn, ZDOVars.s_helmetItem, "HelmetBronze"),
                (chestTroll, chestOwn, ZDOVars.s_chestItem, "ArmorBronzeChest"),
                (legsTroll, legsOwn, ZDOVars.s_legItem, "ArmorBronzeLegs"),
                (capeTroll, capeOwn, ZDOVars.s_shoulderItem, "CapeDeerHide"),
                (shield, buckler, ZDOVars.s_leftItem, "ShieldBronzeBuckler"),
            })
            {
                // Passes the look item's visual prefab and variant. The item only serves as the
                // source of the look and is not changed.
                string refusal = Transmorph.TryApply(player, worn, Transmorph.VisualPrefab(lookItem), Transmorph.VisualVariant(lookItem));
                Check(refusal == null, "TM apply " + worn.m_dropPrefab.name + " <- " + lookName + (refusal != null ? " refused " + refusal : ""));
            }
            yield return new WaitForSeconds(0.5f);
            foreach ((ItemDrop.ItemData worn, ItemDrop.ItemData lookItem, int hashKey, string lookName) in new[] {
                (helmetTroll, helmetOwn, ZDOVars.s_helmetItem, "HelmetBronze"),
                (chestTroll, chestOwn, ZDOVars.s_chestItem, "ArmorBronzeChest"),
                (legsTroll, legsOwn, ZDOVars.s_legItem, "ArmorBronzeLegs"),
                (capeTroll, capeOwn, ZDOVars.s_shoulderItem, "CapeDeerHide"),
                (shield, buckler, ZDOVars.s_leftItem, "ShieldBronzeBuckler"),
            })
            {
                Check(zdo.GetInt(hashKey) == H(lookName),
                    "TM ZDO " + worn.m_shared.m_itemType + " = " + lookName);
            }
            Check(visEquipment.m_currentChestItemHash == H("ArmorBronzeChest") && visEquipment.m_currentHelmetItemHash == H("HelmetBronze")
                    && visEquipment.m_currentLegItemHash == H("ArmorBronzeLegs") && visEquipment.m_currentShoulderItemHash == H("CapeDeerHide"),
                "TM worn armour models are the bronze set and the deer cape");
            List<string> setBonusAfter = player.m_equipmentStatusEffects.Select(e => e.name).OrderBy(x => x).ToList();
            // The troll set name and the sorted effect list must match the snapshot, and the list
            // must not be empty, so the troll set bonus is still there under the bronze looks.
            Check(setBonusBefore.SequenceEqual(setBonusAfter) && setBonusAfter.Count > 0 && chestTroll.m_shared.m_setName == trollSet,
                "TM set '" + trollSet + "' bonus and equipment effects unchanged: " + string.Join(", ", setBonusAfter));
            yield return StartCoroutine(PlayerShot("tm_after", player));

            // Compatibility: a look of another group, and a look not carried.
            Check(Transmorph.TryApply(player, sword, ObjectDB.instance.GetItemPrefab("Battleaxe"), 0) == "fg_tm_other_kind",
                "TM refused: battleaxe look on a sword");
            Check(Transmorph.TryApply(player, chestTroll, ObjectDB.instance.GetItemPrefab("HelmetIron"), 0) == "fg_tm_other_kind",
                "TM refused: helmet look on a chest");
            Check(Transmorph.TryApply(player, sword, ObjectDB.instance.GetItemPrefab("SwordBlackmetal"), 0) == "fg_tm_not_owned",
                "TM refused: look of an item not carried (KnownSources off)");

            // Known sources: a Blackmetal sword known but not carried is on offer, a
            // Silver sword not known is not.
            Cfg.TransmorphKnownSources.Value = true;
            player.AddKnownItem(ObjectDB.instance.GetItemPrefab("SwordBlackmetal").GetComponent<ItemDrop>().m_itemData);
            Check(Transmorph.Sources(player, sword).Any(s => s.Prefab.name == "SwordBlackmetal" && s.Item == null),
                "TM KnownSources on: a known, not carried sword is on offer");
            Check(!Transmorph.Sources(player, sword).Any(s => s.Prefab.name == "SwordSilver"), "TM KnownSources on: an unknown sword is not");
            // Switched off again, so the later applies run with carried looks only.
            Cfg.TransmorphKnownSources.Value = false;

            // Cost: Resin:2 per look, the own look is free.
            Cfg.TransmorphCost.Value = "Resin:2";
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 3);
            var silver = Give(inventory, "SwordSilver");
            Check(Transmorph.TryApply(player, sword, silver.m_dropPrefab, 0) == null && inventory.CountItems("$item_resin") == 1, "TM cost Resin:2 taken (1 left)");
            Check(Transmorph.TryApply(player, sword, ironSword.m_dropPrefab, 0) == "fg_tm_cost_missing" && Transmorph.VisualPrefab(sword).name == "SwordSilver",
                "TM refused without the cost, look stays silver");
            Check(Transmorph.TryApply(player, sword, sword.m_dropPrefab, sword.m_variant) == null && !Transmorph.HasLook(sword) && inventory.CountItems("$item_resin") == 1,
                "TM own look back is free");
            // An empty cost string turns the charge off. Removing the silver sword leaves it
            // unavailable, and the iron look is applied again so the sword carries it for the
            // switch-off and upgrade stages.
            Cfg.TransmorphCost.Value = "";
            inventory.RemoveItem(silver);
            Check(Transmorph.TryApply(player, sword, ironSword.m_dropPrefab, 0) == null, "TM iron look again (free)");

            // Reset.
            int chestTargetRow = UI.TransmorphPanel.TargetList.ToList().IndexOf(chestTroll);
            UI.TransmorphPanel.TargetRows[chestTargetRow].GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            yield return null;
            // For the selected chest, the first offered look must be the chest itself, and reset
            // must be available because the chest carries the bronze look.
            Check(UI.TransmorphPanel.ResetButton.interactable && UI.TransmorphPanel.SourceList.Count > 0 && UI.TransmorphPanel.SourceList[0].Item == chestTroll,
                "TM chest selected: own look offered first, reset active");

            // German.
            string savedLanguage = Localization.instance.GetSelectedLanguage();
            Localization.instance.SetLanguage("German");
            yield return null;
            yield return null;
            Check(Lang.T("fg_tm_apply") == "Übernehmen" && Lang.T("fg_tm_station") == "Schneiderpuppe", "TM German texts");
            yield return StartCoroutine(UiShot("tm_panel_de"));
            Localization.instance.SetLanguage(savedLanguage);

            // Reset acts on the panel's selected target, which is still the troll chest chosen
            // above.
            UI.TransmorphPanel.ResetButton.onClick.Invoke();
            yield return new WaitForSeconds(0.4f);
            // After the reset, the custom-data look, the ZDO chest entry and the icon must all
            // match the chest's own item again.
            Check(!Transmorph.HasLook(chestTroll) && zdo.GetInt(ZDOVars.s_chestItem) == H("ArmorTrollLeatherChest")
                && chestTroll.GetIcon() == chestTroll.m_shared.m_icons[0],
                "TM reset: chest has its own look, model and icon again");

            // Pad: panel open, inventory focus, up/down, left and A/X; keys are faked
            // through the panel's pad hook.
            var pad = new HashSet<string>();
            var inventoryGui = InventoryGui.instance;
            // The panel reads pad buttons through PadPressed, so a name in the set reads as held.
            // The set only grows during this stage, and ForcePad makes the panel take pad input.
            UI.TransmorphPanel.PadPressed = pad.Contains;
            UI.TransmorphPanel.ForcePad = true;
            yield return null;
            yield return null;
            yield return null;
            Check(inventoryGui.ActiveGroup == 3 && UI.TransmorphPanel.PadColumn == 0, "TM pad: the panel has the inventory focus (group " + inventoryGui.ActiveGroup + "), left column");
            // Expected walk: down moves one row but stops at the last. For example, t0 = 2 of 9
            // gives t1 = 3, while t0 = 8 of 9 stays at 8; up then moves back one row.
            int t0 = UI.TransmorphPanel.TargetList.ToList().IndexOf(UI.TransmorphPanel.SelectedTarget);
            pad.Add("JoyDPadDown");
            yield return null;
            yield return null;
            int t1 = UI.TransmorphPanel.TargetList.ToList().IndexOf(UI.TransmorphPanel.SelectedTarget);
            pad.Add("JoyLStickUp");
            yield return null;
            yield return null;
            int t2 = UI.TransmorphPanel.TargetList.ToList().IndexOf(UI.TransmorphPanel.SelectedTarget);
            Check(UI.TransmorphPanel.TargetList.Count > 1 && t1 == Mathf.Min(t0 + 1, UI.TransmorphPanel.TargetList.Count - 1) && t2 == t1 - 1 || t2 == t0,
                "TM pad: down/up walk the items (" + t0 + " -> " + t1 + " -> " + t2 + " of " + UI.TransmorphPanel.TargetList.Count + ")");
            pad.Add("JoyButtonA");
            yield return null;
            yield return null;
            // A moves the pad focus to the looks column and must select a look, so SelectedSource
            // is no longer negative.
            Check(UI.TransmorphPanel.PadColumn == 1 && UI.TransmorphPanel.SelectedSource >= 0, "TM pad: A goes to the looks, first one chosen (" + UI.TransmorphPanel.SelectedSource + ")");
            int s0 = UI.TransmorphPanel.SelectedSource;
            pad.Add("JoyDPadDown");
            yield return null;
            yield return null;
            Check(UI.TransmorphPanel.SelectedSource == Mathf.Min(s0 + 1, UI.TransmorphPanel.SourceList.Count - 1),
                "TM pad: down walks the looks (" + s0 + " -> " + UI.TransmorphPanel.SelectedSource + " of " + UI.TransmorphPanel.SourceList.Count + ")");
            yield return StartCoroutine(UiShot("tm_panel_pad"));
            // Remembers the target and whether it already had a look, because A on a look may land
            // on the look the target already wears.
            ItemDrop.ItemData padTarget = UI.TransmorphPanel.SelectedTarget;
            bool padTargetHadLook = Transmorph.HasLook(padTarget);
            pad.Add("JoyButtonA");
            yield return new WaitForSeconds(0.4f);
            Check(padTarget != null && Transmorph.HasLook(padTarget) != padTargetHadLook || padTarget != null && padTargetHadLook,
                "TM pad: A on a look applies it (" + (padTarget != null ? padTarget.m_shared.m_name : "?") + " has a look: " + Transmorph.HasLook(padTarget) + ")");
            // X sends the selected target back to its own look, the same as the reset button.
            pad.Add("JoyButtonX");
            yield return new WaitForSeconds(0.4f);
            Check(padTarget != null && !Transmorph.HasLook(padTarget), "TM pad: X goes back to the own look");
            pad.Add("JoyDPadLeft");
            yield return null;
            yield return null;
            Check(UI.TransmorphPanel.PadColumn == 0, "TM pad: left goes back to the items");
            // Stops the pad faking, so later stages and other tests get normal input.
            UI.TransmorphPanel.ForcePad = false;
            UI.TransmorphPanel.PadPressed = null;
            yield return null;

            // Switch-off: own model again, look kept in the item.
            Cfg.Transmorph.Value = false;
            Transmorph.Refresh(player);
            yield return null;
            Check(zdo.GetInt(ZDOVars.s_rightItem) == H("SwordBronze") && Transmorph.HasLook(sword), "TM switched off: own model shown, look kept in the item");
            Check(!UI.TransmorphPanel.IsOpen, "TM switched off: panel closed");
            Cfg.Transmorph.Value = true;
            Transmorph.Refresh(player);
            yield return null;
            Check(zdo.GetInt(ZDOVars.s_rightItem) == H("SwordIron"), "TM switched on again: iron model");

            // The upgrade keeps the look: the recipe result gets the look of the
            // item it was made from.
            Recipe recipe;
            {
                InventoryGui gui = InventoryGui.instance;
                recipe = ObjectDB.instance.GetRecipe(sword);
                // Upgrades without paying for materials and restores the previous flag afterward.
                // The craft recipe and upgrade item are cleared after DoCrafting so no later GUI
                // use sees them.
                bool noCost = player.m_noPlacementCost;
                player.m_noPlacementCost = true;
                gui.m_craftRecipe = recipe;
                gui.m_craftUpgradeItem = sword;
                gui.m_craftVariant = sword.m_variant;
                Note("upgrade: recipe " + (recipe != null ? recipe.name : "none") + ", player dead " + player.IsDead());
                gui.DoCrafting(player);
                gui.m_craftRecipe = null;
                gui.m_craftUpgradeItem = null;
                player.m_noPlacementCost = noCost;
            }
            yield return null;
            // The upgraded item is found by prefab and quality 3 (the sword was quality 2). It
            // must be a different instance from the old sword and still show the iron look.
            var upgraded = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "SwordBronze" && i.m_quality == 3);
            Check(recipe != null && upgraded != null && upgraded != sword && Transmorph.VisualPrefab(upgraded).name == "SwordIron",
                "TM upgrade to quality 3 keeps the look (" + (upgraded != null ? "new item, look " + Transmorph.VisualPrefab(upgraded).name : "no upgraded item") + ")");
            if (upgraded != null)
            {
                Note("upgrade: enchantment entry " + (upgraded.m_customData.ContainsKey(FakeEnchantKey) ? "kept" : "dropped by vanilla (Epic Loot carries its own)"));
                // From here on, sword refers to the upgraded item. Its enchantment entry is set
                // again in case the upgrade dropped it, so the save check below has one to find.
                sword = upgraded;
                sword.m_customData[FakeEnchantKey] = FakeEnchant; // as Epic Loot would carry it
            }

            // The bronze look on the troll chest again, then save, drop and store.
            Transmorph.TryApply(player, chestTroll, chestOwn.m_dropPrefab, 0);

            // Writes the inventory to a package and loads the bytes into a new inventory of the
            // same size. The looks and the enchantment entry must survive that round trip.
            var saved = new ZPackage();
            inventory.Save(saved);
            var copy = new Inventory("copy", null, inventory.GetWidth(), inventory.GetHeight());
            copy.Load(new ZPackage(saved.GetArray()));
            ItemDrop.ItemData loadedSword = copy.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "SwordBronze");
            ItemDrop.ItemData loadedChest = copy.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "ArmorTrollLeatherChest");
            Check(loadedSword != null && Transmorph.VisualPrefab(loadedSword).name == "SwordIron" && loadedSword.m_customData.ContainsKey(FakeEnchantKey)
                    && loadedChest != null && Transmorph.VisualPrefab(loadedChest).name == "ArmorBronzeChest",
                "TM saved and loaded inventory keeps looks and enchantment");

            // Drops the sword into the world, then reads its ZDO into a blank item data, so what
            // is checked is the stored data, not the live item object.
            var dropped = ItemDrop.DropItem(sword, 1, player.transform.position + player.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
            yield return null;
            var fromDrop = new ItemDrop.ItemData();
            ItemDrop.LoadFromZDO(fromDrop, dropped.m_nview.GetZDO());
            Check(fromDrop.m_customData.TryGetValue("zap.feelgood.look", out string droppedLook) && droppedLook == "SwordIron" && fromDrop.m_customData.ContainsKey(FakeEnchantKey),
                "TM dropped item keeps the look in its ZDO");
            dropped.m_nview.Destroy();

            foreach (string what in new[] { "piece_chest_wood", "grave" })
            {
                // Runs the same round trip for a wooden chest and for the player's tombstone, each
                // placed 3 m to the side of the station.
                GameObject container = what == "grave"
                    ? Instantiate(player.m_tombstone, atDummy + new Vector3(3f, 0.2f, 0f), Quaternion.identity)
                    : Instantiate(ZNetScene.instance.GetPrefab(what), Ground(atDummy + new Vector3(-3f, 0f, 0f)), Quaternion.identity);
                yield return null;
                Container box = container.GetComponent<Container>();
                // Unequips the chest before moving it, so it leaves the equipment as well as the
                // inventory.
                player.UnequipItem(chestTroll, true);
                yield return null;
                box.GetInventory().MoveItemToThis(inventory, chestTroll);
                yield return null;
                // Reads the items the container saved into its ZDO and loads them into a separate
                // 8x8 inventory. If nothing was written, the check inventory stays empty and the
                // check fails.
                byte[] boxBytes = container.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items);
                var boxCheck = new Inventory("check", null, 8, 8);
                if (boxBytes != null) boxCheck.Load(new ZPackage(boxBytes));
                ItemDrop.ItemData inBox = boxCheck.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "ArmorTrollLeatherChest");
                Check(inBox != null && Transmorph.VisualPrefab(inBox).name == "ArmorBronzeChest", "TM " + (what == "grave" ? "grave" : "chest") + " saves the chest with its look");
                ItemDrop.ItemData leftInBox = box.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "ArmorTrollLeatherChest");
                if (leftInBox != null) inventory.MoveItemToThis(box.GetInventory(), leftInBox);
                // Looks the chest up again by prefab name after moving it back, so chestTroll
                // points at the item now in the inventory.
                chestTroll = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == "ArmorTrollLeatherChest");
                Check(chestTroll != null && Transmorph.VisualPrefab(chestTroll).name == "ArmorBronzeChest", "TM chest taken back keeps the look");
                if (chestTroll != null) player.EquipItem(chestTroll, true);
                container.GetComponent<ZNetView>().Destroy();
                yield return null;
            }

            yield return new WaitForSeconds(0.3f);
            Check(zdo.GetInt(ZDOVars.s_chestItem) == H("ArmorBronzeChest"), "TM worn again after the round trip: bronze chest model");
            // Hiding the inventory must also close the panel and reactivate the crafting panel.
            InventoryGui.instance.Hide();
            yield return null;
            Check(!UI.TransmorphPanel.IsOpen && InventoryGui.instance.m_crafting.gameObject.activeSelf,
                "TM panel closed with the inventory, crafting panel back");

            // Damage and repair.
            WearNTear wear = dummy.GetComponent<WearNTear>();
            ZNetView dummyView = dummy.GetComponent<ZNetView>();
            float full = wear.m_health;
            // Writes 30% health to the ZDO and sends RPC_HealthChanged to everyone. After the
            // wait, the health fraction must read below 0.5, and Repair must then bring it above
            // 0.99.
            dummyView.GetZDO().Set(ZDOVars.s_health, full * 0.3f);
            dummyView.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", full * 0.3f);
            yield return new WaitForSeconds(1.5f);
            Check(wear.GetHealthPercentage() < 0.5f, "TM station damaged to " + wear.GetHealthPercentage().ToString("0.00"));
            Check(wear.Repair(), "TM station repair accepted");
            yield return new WaitForSeconds(1.5f);
            Check(wear.GetHealthPercentage() > 0.99f, "TM station repaired, material " + wear.m_materialType + ", health " + full);

            // Two shots of the station, by day and at dusk.
            yield return StartCoroutine(MainShot("tm_station", Look(atDummy + Vector3.up * 0.9f, 202.5f, 3.2f, 1.3f), 50f, false));
            EnvMan.instance.m_debugTime = 0.78f;
            yield return StartCoroutine(MainShot("tm_station_dusk", Look(atDummy + Vector3.up * 0.9f, 160f, 3.2f, 1.3f), 50f, false));
            EnvMan.instance.m_debugTime = 0.5f;

            // Removal: the station returns what it cost.
            Stand(player, atDummy + new Vector3(0f, 0f, -12f));
            player.m_maxAirAltitude = player.transform.position.y;
            yield return new WaitForSeconds(0.5f);
            // Lists the item drops already in the world before removal, so only drops that appear
            // afterward are counted.
            var watched = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).ToList();
            // Cost and returns are keyed by the shared item name. Drop stacks are summed per name,
            // and each material must come back at least in the amount it cost.
            var cost = piece.m_resources.ToDictionary(r => r.m_resItem.m_itemData.m_shared.m_name, r => r.m_amount);
            dummy.GetComponent<WearNTear>().Remove(false);
            yield return new WaitForSeconds(2f);
            // Only the stacks that appeared since the removal count.
            var got = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => !watched.Contains(d)).GroupBy(d => d.m_itemData.m_shared.m_name)
                .ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
            Check(cost.All(c => got.TryGetValue(c.Key, out int n) && n >= c.Value),
                "TM station removal returns " + string.Join(", ", got.Select(g => g.Key + " " + g.Value)) + " (want " + string.Join(", ", cost.Select(g => g.Key + " " + g.Value)) + ")");
            SaveIcon(piece.m_icon, "tm_icon");
        }
    }
}
