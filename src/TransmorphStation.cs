/*
 * A usable mannequin piece. On start it sets its pose. It dresses itself with a default chest and
 * cape only when no network object exists, or when this client owns an object that has no chest
 * item recorded. Hovering shows a localized title with a use prompt or a disabled notice. When the
 * feature is on, using it as the local player opens the transmorph panel for this station.
 * PlayEffect spawns m_useEffects at the dummy's position and rotation.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace FeelGood
{
    /// <summary>
    /// Tailor's Dummy station. Using it opens the transmorph panel.
    /// The dummy itself is dressed once with a default chest and cape.
    /// </summary>
    public class TransmorphStation : MonoBehaviour, Hoverable, Interactable
    {
        public Animator m_poseAnimator;
        public int m_pose;      // maps to m_poseAnimator.Pose

        public const float UseRange = 4f;

        private static readonly string[] Dress = { "ArmorLeatherChest", "CapeLinen" };

        private void Start()
        {
            if (m_poseAnimator != null)
                m_poseAnimator.SetInteger("Pose", m_pose);

            // Dress the mannequin once.
            try
            {
                var vis = GetComponentInChildren<VisEquipment>(true);
                var view = GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Dressing is skipped when there is no VisEquipment. With a valid ZDO, it is also
                // skipped when another client owns the object or a chest hash is already stored,
                // so a networked dummy is dressed only once. With no valid view, it dresses
                // locally on every Start.
                if (vis == null || (zdo != null &&
                    (!view.IsOwner() || zdo.GetInt(ZDOVars.s_chestItem, 0) != 0)))
                    return;

                // Each item is looked up in ObjectDB first, so a missing prefab leaves its slot
                // empty instead of setting a hash that has no prefab.
                if (ObjectDB.instance?.GetItemPrefab(Dress[0]) != null)
                    vis.SetChestItem(Dress[0].GetStableHashCode());
                if (ObjectDB.instance?.GetItemPrefab(Dress[1]) != null)
                    vis.SetShoulderItem(Dress[1].GetStableHashCode(), 0, 1);
            }
            catch (Exception e) { FeelGoodPlugin.Log.LogWarning("Tailor's dummy: could not dress it: " + e.Message); }
        }

        public string GetHoverText()
        {
            string title = "$fg_tm_station";
            string action = Gameplay.Transmorph.Enabled
                ? "\n[<color=yellow><b>$KEY_Use</b></color>] $fg_tm_use"
                : "\n$fg_tm_off";
            return Localization.instance.Localize(title + action);
        }

        public string GetHoverName() { return Localization.instance.Localize("$fg_tm_station"); }
        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use key never opens the panel, so the panel is not reopened while the key
            // stays down.
            if (hold)
                return false;

            var player = user as Player;
            // Only the local player's own use counts; any other humanoid, or a non-player, gets
            // false.
            if (player == null || player != Player.m_localPlayer)
                return false;

            if (!Gameplay.Transmorph.Enabled)
            {
                player.Message(MessageHud.MessageType.Center, "$fg_tm_off");
                return false;
            }

            UI.TransmorphPanel.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        internal void PlayEffect()
        {
            m_useEffects?.Create(transform.position, transform.rotation);
        }

        public EffectList m_useEffects = new EffectList();
    }
}
