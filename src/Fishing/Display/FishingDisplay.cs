/*
 * Shows a fishing panel and a bite mark on the game HUD while the local player's own float is out,
 * and suppresses the game's plain distance messages. A Harmony postfix on Hud.Awake attaches the
 * component, and Awake publishes it as Instance. Every LateUpdate finds the player's float, reads
 * the hooked fish, stamina, line length and bite timing, asks FishingRules for advice, and writes
 * all of it into the widgets. Those widgets are built lazily by Build the first time they are
 * needed, because the HUD's font and root may not exist yet. OnBite is called from outside and
 * shares the same AudioSource.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FeelGood.Fishing.Display
{
    /// <summary>
    /// 釣りの見える化と音声化。決め打たず、ゲームの判定の結果を読む。
    /// </summary>
    internal sealed class FishingDisplay : MonoBehaviour
    {
        private const float Width = 430f;

        private static readonly Color PanelColor = new Color(0.070f, 0.055f, 0.040f, 0.74f);
        private static readonly Color Back = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color Orange = new Color(1.00f, 0.68f, 0.18f, 1f);
        private static readonly Color Good = new Color(0.55f, 0.86f, 0.34f, 1f);
        private static readonly Color Warn = new Color(0.95f, 0.40f, 0.22f, 1f);
        private static readonly Color Water = new Color(0.24f, 0.50f, 0.68f, 1f);
        private static readonly Color Breath = new Color(0.72f, 0.56f, 0.12f, 1f);
        private static readonly Color Fight = new Color(0.68f, 0.22f, 0.12f, 1f);
        private static readonly Color Soft = new Color(0.86f, 0.82f, 0.72f, 1f);

        public static FishingDisplay Instance { get; private set; }
        public bool Shown { get; private set; }
        public bool MarkShown { get; private set; }
        public Advice Current { get; private set; }
        public string AdviceText => _advice != null ? _advice.text : "";
        public string FishText => _fish != null && _fish.gameObject.activeSelf ? _fish.text : "";
        public string BaitText => _bait != null ? _bait.text : "";
        public string LineText => _line != null ? _line.Label.text : "";

        /// <summary>
        /// A flat progress bar: a dark Root, a Fill child stretched across it, and a centred Label
        /// on top.
        /// </summary>
        private sealed class Bar
        {
            public GameObject Root;
            public RectTransform Fill;
            public Image FillImage;
            public TMP_Text Label;

            /// <summary>
            /// Fill keeps zero offsets, so its right anchor alone sets the width. A share of 0.4
            /// gives anchorMax.x 0.4, covering the left 40% of Root. Clamp01 keeps overshoot or
            /// negative values inside the bar.
            /// </summary>
            public void Set(float share, Color c, string label)
            {
                Fill.anchorMax = new Vector2(Mathf.Clamp01(share), 1f);
                FillImage.color = c;
                Label.text = label;
            }
        }

        private GameObject _panel, _mark;
        private TMP_Text _advice, _fish, _bait, _markText;
        /// <summary>
        /// _third shows either the fish's remaining escape time or the line tension, depending on
        /// the frame. _window is the shrinking bite-timing bar under the mark.
        /// </summary>
        private Bar _line, _stamina, _third, _window;
        private AudioSource _audio;

        /// <summary>いま自分が持ち主である釣りの浮き。</summary>
        public static FishingFloat Mine()
        {
            Player me = Player.m_localPlayer;
            // The static instance list also holds floats owned by other players, so a non-empty
            // list does not mean one is ours.
            if (me == null || FishingFloat.m_allInstances.Count == 0) return null;
            // The match below needs both ZDO ownership and a rod-owner value equal to this
            // player's user id. The first float meeting both conditions wins.
            long id = me.GetZDOID().UserID;
            foreach (FishingFloat f in FishingFloat.m_allInstances)
                // 世界で対象にできるのは、自分が持ち主である釣りだけ。静的な一覧には他の持ち主のも入る。
                if (f != null && f.m_nview != null && f.m_nview.IsValid() && f.m_nview.IsOwner()
                    && f.m_nview.GetZDO().GetLong(ZDOVars.s_rodOwner, 0L) == id) return f;
            return null;
        }

        /// <summary>自分の釣りにアタリが来た時、設定に従って鐘を鳴らす。</summary>
        public static void OnBite(FishingFloat f)
        {
            // Bites on other players' floats are ignored, as are bites while the display is off or
            // before the HUD component exists.
            if (Instance == null || !FishingCfg.Display.Value || f != Mine()) return;
            // Build creates the AudioSource, so the chime cannot play before the panel has been
            // built once.
            if (Instance._panel == null) Instance.Build();
            if (FishingCfg.BiteSound.Value) BiteChime.Play(Instance._audio);
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void LateUpdate()
        {
            // LateUpdate reads the game state after the frame's regular updates have changed it.
            // With the display switched off, f is null and everything is hidden.
            FishingFloat f = FishingCfg.Display.Value ? Mine() : null;
            Player me = Player.m_localPlayer;
            if (f == null || me == null || me.IsDead()) { Show(false, false); return; }

            if (_panel == null) Build();
            // Build returns without a panel while the Hud or its hover text is missing, so the
            // frame is skipped and the next one tries again.
            if (_panel == null) return;

            Fish fish = f.GetCatch();
            FloatState st = FloatState.Of(f);
            float window = FishingComfort.Window;
            // Time since the float's recorded bite. It drives the open-window check, the mark's
            // pulse and the window bar.
            float waited = Time.time - st.BiteAt;
            bool bitten = fish == null && FishingRules.BiteOpen(waited, window);
            bool blocking = me.IsBlocking();
            // Stamina as a share of the maximum. For example, 45 of 100 gives 0.45. Max(1) keeps a
            // zero maximum from dividing by zero.
            float stamina = me.GetStamina() / Mathf.Max(1f, me.GetMaxStamina());
            // A positive m_escapeTime means the hooked fish is currently fighting to escape.
            bool fighting = fish != null && fish.m_escapeTime > 0f;

            Current = FishingRules.Advise(bitten, fish != null, fighting, stamina, blocking);

            // The block key's display name is put into the advice text, so the hint names the
            // player's actual binding.
            string button = Localization.instance.Localize("$KEY_Block");
            switch (Current)
            {
                case Advice.Bite: Say(Lang.T("fg_fish_bite", button), Orange); break;
                case Advice.Pull: Say(Lang.T(blocking ? "fg_fish_pulling" : "fg_fish_pull", button), Good); break;
                case Advice.LetGo: Say(Lang.T("fg_fish_letgo"), Warn); break;
                case Advice.Tired: Say(Lang.T("fg_fish_tired"), Warn); break;
                case Advice.Reel: Say(Lang.T("fg_fish_reel"), Soft); break;
                // Any other advice falls back to waiting or dry text, depending on whether the
                // float is in water.
                default: Say(Lang.T(f.IsInWater() ? "fg_fish_wait" : "fg_fish_dry"), Soft); break;
            }

            // Quality stays 1 when there is no fish, or when the fish has no ItemDrop.
            int quality = 1;
            if (fish != null && fish.GetComponent<ItemDrop>() is ItemDrop drop) quality = drop.m_itemData.m_quality;

            _fish.gameObject.SetActive(fish != null);
            float length = f.m_lineLength;
            if (fish != null)
            {
                _fish.text = Localization.instance.Localize(fish.m_name) + "  ·  " + Lang.T("fg_fish_size", quality);
                // The larger of the start length and the current length is passed as the first
                // value, so a line let out beyond its starting length never goes below the current
                // length.
                _line.Set(FishingRules.Progress(Mathf.Max(st.StartLength, length), length), Water,
                    Lang.T("fg_fish_distance", Mathf.CeilToInt(length)));
            }
            else
            {
                _line.Set(0f, Water, Lang.T("fg_fish_line", Mathf.CeilToInt(length)));
            }

            _stamina.Set(stamina, stamina < FishingRules.TiredShare ? Fight : Breath, Lang.T("fg_fish_stamina", Mathf.CeilToInt(me.GetStamina())));

            // 逃げている時は逃げる残り時間を、そうでなければ糸の張力を出す。
            float tension = Mathf.Clamp01((Vector3.Distance(RodTop(me), f.transform.position) - length) / Mathf.Max(0.1f, f.m_breakDistance));
            if (fighting)
            {
                // The longest escape time grows with quality. For example, an m_escapeMax of 5, a
                // quality of 2 and a per-level value of 1 give 7, so 3.5 seconds left fills half
                // the bar.
                float max = fish.m_escapeMax + quality * fish.m_escapeMaxPerLevel;
                _third.Root.SetActive(true);
                _third.Set(fish.m_escapeTime / Mathf.Max(0.1f, max), Fight, Lang.T("fg_fish_fights", fish.m_escapeTime.ToString("0.0")));
            }
            else if (tension > 0.1f)
            {
                _third.Root.SetActive(true);
                _third.Set(tension, Color.Lerp(Breath, Fight, tension), Lang.T("fg_fish_tension"));
            }
            else _third.Root.SetActive(false);

            _bait.text = BaitLine(me, f.GetBait()) + "    " + Lang.T("fg_fish_skill", Mathf.FloorToInt(me.GetSkillLevel(Skills.SkillType.Fishing)));

            if (bitten)               // マークはアタリの時だけ
            {
                // The mark's scale swings between 0.88 and 1.12. With the sine at 18 radians per
                // second, one pulse takes about 0.35 s.
                float pulse = 1f + 0.12f * Mathf.Sin(waited * 18f);
                _markText.transform.localScale = new Vector3(pulse, pulse, 1f);
                // The window bar shrinks from full to empty as waited approaches the window
                // length. For example, 1 s of a 2 s window leaves half.
                _window.Set(1f - waited / window, Orange, "");
            }
            Show(true, bitten);
        }

        private void Say(string text, Color c)
        {
            _advice.text = text;
            _advice.color = c;
        }

        private static Vector3 RodTop(Player p)
        {
            // The rod's "_RodTop" child is used when present. Otherwise the player's centre stands
            // in as the line's origin.
            Transform t = Utils.FindChild(p.transform, "_RodTop");
            return t != null ? t.position : p.GetCenterPoint();
        }

        private static string BaitLine(Player p, string prefab)
        {
            GameObject item = string.IsNullOrEmpty(prefab) ? null : ObjectDB.instance.GetItemPrefab(prefab);
            // An empty bait name, or one not found in ObjectDB, leaves the bait part of the line
            // blank. The skill part is still shown.
            if (item == null) return "";
            string name = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            return Lang.T("fg_fish_bait", Localization.instance.Localize(name), p.GetInventory().CountItems(name));
        }

        private void Show(bool panel, bool mark)
        {
            Shown = panel; MarkShown = mark;
            // SetActive is only called when the state actually changes, while the Shown and
            // MarkShown properties are updated every time.
            if (_panel != null && _panel.activeSelf != panel) _panel.SetActive(panel);
            if (_mark != null && _mark.activeSelf != mark) _mark.SetActive(mark);
        }

        // ------------------------------------------------------------ 画面

        private void Build()
        {
            Hud h = Hud.instance;
            // Without the HUD's hover-name text there is no font to copy, so nothing is built and
            // no fields are set.
            if (h == null || h.m_hoverName == null) return;
            TMP_Text textLike = h.m_hoverName;             // フォント見本
            Transform root = h.m_rootObject.transform;

            // The AudioSource is 2D (spatialBlend 0), so the chime plays at the same volume
            // wherever the camera is.
            _audio = gameObject.AddComponent<AudioSource>();
            _audio.playOnAwake = false;
            _audio.spatialBlend = 0f;

            // The panel is anchored to the bottom centre, 205 units up. With its pivot at the
            // bottom edge, the ContentSizeFitter makes it grow upward as rows are added.
            _panel = Box(root, "fg_fishing", new Vector2(0.5f, 0f), new Vector2(0f, 205f), new Vector2(Width, 150f), PanelColor);
            ((RectTransform)_panel.transform).pivot = new Vector2(0.5f, 0f);
            VerticalLayoutGroup layout = _panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(14, 14, 8, 10);
            layout.spacing = 4f;
            // Each row's LayoutElement sets its height. childForceExpandHeight is false so rows do
            // not stretch to fill spare space.
            layout.childControlHeight = true; layout.childControlWidth = true; layout.childForceExpandHeight = false;
            _panel.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            _advice = Text(_panel.transform, textLike, "advice", 21f, 28f);
            _fish = Text(_panel.transform, textLike, "fish", 17f, 22f);
            _fish.color = Color.white;
            _line = MakeBar(_panel.transform, textLike, "line", 20f);
            _stamina = MakeBar(_panel.transform, textLike, "stamina", 18f);
            _third = MakeBar(_panel.transform, textLike, "third", 18f);
            _bait = Text(_panel.transform, textLike, "bait", 14f, 19f);
            _bait.color = Soft;

            // アタリの印は画面の中央の少し上に出す。画面いっぱいにかぶせる部品は使わない。
            _mark = new GameObject("fg_bitemark", typeof(RectTransform));
            RectTransform markRt = (RectTransform)_mark.transform;
            markRt.SetParent(root, false);
            markRt.anchorMin = markRt.anchorMax = new Vector2(0.5f, 0.5f);
            markRt.anchoredPosition = new Vector2(0f, 120f); markRt.sizeDelta = new Vector2(160f, 100f);
            _markText = Text(markRt, textLike, "mark", 72f, 80f);
            _markText.text = "!";
            _markText.color = Orange;
            _markText.fontStyle = TMPro.FontStyles.Bold;
            RectTransform bang = (RectTransform)_markText.transform;
            // The "!" fills the top 80% of the mark box, leaving the bottom strip for the window
            // bar.
            bang.anchorMin = new Vector2(0f, 0.20f); bang.anchorMax = Vector2.one; bang.offsetMax = bang.offsetMin = Vector2.zero;
            _window = MakeBar(markRt, textLike, "window", 10f);
            RectTransform wrt = (RectTransform)_window.Root.transform;
            // The window bar is pinned to the mark's bottom edge, spans its full width and stays
            // 10 units tall.
            wrt.anchorMin = new Vector2(0f, 0f); wrt.anchorMax = new Vector2(1f, 0f); wrt.pivot = new Vector2(0.5f, 0f);
            wrt.anchoredPosition = Vector2.zero; wrt.sizeDelta = new Vector2(0f, 10f);

            // Both start hidden. From here on, Show alone decides their visibility.
            _panel.SetActive(false);
            _mark.SetActive(false);
        }

        private static GameObject Box(Transform parent, string name, Vector2 anchor, Vector2 at, Vector2 size, Color c)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor; rt.anchoredPosition = at; rt.sizeDelta = size;
            Image img = go.AddComponent<Image>();
            img.color = c;
            // Turning off raycast targets keeps the overlay from catching mouse clicks meant for
            // the game UI.
            img.raycastTarget = false;
            return go;
        }

        private static TMP_Text Text(Transform parent, TMP_Text like, string name, float size, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            // Font and material are copied from the HUD's hover text, so the new text matches the
            // game's look.
            t.font = like.font; t.fontSharedMaterial = like.fontSharedMaterial; t.fontSize = size;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            LayoutElement le = go.AddComponent<LayoutElement>();
            // The same value as preferred and minimum height pins the row height inside the
            // vertical layout.
            le.preferredHeight = height; le.minHeight = height;
            return t;
        }

        /// <summary>細めのバー。枠も目盛りも付けない。</summary>
        private static Bar MakeBar(Transform parent, TMP_Text like, string name, float height)
        {
            Bar b = new Bar();
            b.Root = Box(parent, name, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(402f, height), Back);
            LayoutElement le = b.Root.AddComponent<LayoutElement>();
            le.preferredHeight = height; le.minHeight = height;

            GameObject f = Box(b.Root.transform, "fill", Vector2.zero, Vector2.zero, Vector2.zero, Color.white);
            b.Fill = (RectTransform)f.transform;
            b.Fill.anchorMin = Vector2.zero; b.Fill.anchorMax = Vector2.one; b.Fill.offsetMin = b.Fill.offsetMax = Vector2.zero;
            b.FillImage = f.GetComponent<Image>();

            // The label font is 3 units smaller than the bar, capped at 14. A 20-unit bar gets 14,
            // and the 10-unit window bar gets 7.
            b.Label = Text(b.Root.transform, like, "label", Mathf.Min(14f, height - 3f), height);
            b.Label.color = Color.white;
            RectTransform lrt = (RectTransform)b.Label.transform;
            lrt.anchorMin = Vector2.zero; lrt.anchorMax = Vector2.one; lrt.offsetMin = lrt.offsetMax = Vector2.zero;
            return b;
        }

        /// <summary>Hud が作られる時に、この表示を付ける。</summary>
        [HarmonyPatch(typeof(Hud), "Awake")]
        private static class AddToHud
        {
            private static void Postfix(Hud __instance)
            {
                // Attaching to the Hud's own object ties the display's lifetime to it. When the
                // Hud is destroyed, OnDestroy clears Instance.
                if (__instance.m_rootObject != null) __instance.gameObject.AddComponent<FishingDisplay>();
            }
        }

        /// <summary>
        /// バニラの距離表示（「31m」）を切る。優先のメッセージは通す。
        /// 見える化をオフにすると戻す。
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), "Message")]
        private static class QuietDistance
        {
            private static bool Prefix(string msg, bool prioritized)
            {
                // Returning false skips the game's Message. Only non-priority messages that look
                // like distances are dropped, and only while the display is on and present.
                return prioritized || !FishingCfg.Display.Value || FishingDisplay.Instance == null || !IsDistance(msg);
            }

            private static bool IsDistance(string msg)
            {
                // A message counts as a distance when it starts with a digit and ends with 'm', as
                // in "31m".
                return msg != null && msg.Length > 1 && msg[msg.Length - 1] == 'm' && char.IsDigit(msg[0]);
            }
        }
    }
}
