/*
 * Gives each calm post a capsule collider on its child area object, sized to the post's effective
 * radius, plus an optional light on its glow child. The Regulator step and the light switch live
 * in the post's ZDO; Interact asks the ZDO owner by RPC to change them, and every client's Update
 * notices the new values and resizes the collider or toggles the light. Radius and light are
 * recomputed from config and ZDO on each read, so config changes also reach every loaded post. A
 * static list tracks the posts that have a collider so ApplyAll can refresh them.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace FeelGood
{
    /// <summary>Keeps monster spawns away within the post's radius. The Regulator step and the light are kept in
    /// the post's ZDO, so every player sees the same values.</summary>
    public class CalmPost : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Child object names Awake looks up; without the area child the post has no collider and
        /// never joins All.
        /// </summary>
        public const string AreaName = "FG_Area";
        public const string GlowName = "FG_Glow";
        public const float AreaHeight = 200f;
        /// <summary>Synced balance: an index into <see cref="CalmTiers.Stages"/>.</summary>
        public const string KeyStage = "fg_stage";
        /// <summary>Synced light switch of the post.</summary>
        public const string KeyLight = "fg_light";

        /// <summary>The post's form: post, obelisk or warden chest.</summary>
        public int Form;

        /// <summary>Which tier the post belongs to.</summary>
        public int Tier = 1;

        private CapsuleCollider _col;
        private Light _light;
        private ZNetView _nview;
        private Piece _piece;
        /// <summary>
        /// -1 can never equal an applied value, since radii are at least 2 and the light flag is 0
        /// or 1.
        /// </summary>
        private float _appliedRadius = -1f;
        private int _appliedLight = -1;

        /// <summary>
        /// The $KEY_ tokens are resolved by Localization.Localize in GetHoverText, along with the
        /// colour markup.
        /// </summary>
        private const string Use = "[<color=yellow><b>$KEY_Use</b></color>]";
        private const string AltUse = "[<color=yellow><b>$KEY_AltPlace</b></color> + <color=yellow><b>$KEY_Use</b></color>]";

        /// <summary>Every live calm post, maintained in Awake and OnDestroy.</summary>
        public static readonly List<CalmPost> All = new List<CalmPost>();

        /// <summary>The tier's own radius before the Regulator steps: the config entry, so it follows every change and sync.</summary>
        public float TierRadius { get { return Cfg.TotemRadius[Mathf.Clamp(Tier, 0, CalmTiers.Count - 1)].Value; } }

        /// <summary>The synced balance step; 0 when the Regulator is switched off.</summary>
        public int Stage
        {
            // While the Regulator is off this reads 0 but leaves the stored step untouched, so
            // switching it on again restores the old step.
            get { return _nview != null && _nview.IsValid() && Cfg.PostRegulator.Value ? CalmTiers.ClampStage(_nview.GetZDO().GetInt(KeyStage, 0)) : 0; }
        }

        public bool LightOn
        {
            // Needs a valid view, the Light setting on and the synced flag set; a new post starts
            // dark.
            get { return _nview != null && _nview.IsValid() && Cfg.PostLight.Value && _nview.GetZDO().GetBool(KeyLight, false); }
        }

        /// <summary>Radius currently in effect: the tier's own radius scaled by the balance step, or the full
        /// radius when the Regulator is switched off.</summary>
        public float Radius { get { return CalmTiers.Effective(TierRadius, Stage); } }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            Transform area = transform.Find(AreaName);
            _col = area != null ? area.GetComponent<CapsuleCollider>() : null;
            Transform glow = transform.Find(GlowName);
            _light = glow != null ? glow.GetComponent<Light>() : null;
            if (_nview != null && _nview.IsValid())
            {
                // RPCs are registered only on a valid view, matching the IsValid checks before
                // each InvokeRPC in Interact.
                _nview.Register<int>("FG_Stage", RPC_Stage);
                _nview.Register<bool>("FG_Light", RPC_Light);
            }
            if (_col == null) { return; }
            // the area's local scale undoes the post's own scale, so the collider's radius stays in world metres
            float host = Mathf.Max(0.0001f, transform.lossyScale.x);
            area.localScale = Vector3.one / host;
            ApplyRadius();
            ApplyLight();
            All.Add(this);
        }

        private void OnDestroy() { All.Remove(this); }

        /// <summary>
        /// Polls every frame because a ZDO change from another client arrives without any callback
        /// here.
        /// </summary>
        private void Update()
        {
            // a synced change or a config change is picked up as soon as the effective values differ from those applied
            if (_appliedRadius != Radius || _appliedLight != (LightOn ? 1 : 0)) { ApplyRadius(); ApplyLight(); }
        }

        public void ApplyRadius()
        {
            _appliedRadius = Radius;
            if (_col != null) { _col.radius = _appliedRadius; }
        }

        public void ApplyLight()
        {
            _appliedLight = LightOn ? 1 : 0;
            if (_light != null) { _light.enabled = LightOn; }
        }

        /// <summary>After Cfg.TotemRadius changed: every loaded post.</summary>
        public static void ApplyAll()
        {
            // Iterates over a copy, and the null check skips posts Unity has already destroyed.
            foreach (CalmPost post in All.ToArray()) { if (post != null) { post.ApplyRadius(); post.ApplyLight(); } }
        }

        /// <summary>
        /// Only the ZDO owner writes, and the stage is clamped first, so a bad value cannot be
        /// stored.
        /// </summary>
        private void RPC_Stage(long sender, int stage)
        { if (_nview.IsValid() && _nview.IsOwner()) { _nview.GetZDO().Set(KeyStage, CalmTiers.ClampStage(stage)); } }

        private void RPC_Light(long sender, bool on)
        { if (_nview.IsValid() && _nview.IsOwner()) { _nview.GetZDO().Set(KeyLight, on); } }

        public float GetHoverOffset() { return 0f; }

        public string GetHoverName()
        { return _piece != null ? Localization.instance.Localize(_piece.m_name) : name; }

        public string GetHoverText()
        {
            string t = GetHoverName() + "\n" + Lang.T("fg_post_area", Fmt(Radius));
            if (Cfg.PostRegulator.Value)
            {
                // Shows the current radius and percent, then the percent the next press would set.
                t += "\n" + Localization.instance.Localize(Use) + " " + Lang.T("fg_post_radius", Fmt(Radius), CalmTiers.Percent(Stage), CalmTiers.Percent(CalmTiers.NextStage(Stage)));
            }
            if (Cfg.PostLight.Value)
            {
                t += "\n" + Localization.instance.Localize(AltUse) + " " + Lang.T(LightOn ? "fg_post_light_off" : "fg_post_light_on");
            }
            return t;
        }

        private static string Fmt(float metres)
        { return metres.ToString("0.#", CultureInfo.InvariantCulture); }

        /// <summary>Use (E) steps the balance, AltPlace + Use (Shift + E) switches the light. Only whoever may build
        /// there can do either.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are ignored, so one press makes one step.
            if (hold || _nview == null || !_nview.IsValid()) { return false; }
            if ((alt && !Cfg.PostLight.Value) || (!alt && !Cfg.PostRegulator.Value)) { return false; }
            // Without build access nothing changes, yet true is returned, so the press still
            // counts as handled.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true)) { return true; }
            // Sends the inverse of the current synced state; the owner stores it and every
            // client's Update follows.
            if (alt) { _nview.InvokeRPC("FG_Light", !LightOn); }
            else
            {
                // The message uses this next step's radius rather than Radius, which changes only
                // once the owner has written the new step.
                int next = CalmTiers.NextStage(Stage);
                _nview.InvokeRPC("FG_Stage", next);
                (user as Player)?.Message(MessageHud.MessageType.TopLeft, Lang.T("fg_post_radius_set", Fmt(CalmTiers.Effective(TierRadius, next)), CalmTiers.Percent(next)));
            }
            return true;
        }

        /// <summary>
        /// Items cannot be used on a post.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
