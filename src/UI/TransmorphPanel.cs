/*
 * Replaces the crafting panel of the inventory screen with a two-column transmog panel while a
 * station is in use, and keeps it in step with the player's inventory. Open builds the UI once
 * under the inventory screen, hides the crafting panel and forces a first Refresh. After that, the
 * Update postfix calls Tick every frame. Tick closes the panel when the player leaves or the
 * screen hides, re-runs Refresh and then UpdatePad, and rebuilds the row lists only when the
 * inventory signature changes. Clicks and pad input go through SelectTarget, SelectSource,
 * PressApply and PressReset, which all share the static selection fields.
 */
using System.Collections.Generic;
using FeelGood.Gameplay;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FeelGood.UI;

// Transmogrification station UI
//   Left list: armour/weapons the player owns. Right list: the looks that can be copied onto the
//     selected item. Below: before/after, cost, Apply / Reset.
internal static class TransmorphPanel
{
    /// <summary>
    /// Layout constants in panel units; ListTop and ListHeight place both lists, and the details
    /// block below them is positioned from their sum.
    /// </summary>
    private const float Margin = 20f;
    private const float ListTop = 78f;
    private const float ListHeight = 286f;
    private const float IconSize = 64f;
    /// <summary>
    /// Highlight colour for the title, the arrow and the active column head; the inactive head uses
    /// a dimmer fixed colour in UpdatePad.
    /// </summary>
    private static readonly Color Orange = new(1f, 0.631f, 0.235f, 1f);
    /// <summary>
    /// Filled by each Build with up to four copied requirement slots; UpdateDetails shows as many
    /// as the current cost has entries and hides the rest.
    /// </summary>
    private static readonly List<GameObject> _costSlots = [];

    private static TransmorphStation _station;
    private static bool _open;
    private static RectTransform _root;
    private static ScrollRect _targetList;
    private static ScrollRect _sourceList;
    private static TMP_Text _title;
    private static TMP_Text _targetHead;
    private static TMP_Text _sourceHead;
    private static TMP_Text _emptyTargets;
    private static TMP_Text _emptySources;
    private static Image _iconBefore;
    private static Image _iconAfter;
    private static TMP_Text _nameBefore;
    private static TMP_Text _nameAfter;
    private static TMP_Text _arrow;
    private static TMP_Text _kind;
    private static TMP_Text _note;
    private static TMP_Text _free;
    private static Button _apply;
    private static Button _reset;
    private static TMP_Text _applyText;
    private static TMP_Text _resetText;
    /// <summary>
    /// Replaced, not mutated, on each rebuild; _target must be an element of it or null after
    /// Refresh.
    /// </summary>
    private static List<ItemDrop.ItemData> _targets = [];
    private static List<Transmorph.Source> _sources = [];
    private static ItemDrop.ItemData _target;   // item being dressed
    /// <summary>
    /// -1 means no look chosen; it indexes _sources, so any rebuild of _sources must re-check its
    /// range.
    /// </summary>
    private static int _source = -1;            // index into _sources
    /// <summary>
    /// Last inventory hash from Signature; 0 is only a reset value, and a forced Refresh overwrites
    /// it anyway.
    /// </summary>
    private static int _signature;
    private static readonly List<GameObject> _targetRows = [];
    private static readonly List<GameObject> _sourceRows = [];

    // Gamepad state: active column and whether pad mode was already set up.
    private static int _padColumn;
    /// <summary>
    /// False until pad mode is first seen, so the group switch in UpdatePad runs once per entry
    /// into pad mode.
    /// </summary>
    private static bool _padWas;
    /// <summary>Test hook: when set, replaces ZInput button polling.</summary>
    internal static System.Func<string, bool> PadPressed;

    /// <summary>
    /// A set test hook fully replaces ZInput, including for buttons it answers false for.
    /// </summary>
    private static bool Pressed(string button) => PadPressed?.Invoke(button) ?? ZInput.GetButtonDown(button);

    /// <summary>Pad state: ForcePad forces pad mode, PadColumn = 0 left / 1 right.</summary>
    internal static bool ForcePad;
    /// <summary>
    /// Pad mode needs an active gamepad and no active mouse, unless ForcePad is set.
    /// </summary>
    internal static bool PadOn => ForcePad || (ZInput.IsGamepadActive() && !ZInput.IsMouseActive());
    internal static int PadColumn => _padColumn;
    internal static int SelectedSource => _source;

    internal static bool IsOpen => _open;
    internal static TransmorphStation Station => _station;
    internal static IReadOnlyList<ItemDrop.ItemData> TargetList => _targets;
    internal static IReadOnlyList<Transmorph.Source> SourceList => _sources;
    internal static ItemDrop.ItemData SelectedTarget => _target;
    internal static Button ApplyButton => _apply;
    internal static Button ResetButton => _reset;
    internal static IReadOnlyList<GameObject> TargetRows => _targetRows;
    internal static IReadOnlyList<GameObject> SourceRows => _sourceRows;

    /// <summary>Opened by the station interaction.</summary>
    public static void Open(TransmorphStation station)
    {
        // Nothing happens without both the inventory screen and a station, so the panel never
        // opens half set up.
        var gui = InventoryGui.instance;
        if (gui == null || station == null) return;
        _station = station;
        _open = true;
        _target = null;
        _source = -1;
        // Zeroed so the next Refresh also sees a change, on top of the force flag used by Show.
        _signature = 0;
        // Shown with a null container, which ShowPatch ignores, so opening the inventory does not
        // immediately close this panel.
        gui.Show(null);
        // The UI is built on first open only and then reused; Build copies the crafting panel's
        // geometry, so the inventory screen must already exist.
        if (_root == null) Build(gui);
        Show(gui);
        _padColumn = 0;
        _padWas = false;
        station.PlayEffect();
    }

    /// <summary>
    /// Idempotent: a second call returns early, which matters because Tick calls Close after
    /// gui.Hide has already closed the panel through HidePatch.
    /// </summary>
    public static void Close()
    {
        if (!_open) return;
        _open = false;
        _station = null;
        _target = null;
        if (_root != null) _root.gameObject.SetActive(false);
        var gui = InventoryGui.instance;
        // Gives the crafting panel back, since Show and Tick keep it hidden while the panel is
        // open.
        if (gui != null && gui.m_crafting != null) gui.m_crafting.gameObject.SetActive(true);
    }

    private static void Show(InventoryGui gui)
    {
        // Hides the crafting panel first so both panels never show at once, then forces a full
        // rebuild of the lists.
        gui.m_crafting.gameObject.SetActive(false);
        _root.gameObject.SetActive(true);
        Refresh(force: true);
    }

    /// <summary>
    /// Runs after every inventory Update; it does nothing while closed.
    /// </summary>
    private static void Tick(InventoryGui gui)
    {
        if (!_open) return;
        var player = Player.m_localPlayer;
        // The screen's animator flag tells whether the inventory is still shown, for instance
        // after the player closed it.
        bool shown = gui.m_animator.GetBool("visible");
        // The panel stays open only while transmog is enabled and the local player is within 5
        // units of the station.
        bool safe = player != null && _station != null && Transmorph.Enabled
                    && Vector3.Distance(player.transform.position, _station.transform.position) <= 5f;

        if (!shown || !safe)
        {
            // Hides the inventory only if it is still shown; a closed screen just needs the panel
            // closed.
            if (shown) gui.Hide();
            Close();
            return;
        }

        // Re-hides the crafting panel and re-shows the root each frame, so anything that toggles
        // them puts this panel back on top.
        if (gui.m_crafting.gameObject.activeSelf) gui.m_crafting.gameObject.SetActive(false);
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

        // Refresh runs before UpdatePad so the pad hint written there overrides the note text that
        // UpdateDetails resets every frame.
        Refresh(force: false);
        UpdatePad(gui);
    }

    /// <summary>Gamepad: LStick/D-pad up/down pick the row of the active list, right/A -> right list,
    /// left -> left list, A in the right list -> Apply, X -> Reset.</summary>
    private static void UpdatePad(InventoryGui gui)
    {
        // Leaving pad mode clears the flag, so returning to the pad runs the setup again.
        if (!PadOn) { _padWas = false; return; }
        if (!_padWas)
        {
            _padWas = true;
            // Switches the inventory to group 3 once on entering pad mode; the check below then
            // only lets the panel react while that group is active.
            gui.SetActiveGroup(3, false);
        }
        // While another vanilla group owns selection the panel stays out of the way.
        if (gui.ActiveGroup != 3) return;

        // Never let one of our rows stay selected in the event system.
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
            && (_targetRows.Contains(EventSystem.current.currentSelectedGameObject) || _sourceRows.Contains(EventSystem.current.currentSelectedGameObject)))
            EventSystem.current.SetSelectedGameObject(null);

        // Stick and D-pad are read as button-down events, so holding a direction moves one row per
        // press, not per frame.
        bool down = Pressed("JoyLStickDown") || Pressed("JoyDPadDown");
        bool up = Pressed("JoyLStickUp") || Pressed("JoyDPadUp");
        bool right = Pressed("JoyLStickRight") || Pressed("JoyDPadRight");
        bool left = Pressed("JoyLStickLeft") || Pressed("JoyDPadLeft");
        bool select = Pressed("JoyButtonA");
        bool reset = Pressed("JoyButtonX");

        // Down gives +1, up gives -1, both at once cancel to 0.
        int step = (down ? 1 : 0) - (up ? 1 : 0);
        if (step != 0)
        {
            if (_padColumn == 0 && _targets.Count > 0)
            {
                // IndexOf gives -1 with no target, so down picks row 0 (-1+1) and up clamps -2 to
                // row 0; at the list ends the index clamps and stays put.
                int i = Mathf.Clamp(_targets.IndexOf(_target) + step, 0, _targets.Count - 1);
                SelectTarget(_targets[i]);
                Reveal(_targetList, i, _targets.Count);
            }
            else if (_padColumn == 1 && _sources.Count > 0)
            {
                // With no look chosen, down starts at the first row and up at the last; for
                // example, with 5 sources up picks index 4.
                int i = Mathf.Clamp(_source < 0 ? (step > 0 ? 0 : _sources.Count - 1) : _source + step, 0, _sources.Count - 1);
                SelectSource(i);
                Reveal(_sourceList, i, _sources.Count);
            }
        }
        // Right, or A in the left column, moves to the looks column only if it has rows, and
        // selects its first row when none is chosen.
        if ((right || (select && _padColumn == 0)) && _sources.Count > 0)
        {
            _padColumn = 1;
            if (_source < 0) SelectSource(0);
            Reveal(_sourceList, _source, _sources.Count);
        }
        else if (left) _padColumn = 0;
        else if (select && _padColumn == 1 && _apply != null && _apply.interactable) PressApply();
        // X resets in either column and is checked separately, so it can fire in the same frame as
        // a move.
        if (reset) PressReset();

        _targetHead.color = _padColumn == 0 ? Orange : new Color(0.65f, 0.55f, 0.45f, 1f);
        _sourceHead.color = _padColumn == 1 ? Orange : new Color(0.65f, 0.55f, 0.45f, 1f);
        // Replaces the note that UpdateDetails wrote earlier in this tick, so pad players see the
        // control hint instead.
        _note.text = Lang.T("fg_tm_pad");
    }

    /// <summary>Scrolls a list so the given row is visible; does nothing when all rows fit.</summary>
    private static void Reveal(ScrollRect list, int index, int count)
    {
        // A negative index means nothing is selected, so there is nothing to scroll to.
        if (list == null || index < 0) return;
        float space = InventoryGui.instance.m_recipeListSpace;
        // Rows are laid out m_recipeListSpace apart (see Row), so content height is count times
        // that space, matching RebuildTargets and RebuildSources.
        float height = (list.viewport != null ? list.viewport : (RectTransform)list.transform).rect.height;
        float contentH = count * space;
        if (contentH <= height + 0.5f) return;                         // everything visible: leave the user's scroll alone

        // Converts the normalized position (1 = top) into the pixel offset of the view top.
        // Example: 12 rows of 32 give 384, a 282 high viewport leaves 102 to scroll, and at
        // position 1 the top is 0.
        float top = (1f - list.verticalNormalizedPosition) * (contentH - height);
        float rowTop = index * space, rowBottom = rowTop + space;
        // Moves the view only as far as needed. In the example, row 9 spans 288 to 320, which is
        // past 0+282, so the top becomes 38 and the position becomes 1-38/102, about 0.63.
        if (rowTop < top) top = rowTop;
        else if (rowBottom > top + height) top = rowBottom - height;
        list.verticalNormalizedPosition = 1f - Mathf.Clamp01(top / (contentH - height));
    }

    /// <summary>Hash of the language and the inventory state; a change rebuilds both lists.</summary>
    private static int Signature(Player p)
    {
        // Starts from the selected language so a language switch rebuilds the localized row names.
        int h = 17 + (Localization.instance != null ? Localization.instance.GetSelectedLanguage().GetHashCode() : 0);
        foreach (var item in p.GetInventory().GetAllItems())
        {
            // Uses reference identity, so swapping an item for an equal-looking copy still counts
            // as a change; the int arithmetic wraps on overflow, which only scrambles the hash.
            h = h * 31 + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item);
            h = h * 31 + (item.m_equipped ? 1 : 0);
            h = h * 31 + item.m_quality;
            // Stored look and variant entries are folded in, so applying or resetting a look
            // changes the signature even when nothing else does.
            if (item.m_customData.TryGetValue(Transmorph.KeyLook, out var look)) h = h * 31 + look.GetHashCode();
            if (item.m_customData.TryGetValue(Transmorph.KeyVariant, out var variant)) h = h * 31 + variant.GetHashCode();
        }
        return h;
    }

    private static void Refresh(bool force)
    {
        var player = Player.m_localPlayer;
        if (player == null || _root == null) return;

        int sig = Signature(player);
        // A rebuild destroys and recreates every row, so it runs only when forced or when the
        // inventory hash differs.
        if (force || sig != _signature)
        {
            _signature = sig;
            _targets = Transmorph.Targets(player);
            // Keeps the selected item if it is still a valid target, otherwise falls back to the
            // first target, or null when the list is empty.
            if (_target != null && !_targets.Contains(_target)) _target = null;
            if (_target == null && _targets.Count > 0) _target = _targets[0];
            RebuildTargets();
            RebuildSources();
        }
        // Details run every frame, even without a rebuild, so cost affordability and button states
        // follow the player's current materials.
        UpdateDetails(player);
    }

    internal static void SelectTarget(ItemDrop.ItemData item)
    {
        // Re-clicking the current item is a no-op, so the chosen look survives it.
        if (item == _target) return;
        _target = item;
        // Looks depend on the item, so the old index is dropped and both lists are rebuilt: the
        // targets for the selection marker, the sources for the new item.
        _source = -1;
        RebuildTargets();
        RebuildSources();
    }

    internal static void SelectSource(int index)
    {
        // Out-of-range indexes, including negative ones, clear the selection. Only the markers are
        // updated, because the rows themselves stay valid.
        _source = index >= 0 && index < _sources.Count ? index : -1;
        for (int i = 0; i < _sourceRows.Count; i++) Selected(_sourceRows[i], i == _source);
    }

    internal static void PressApply()
    {
        var player = Player.m_localPlayer;
        // Needs a target and an in-range look; otherwise the click is silently ignored.
        if (player == null || _target == null || _source < 0 || _source >= _sources.Count) return;
        var s = _sources[_source];
        string dressed = Localization.instance.Localize(_target.m_shared.m_name);
        // TryApply returns a message key on failure, shown centered, and the selection is kept so
        // the player can retry.
        string err = Transmorph.TryApply(player, _target, s.Prefab, s.Variant);
        if (err != null)
        {
            player.Message(MessageHud.MessageType.Center, Lang.T(err));
            return;
        }
        // Choosing the item's own prefab and variant (the first row added in RebuildSources)
        // counts as a reset, so the reset message is shown instead.
        bool reset = s.Prefab == _target.m_dropPrefab && s.Variant == _target.m_variant;
        player.Message(MessageHud.MessageType.Center,
            reset ? Lang.T("fg_tm_reset_done", dressed) : Lang.T("fg_tm_done", dressed, Transmorph.LookName(s.Prefab)));
        _station?.PlayEffect();
        // Clearing the look and forcing a refresh rebuilds the rows with the new look state; the
        // same item stays selected if it is still a target.
        _source = -1;   // _target stays selected
        Refresh(force: true);
    }

    internal static void PressReset()
    {
        var player = Player.m_localPlayer;
        // Only dressed items can be reset, matching the Reset button's interactable rule in
        // UpdateDetails.
        if (player == null || _target == null || !Transmorph.HasLook(_target)) return;
        // Reset applies the item's own prefab/variant.
        string err = Transmorph.TryApply(player, _target, _target.m_dropPrefab, _target.m_variant);
        if (err != null)
        {
            player.Message(MessageHud.MessageType.Center, Lang.T(err));
            return;
        }
        player.Message(MessageHud.MessageType.Center, Lang.T("fg_tm_reset_done", Localization.instance.Localize(_target.m_shared.m_name)));
        _station?.PlayEffect();
        _source = -1;
        Refresh(force: true);
    }

    private static void RebuildTargets()
    {
        var gui = InventoryGui.instance;
        // Old rows are destroyed and the list emptied before new rows are added, so row index i
        // always matches _targets[i].
        Clear(_targetRows);
        var content = _targetList.content;
        for (int i = 0; i < _targets.Count; i++)
        {
            var item = _targets[i];
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Equipped items get a tinted name through rich text, which Row enables on the label.
            if (item.m_equipped) name = "<color=#9fc3ff>" + name + "</color>";
            var row = Row(gui, content, i, item.GetIcon(), name, item);
            // A per-iteration copy, so each row's click selects its own item.
            var captured = item;
            row.GetComponent<Button>().onClick.AddListener(() => SelectTarget(captured));
            Selected(row, item == _target);
            _targetRows.Add(row);
        }
        // Content height must match the row spacing used by Row and Reveal, or the scroll range
        // and Reveal math disagree.
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _targets.Count * gui.m_recipeListSpace);
        _emptyTargets.gameObject.SetActive(_targets.Count == 0);
    }

    private static void RebuildSources()
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        Clear(_sourceRows);
        // With no target or no player the list is empty; the rows from Transmorph.Sources are used
        // as given.
        _sources = _target != null && player != null ? Transmorph.Sources(player, _target) : [];
        // The item's own look first, so a reset reads as one of the rows.
        if (_target != null && Transmorph.HasLook(_target))
            _sources.Insert(0, new Transmorph.Source
            {
                Prefab = _target.m_dropPrefab, Variant = _target.m_variant, Item = _target,
            });
        // A stale index past the new end is cleared; an index still in range is kept as is.
        if (_source >= _sources.Count) _source = -1;

        var content = _sourceList.content;
        for (int i = 0; i < _sources.Count; i++)
        {
            var s = _sources[i];
            string name = Transmorph.LookName(s.Prefab);
            // Prefabs with several variants: the row says which one it picks.
            var lookDrop = s.Prefab.GetComponent<ItemDrop>();
            if (lookDrop != null && lookDrop.m_itemData.m_shared.m_icons != null
                && lookDrop.m_itemData.m_shared.m_icons.Length > 1) name += " (" + (s.Variant + 1) + ")";
            // The item's own look is labelled with the original-look text; rows with no backing
            // item are greyed.
            if (s.Item == _target) name = Lang.T("fg_tm_original", name);
            else if (s.Item == null) name = "<color=#c8c8c8>" + name + "</color>";
            // Source rows pass a null item, so Row hides their durability bar and quality number.
            var row = Row(gui, content, i, Transmorph.LookIcon(s.Prefab, s.Variant), name, null);
            // Copies the loop index so each click listener selects its own row.
            int index = i;
            row.GetComponent<Button>().onClick.AddListener(() => SelectSource(index));
            Selected(row, i == _source);
            _sourceRows.Add(row);
        }
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _sources.Count * gui.m_recipeListSpace);
        // The empty hint shows only when an item is selected; its text depends on whether only
        // known looks are offered.
        _emptySources.gameObject.SetActive(_target != null && _sources.Count == 0);
        _emptySources.text = Lang.T(Cfg.TransmorphKnownSources.Value ? "fg_tm_none_known" : "fg_tm_none_sources");
    }

    // Row built from the vanilla recipe element prefab (icon, name, Durability, QualityLevel).
    private static GameObject Row(InventoryGui gui, RectTransform content, int index, Sprite icon, string name, ItemDrop.ItemData item)
    {
        // Rows copy the vanilla recipe element so they keep its frame, selection marker and child
        // names used below.
        var row = Object.Instantiate(gui.m_recipeElementPrefab, content);
        row.SetActive(true);
        var rt = (RectTransform)row.transform;
        // Falls back to the list spacing when the prefab has no laid-out height yet.
        float height = rt.rect.height > 1f ? rt.rect.height : gui.m_recipeListSpace;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.sizeDelta = new Vector2(0f, height);
        // Stacked top-down at fixed spacing; for example, index 3 with spacing 32 sits at y -96.
        rt.anchoredPosition = new Vector2(0f, -index * gui.m_recipeListSpace);

        var iconImage = row.transform.Find("icon")?.GetComponent<Image>();
        if (iconImage != null) { iconImage.sprite = icon; iconImage.color = Color.white; }
        var label = row.transform.Find("name")?.GetComponent<TMP_Text>();
        if (label != null)
        {
            label.text = name;
            label.color = Color.white;
            label.richText = true;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }
        // Damaged items show their durability bar like vanilla rows.
        var bar = row.transform.Find("Durability")?.GetComponent<GuiBar>();
        if (bar != null)
        {
            // The bar shows only for items that use durability and are below maximum.
            bool hurt = item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
            bar.gameObject.SetActive(hurt);
            if (hurt) bar.SetValue(item.GetDurabilityPercentage());
        }
        var quality = row.transform.Find("QualityLevel")?.GetComponent<TMP_Text>();
        if (quality != null)
        {
            // Quality is shown for item rows only.
            quality.gameObject.SetActive(item != null);
            if (item != null) quality.text = item.m_quality.ToString();
        }
        return row;
    }

    private static void Selected(GameObject row, bool on)
    {
        // Toggles the prefab's "selected" child; rows without one are left as they are.
        var marker = row != null ? row.transform.Find("selected") : null;
        if (marker != null) marker.gameObject.SetActive(on);
    }

    private static void Clear(List<GameObject> rows)
    {
        // Destroy takes effect at frame end, but the list is cleared now so rebuilds index from
        // zero straight away.
        foreach (var r in rows) if (r != null) Object.Destroy(r);
        rows.Clear();
    }

    private static void UpdateDetails(Player p)
    {
        // Headings are reassigned every frame, so a language change shows without a rebuild.
        _title.text = Lang.T("fg_tm_station");
        _targetHead.text = Lang.T("fg_tm_targets");
        _sourceHead.text = Lang.T("fg_tm_sources");

        bool hasTarget = _target != null;
        // A look counts only with a target and an in-range index, so a stale index never reaches
        // _sources.
        bool hasSource = hasTarget && _source >= 0 && _source < _sources.Count;
        _iconBefore.enabled = hasTarget;
        _nameBefore.text = "";
        _iconAfter.enabled = hasSource;
        _nameAfter.text = "";
        _arrow.enabled = hasSource;
        _kind.text = "";
        _note.text = "";                                // pad-aware text is filled by UpdatePad
        if (hasTarget)
        {
            _iconBefore.sprite = _target.GetIcon();
            var visual = Transmorph.VisualPrefab(_target);
            // The before name adds the current look on a second line when the visible prefab
            // differs from the item's own prefab.
            _nameBefore.text = Localization.instance.Localize(_target.m_shared.m_name)
                // A dressed item also shows its current look.
                + (visual != _target.m_dropPrefab ? "\n<size=14><color=#c8c8c8>" + Lang.T("fg_tm_tooltip", Transmorph.LookName(visual)) + "</color></size>" : "");
            _kind.text = Lang.T("fg_tm_kind", Transmorph.KindLabel(_target));
            _note.text = Lang.T("fg_tm_keeps");
        }
        if (hasSource)
        {
            var s = _sources[_source];
            _iconAfter.sprite = Transmorph.LookIcon(s.Prefab, s.Variant);
            _nameAfter.text = Transmorph.LookName(s.Prefab);
        }

        // Reapplying the item's own prefab and variant is a reset and has no cost.
        bool isReset = hasSource && _sources[_source].Prefab == _target.m_dropPrefab && _sources[_source].Variant == _target.m_variant;
        // An empty list means there is nothing to pay, either with no look chosen or on a reset.
        var cost = hasSource && !isReset ? Transmorph.Cost() : new List<Piece.Requirement>();
        for (int i = 0; i < _costSlots.Count; i++)
        {
            var slot = _costSlots[i];
            if (i < cost.Count)
            {
                slot.SetActive(true);
                // Fills each slot with the vanilla requirement display against the player's
                // inventory; slots past the cost count are hidden.
                InventoryGui.SetupRequirement(slot.transform, cost[i], p, craft: true, 1, 1);
            }
            else slot.SetActive(false);
        }
        // "Free" appears only when a look is chosen and its cost list is empty, which includes a
        // reset.
        _free.text = hasSource && cost.Count == 0 ? Lang.T("fg_tm_free") : "";

        // Apply needs a chosen look and a payable cost; an empty cost is passed to CanPay as well.
        _apply.interactable = hasSource && Transmorph.CanPay(p, cost);
        _reset.interactable = hasTarget && Transmorph.HasLook(_target);
        _applyText.text = Lang.T("fg_tm_apply");
        _resetText.text = Lang.T("fg_tm_reset");
    }

    // --- Build ---

    private static void Build(InventoryGui gui)
    {
        var craft = gui.m_crafting;
        var go = new GameObject("FG_TransmorphPanel", typeof(RectTransform));
        _root = (RectTransform)go.transform;
        // Same parent as the crafting panel, with its anchors, size and scale copied, so the panel
        // takes exactly its place.
        _root.SetParent(craft.parent, false);
        // Vanilla panel geometry (anchors, pivot, pos, size, scale), drawn right above the crafting panel.
        _root.anchorMin = craft.anchorMin;
        _root.anchorMax = craft.anchorMax;
        _root.pivot = craft.pivot;
        _root.anchoredPosition = craft.anchoredPosition;
        _root.sizeDelta = craft.sizeDelta;
        _root.localScale = craft.localScale;
        // Placed just after the crafting panel so it draws above it.
        _root.SetSiblingIndex(craft.GetSiblingIndex() + 1);

        // Falls back to 570 by 650 when the crafting panel has no layout size yet; every position
        // below is derived from these.
        float w = craft.rect.width > 10f ? craft.rect.width : 570f;
        float pan = craft.rect.height > 10f ? craft.rect.height : 650f;

        var background = go.AddComponent<Image>();
        var backdrop = Backdrop(craft);
        // Reuses the crafting panel's wood backdrop look if one is found, otherwise a dark plain
        // colour.
        if (backdrop != null)
        {
            background.sprite = backdrop.sprite;
            background.type = backdrop.type;
            background.color = backdrop.color;
            background.material = backdrop.material;
            background.pixelsPerUnitMultiplier = backdrop.pixelsPerUnitMultiplier;
        }
        else background.color = new Color(0.17f, 0.13f, 0.12f, 0.92f);
        // The background catches raycasts so clicks on empty panel space don't reach what is
        // behind it.
        background.raycastTarget = true;

        var headingLike = gui.m_craftingStationName != null ? gui.m_craftingStationName : gui.m_recipeName;
        _title = Text(gui, headingLike, "title", new Vector2(Margin, -14f), new Vector2(w - 40f, 34f), 26f,
            TextAlignmentOptions.Center, Orange);

        // Two columns with 20 margins on the left, middle and right; for width 570 each column is
        // 255 and the right one starts at 295.
        float colW = (w - 60f) / 2f;
        _targetHead = Text(gui, gui.m_recipeName, "targets", new Vector2(Margin, -50f), new Vector2(colW, 24f), 18f,
            TextAlignmentOptions.Left, Orange);
        _sourceHead = Text(gui, gui.m_recipeName, "sources", new Vector2(40f + colW, -50f), new Vector2(colW, 24f), 18f,
            TextAlignmentOptions.Left, Orange);

        // Both lists start at ListTop and share ListHeight, which the details block relies on.
        _targetList = List(gui, "targetlist", new Vector2(Margin, -ListTop), new Vector2(colW, ListHeight));
        _sourceList = List(gui, "sourcelist", new Vector2(40f + colW, -ListTop), new Vector2(colW, ListHeight));

        _emptyTargets = Text(gui, gui.m_recipeDecription, "noTargets", new Vector2(28f, -ListTop - 8f),
            new Vector2(colW - 16f, 120f), 16f, TextAlignmentOptions.TopLeft, Color.white);
        _emptyTargets.text = Lang.T("fg_tm_none_targets");
        _emptySources = Text(gui, gui.m_recipeDecription, "noSources", new Vector2(40f + colW + 8f, -ListTop - 8f),
            new Vector2(colW - 16f, 160f), 16f, TextAlignmentOptions.TopLeft, Color.white);

        // Details: icons left and right of the arrow, names beside them.
        float dy = -ListTop - ListHeight - 18f;
        _iconBefore = Icon(gui, "before", new Vector2(Margin, dy));
        _nameBefore = Text(gui, gui.m_recipeName, "beforeName", new Vector2(92f, dy - 4f), new Vector2(colW - IconSize - 8f, IconSize),
            17f, TextAlignmentOptions.TopLeft, Color.white);
        _arrow = Text(gui, gui.m_recipeName, "arrow", new Vector2(Margin + colW - 6f, dy - 14f), new Vector2(32f, 36f),
            30f, TextAlignmentOptions.Center, Orange);
        _arrow.text = "»";
        _iconAfter = Icon(gui, "after", new Vector2(40f + colW, dy));
        _nameAfter = Text(gui, gui.m_recipeName, "afterName", new Vector2(40f + colW + IconSize + 8f, dy - 4f),
            new Vector2(colW - IconSize - 8f, IconSize), 17f, TextAlignmentOptions.TopLeft, Color.white);
        dy -= 76f;

        _kind = Text(gui, gui.m_recipeDecription, "kind", new Vector2(Margin, dy), new Vector2(w - 40f, 22f), 16f,
            TextAlignmentOptions.TopLeft, Color.white);
        _note = Text(gui, gui.m_recipeDecription, "note", new Vector2(Margin, dy - 22f), new Vector2(w - 40f, 22f), 14f,
            TextAlignmentOptions.TopLeft, new Color(0.8f, 0.8f, 0.8f, 1f));

        // Cost slots: copies of the vanilla requirement slot of the crafting panel.
        _costSlots.Clear();
        float costY = -pan + Margin + 46f;
        var slotPrefab = gui.m_recipeRequirementList != null && gui.m_recipeRequirementList.Length > 0 ? gui.m_recipeRequirementList[0] : null;
        if (slotPrefab != null)
        {
            float slotSize = ((RectTransform)slotPrefab.transform).rect.width > 10f ? ((RectTransform)slotPrefab.transform).rect.width : IconSize;
            // Exactly four slots are made; UpdateDetails can show no more cost entries than this.
            for (int i = 0; i < 4; i++)
            {
                var node = Object.Instantiate(slotPrefab, _root);
                node.name = "cost" + i;
                var rt = (RectTransform)node.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                // The bottom-left pivot lays slots out left to right, slot width plus 6 apart,
                // above costY.
                rt.pivot = new Vector2(0f, 0f);
                rt.anchoredPosition = new Vector2(Margin + i * (slotSize + 6f), costY + 8f);
                node.SetActive(false);
                _costSlots.Add(node);
            }
        }
        _free = Text(gui, gui.m_recipeDecription, "free", new Vector2(Margin, costY + 40f), new Vector2(colW, 24f), 16f,
            TextAlignmentOptions.Left, Color.white);

        // Buttons: cloned from the vanilla craft button - keeps the wooden style and its hover/press tinting.
        float bw = 150f, bh = 40f, by = -pan + Margin + bh;
        _reset = MakeButton(gui, "reset", new Vector2(w - Margin - 2f * bw - 10f, by), new Vector2(bw, bh), out _resetText);
        _reset.onClick.AddListener(PressReset);
        _apply = MakeButton(gui, "apply", new Vector2(w - Margin - bw, by), new Vector2(bw, bh), out _applyText);
        _apply.onClick.AddListener(PressApply);

        // Built hidden; Show activates it.
        _root.gameObject.SetActive(false);
    }

    /// <summary>Largest visible "woodpanel" image under the crafting panel, reused as the backdrop.</summary>
    private static Image Backdrop(RectTransform craft)
    {
        Image best = null;
        float bestArea = 0f;
        // Includes inactive children and keeps the largest opaque woodpanel image that is not a
        // mask; returns null when none matches.
        foreach (var image in craft.GetComponentsInChildren<Image>(true))
        {
            if (image.sprite == null) continue;
            string sprite = image.sprite.name;
            if (!sprite.StartsWith("woodpanel") || sprite.Contains("mask") || image.color.a < 0.5f) continue;
            var r = image.rectTransform.rect;
            // Only a strictly larger area wins, so on a tie the first image found is kept.
            if (r.width * r.height <= bestArea) continue;
            bestArea = r.width * r.height;
            best = image;
        }
        return best;
    }

    private static TMP_Text Text(InventoryGui gui, TMP_Text like, string name, Vector2 pos, Vector2 size, float fontSize,
        TextAlignmentOptions align, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(_root, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        var text = go.AddComponent<TextMeshProUGUI>();
        if (like != null)
        {
            // Borrows the given text's font and material so the labels match the inventory screen;
            // without one the TextMeshPro defaults stay.
            text.font = like.font;
            text.fontSharedMaterial = like.fontSharedMaterial;
        }
        text.color = color;
        text.fontSize = fontSize;
        text.alignment = align;
        text.richText = true;
        text.textWrappingMode = TextWrappingModes.Normal;
        // Labels ignore raycasts so they never block clicks on the rows and buttons beneath them.
        text.raycastTarget = false;
        return text;
    }

    private static Image Icon(InventoryGui gui, string name, Vector2 pos)
    {
        // A dark 64 square frame with the icon inset by 4 on each side, so the sprite is drawn at
        // 56 by 56 with its aspect kept.
        var holder = new GameObject(name + "Slot", typeof(RectTransform));
        var rt = (RectTransform)holder.transform;
        rt.SetParent(_root, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = new Vector2(IconSize, IconSize);
        var frame = holder.AddComponent<Image>();
        frame.color = new Color(0f, 0f, 0f, 0.45f);
        frame.raycastTarget = false;
        var iconGo = new GameObject(name, typeof(RectTransform));
        var irt = (RectTransform)iconGo.transform;
        irt.SetParent(rt, false);
        irt.anchorMin = Vector2.zero;
        irt.anchorMax = Vector2.one;
        irt.offsetMin = new Vector2(4f, 4f);
        irt.offsetMax = new Vector2(-4f, -4f);
        var image = iconGo.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>Scroll column with a viewport, content and a copy of the vanilla recipe list scrollbar.</summary>
    private static ScrollRect List(InventoryGui gui, string name, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(_root, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        // A translucent background that also marks the list area.
        go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);

        // Scrollbar as wide as the vanilla recipe list's.
        float bar = 10f;
        var vanilla = gui.m_recipeListScroll;
        if (vanilla != null)
        {
            float aw = ((RectTransform)vanilla.transform).rect.width;
            // Uses the vanilla scrollbar width only when it is plausible (between 2 and 40);
            // otherwise it stays 10.
            if (aw > 2f && aw < 40f) bar = aw;
        }
        var viewport = new GameObject("viewport", typeof(RectTransform));
        var vt = (RectTransform)viewport.transform;
        vt.SetParent(rt, false);
        vt.anchorMin = Vector2.zero;
        vt.anchorMax = Vector2.one;
        vt.pivot = new Vector2(0f, 1f);
        vt.offsetMin = new Vector2(2f, 2f);
        // The viewport leaves room on the right for the scrollbar plus a 4 gap.
        vt.offsetMax = new Vector2(-bar - 4f, -2f);
        // RectMask2D clips rows scrolled out of the viewport.
        viewport.AddComponent<RectMask2D>();
        // A fully transparent image still receives raycasts, so the wheel and drags work over
        // empty parts of the list.
        viewport.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

        var content = new GameObject("content", typeof(RectTransform));
        var ct = (RectTransform)content.transform;
        ct.SetParent(viewport.transform, false);
        ct.anchorMin = new Vector2(0f, 1f);
        ct.anchorMax = new Vector2(1f, 1f);
        ct.pivot = new Vector2(0.5f, 1f);
        ct.anchoredPosition = Vector2.zero;
        // Zero height at first; the rebuild methods set it to rows times spacing.
        ct.sizeDelta = new Vector2(0f, 0f);

        var sr = go.AddComponent<ScrollRect>();
        sr.viewport = vt;
        sr.content = ct;
        sr.horizontal = false;
        sr.vertical = true;
        // Clamped, without inertia, so scrolling stops at the ends; Reveal writes the position
        // directly.
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.scrollSensitivity = 30f;
        sr.inertia = false;

        if (vanilla != null)
        {
            var barGo = Object.Instantiate(vanilla.gameObject, rt);
            barGo.name = "scrollbar";
            var bt = (RectTransform)barGo.transform;
            bt.anchorMin = new Vector2(1f, 0f);
            bt.anchorMax = new Vector2(1f, 1f);
            bt.pivot = new Vector2(1f, 0.5f);
            bt.anchoredPosition = new Vector2(-2f, 0f);
            bt.sizeDelta = new Vector2(bar, -4f);
            var scrollbar = barGo.GetComponent<Scrollbar>();
            // The copied scrollbar's listeners are replaced before it is assigned to this
            // ScrollRect, so it drives only this list and not the vanilla recipe list.
            scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = scrollbar;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }
        return sr;
    }

    private static Button MakeButton(InventoryGui gui, string name, Vector2 pos, Vector2 size, out TMP_Text label)
    {
        // Copies the vanilla craft button, then strips its pad hints and click listeners before
        // giving it new ones.
        var go = Object.Instantiate(gui.m_craftButton.gameObject, _root);
        go.name = name;
        go.SetActive(true);
        // Drop the vanilla gamepad hints of the craft button.
        foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint != null) pad.m_hint.SetActive(false);
            // Destroyed immediately, not at frame end, so the pad components are gone before the
            // button is first shown.
            Object.DestroyImmediate(pad);
        }
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;

        var button = go.GetComponent<Button>();
        // A fresh event is needed because the copied button would still carry the craft button's
        // listeners.
        button.onClick = new Button.ButtonClickedEvent();   // drop the craft button's listeners
        button.interactable = true;
        // The first label found, inactive ones included, is used for the button text; it is
        // refreshed every frame in UpdateDetails.
        label = go.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.textWrappingMode = TextWrappingModes.NoWrap;
        return button;
    }

    // --- Hooks: tick, input lock, close sync ---

    /// <summary>Runs the panel tick every inventory frame.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    private static class TickPatch
    {
        /// <summary>
        /// A postfix, so the panel reacts after the inventory's own update has run each frame.
        /// </summary>
        private static void Postfix(InventoryGui __instance) => Tick(__instance);
    }

    /// <summary>Skips vanilla recipe gamepad input while the panel is open.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeGamepadInput))]
    private static class RecipePadPatch
    {
        /// <summary>
        /// Returning false skips the vanilla recipe pad input while open, so only UpdatePad handles
        /// the pad.
        /// </summary>
        private static bool Prefix() => !_open;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    private static class HidePatch
    {
        /// <summary>
        /// Any hide of the inventory closes the panel; Close ignores repeat calls.
        /// </summary>
        private static void Postfix() => Close();
    }

    /// <summary>Opening another inventory (chest, ship...) supersedes our panel.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    private static class ShowPatch
    {
        private static void Prefix(Container container)
        {
            // Only a show with a real container closes the panel, so the null-container show in
            // Open leaves it open.
            if (_open && container != null) Close();
        }
    }
}
