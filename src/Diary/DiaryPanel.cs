/*
 * Builds and runs a two-page diary window on the game's UI, with a list of rows on the left and
 * one text field on the right. Open checks ownership and settings, builds the widgets once on
 * first use, then Fill rebuilds the rows from the day log and the book's pages. Select and
 * ShowSelected load the chosen row into the field, and OnEdit writes edits back into the day
 * record. Tone, reroll, confirm and discard change the record and refill the list, asking first
 * through a yes/no popup when one is available. A Driver component calls Tick each frame, and two
 * Harmony patches quiet the game's input and inventory update while the book is open; all state is
 * static, so only one diary is ever shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FeelGood.Diary.Core;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FeelGood.Diary
{
    /// <summary>
    /// Das Tagebuch als Doppelseite: links das Inhaltsverzeichnis, rechts die Seite. Der Text sitzt
    /// in einem <c>GuiInputField</c> des Spiels, das Eingabe, Caret und virtuelle Tastatur fuer
    /// Tastatur und Controller mitbringt. Knoepfe und Schieber sind Kopien aus dem Crafting-Panel.
    /// </summary>
    internal static class DiaryPanel
    {
        // --- Masse: eine gedachte Doppelseite, das Buch aufgeschlagen -----------
        private const float W = 1100f, H = 700f, M = 24f;
        /// <summary>
        /// RowH is the fixed height of every list row: row i starts at -i*RowH, and Reveal scrolls
        /// using the same spacing. PageTop and PageH place both pages, and the button strip sits 12
        /// units below their bottom edge.
        /// </summary>
        private const float ListW = 330f, RowH = 54f, PageTop = 64f, PageH = 528f;

        /// <summary>
        /// Created once by Build and reused on every later Open; null means the panel has not been
        /// built yet.
        /// </summary>
        private static RectTransform _root;
        private static TMP_Text _title, _heading, _hint, _toneLabel, _empty;
        private static ScrollRect _list;
        /// <summary>
        /// One field serves every row. ShowSelected swaps its text and toggles readOnly and
        /// interactable, so only draft rows can be edited.
        /// </summary>
        private static GuiInputField _field;
        private static TMP_Text _fieldText;
        private static Button _confirm, _discard, _reroll, _toneLeft, _toneRight, _newOwn, _close;
        private static GameObject _toneBox;

        /// <summary>
        /// NewOwn is a pseudo row that creates today's own page when it is selected. Draft is the
        /// automatic text of an open day, OwnDraft is the player's own text on a day, and Page is
        /// an entry already written into the book.
        /// </summary>
        private enum Kind { NewOwn, Draft, OwnDraft, Page }

        /// <summary>
        /// Day is set for Draft and OwnDraft rows, Page only for Page rows, and neither for NewOwn.
        /// Go and Bg are filled in by MakeRow and destroyed on the next Fill.
        /// </summary>
        private sealed class Row
        {
            public Kind Kind;
            public DiaryDay Day;
            public DiaryEntry Page;
            public GameObject Go;
            public Image Bg;
        }
        /// <summary>
        /// List order is display order, so an index into _rows is also a row's position in the
        /// list.
        /// </summary>
        private static readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// -1 means nothing is selected; any other value indexes _rows.
        /// </summary>
        private static int _sel = -1;

        /// <summary>
        /// Gamepad mode needs an active gamepad and an idle mouse, unless ForcePad is set. It
        /// switches the hint text, enables Tick's navigation, and stops NewOwn from focusing the
        /// field right away.
        /// </summary>
        internal static bool PadOn => ForcePad || (ZInput.IsGamepadActive() && !ZInput.IsMouseActive());
        /// <summary>Nur von der Pruefung gesetzt: die Verdrahtung gegen einen Pruefsatz, nicht
        /// gegen die Geraetelage des Laufs. Null laesst es bei den echten Tasten.</summary>
        internal static Func<string, bool> PadPressed;

        internal static bool ForcePad;
        /// <summary>
        /// When PadPressed is set, every button query goes through it instead of the game's
        /// button-down state, so presses can be supplied from code.
        /// </summary>
        private static bool Pressed(string b) => PadPressed != null ? PadPressed(b) : ZInput.GetButtonDown(b);

        /// <summary>
        /// Read-only views for code outside the panel. They include the buttons themselves, so
        /// outside code can invoke their onClick directly.
        /// </summary>
        internal static bool IsOpen => _open;
        internal static ItemDrop.ItemData Book => _book;
        internal static GuiInputField Field => _field;
        internal static Button ConfirmButton => _confirm;
        internal static Button DiscardButton => _discard;
        internal static Button RerollButton => _reroll;
        internal static Button NewOwnButton => _newOwn;
        internal static Button ToneRight => _toneRight;
        internal static RectTransform Root => _root;
        internal static int SelectedIndex => _sel;
        internal static int RowCount => _rows.Count;

        /// <summary>
        /// Returns an empty string for an index outside the list instead of throwing.
        /// </summary>
        internal static string RowKind(int i)
            => i < 0 || i >= _rows.Count ? "" : _rows[i].Kind.ToString();

        internal static DiaryDay SelectedDay
            => _sel < 0 || _sel >= _rows.Count ? null : _rows[_sel].Day;

        internal static string Heading => _heading != null ? _heading.text : "";

        /// <summary>
        /// _canWrite requires both ownership and the diary switch; without it the list shows only
        /// pages and confirm does nothing. _refilling stays true while ShowSelected sets the
        /// field's text, because that assignment raises onValueChanged and OnEdit would otherwise
        /// store it as an edit.
        /// </summary>
        private static bool _open, _canWrite, _refilling;
        private static ItemDrop.ItemData _book;

        /// <summary>
        /// The last frame the field had focus. It starts at -10 so that the first frames after load
        /// already count as not typing, since Tick compares frameCount minus this value against 3.
        /// </summary>
        private static int _focusFrame = -10;
        // Sperrzeit fuer den Stick: gehalten wandert die Liste Zeile fuer Zeile.
        private static float _padDelay;

        /// <summary>In diesen Frames darf das Poll nichts bestaetigen: ein Druck, der ein
        /// Bestaetigungsfenster oeffnet oder schliesst, soll nicht zugleich im Buch wirken.</summary>
        private static int _popupFrame = -10;

        // Farben des Buches: das Blatt ist hell, der Text dunkel.
        private static readonly Color Ink = new Color(0.24f, 0.15f, 0.08f, 1f);
        /// <summary>
        /// Softer ink, used for row subtitles and the empty-list note.
        /// </summary>
        private static readonly Color InkSoft = new Color(0.42f, 0.31f, 0.20f, 1f);
        private static readonly Color Orange = new Color(1f, 0.631f, 0.235f, 1f);
        /// <summary>
        /// Translucent brown behind the selected row; every other row background is fully
        /// transparent.
        /// </summary>
        private static readonly Color Selected = new Color(0.55f, 0.33f, 0.12f, 0.28f);

        // --- Oeffnen / Schliessen -----------------------------------------------

        public static void Open(ItemDrop.ItemData book)
        {
            var player = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            // Returns without a word if the player, the inventory GUI or the book is missing.
            if (player == null || gui == null || book == null) return;

            // Claim runs before the ownership test, so IsOwner sees the book as Claim left it.
            DiaryItem.Claim(book, player);
            var mine = DiaryItem.IsOwner(book, player);
            // Another player's diary opens only when DiaryOthersRead allows it. In that case a
            // notice is shown, and the book stays read-only because _canWrite needs ownership.
            if (!mine && !Cfg.DiaryOthersRead.Value)
            {
                player.Message(MessageHud.MessageType.Center,
                    Lang.T("fg_diary_private", DiaryItem.OwnerName(book)));
                return;
            }
            if (!mine) player.Message(MessageHud.MessageType.TopLeft,
                Lang.T("fg_diary_not_yours", DiaryItem.OwnerName(book)));

            // The widgets are built on the first Open only; later opens reuse them and just refill
            // the list.
            if (_root == null) Build(gui);
            _book = book;
            // An owner with the diary switched off can still read, and is told why at the end of
            // Open.
            _canWrite = mine && Cfg.Diary.Value;
            _open = true;
            // Hides the inventory so the two windows are not shown together; the BlockInventory
            // patch also stops its Update while the diary is open.
            if (InventoryGui.IsVisible()) gui.Hide();
            _root.gameObject.SetActive(true);
            // Moves the panel to the end of its parent's children so that it draws above its
            // siblings.
            _root.SetAsLastSibling();

            // Diagnostic log of the panel's world rectangle: corner 0 is bottom-left and corner 2
            // is top-right.
            var corners = new Vector3[4];
            _root.GetWorldCorners(corners);
            FeelGoodPlugin.Log.LogInfo($"[diary] open: active {_root.gameObject.activeInHierarchy}, corners {corners[0]} .. {corners[2]}");
            var owner = DiaryItem.OwnerName(book);
            // A book without an owner name gets the generic title.
            _title.text = string.IsNullOrEmpty(owner)
                ? Lang.T("fg_diary_title_new") : Lang.T("fg_diary_title", owner);
            // -1 lets Fill pick the first draft, or else the first page, or else the first row.
            Fill(-1);

            if (mine && !Cfg.Diary.Value)
                player.Message(MessageHud.MessageType.TopLeft, Lang.T("fg_diary_off"));
        }

        public static void Close()
        {
            // Repeated calls do nothing. Focus is dropped before the root is hidden, and the day
            // log is flushed for the player after the book reference is cleared.
            if (!_open) return;
            Save();
            _open = false;
            if (_field != null && _field.isFocused) _field.DeactivateInputField(false);
            if (_root != null) _root.gameObject.SetActive(false);
            _book = null;
            if (Player.m_localPlayer != null) DiaryLog.Flush(Player.m_localPlayer);
        }

        // --- Inhaltsverzeichnis -------------------------------------------------

        /// <summary>
        /// Wie viele Entwuerfe warten: offene Tage ausser dem heutigen der aktuellen Welt,
        /// dazu jeder Tag mit eigenem Text.
        /// </summary>
        public static int WaitingDays()
        {
            // A day can count twice: once for an open automatic draft and once for its own text.
            // Example: today in the current world, open and without own text, adds 0; an open
            // older day that has own text adds 2.
            int cur = DiaryLog.CurrentDay; long uid = DiaryLog.WorldUid;
            int n = 0;
            foreach (var d in DiaryLog.Days)
            {
                if (!d.Closed && (d.WorldUid != uid || d.Day != cur)) n++;
                if (d.OwnText != null) n++;
            }
            return n;
        }

        /// <summary>
        /// Rebuilds the whole list from scratch. Every row object is destroyed and recreated, and
        /// the selection is reset first so that nothing points at a destroyed row.
        /// </summary>
        private static void Fill(int select)
        {
            Save();
            _sel = -1;
            foreach (var r in _rows) if (r.Go != null) UnityEngine.Object.Destroy(r.Go);
            _rows.Clear();

            // Only a writer sees the NewOwn row and the drafts; a reader gets just the pages.
            if (_canWrite)
            {
                _rows.Add(new Row { Kind = Kind.NewOwn });
                // Today is called before Days is enumerated; its return value is not used here.
                long uid = DiaryLog.WorldUid; DiaryLog.Today();
                // Descending on a bool puts the current world's days first, then newer days, then
                // higher parts. Example: in world A, A's day 5 is listed above world B's day 9.
                foreach (var d in DiaryLog.Days.OrderByDescending(x => x.WorldUid == uid)
                    .ThenByDescending(x => x.Day).ThenByDescending(x => x.Part))
                {
                    // A day with both own text and an open record yields two rows, with the own
                    // draft above the automatic one.
                    if (d.OwnText != null) _rows.Add(new Row { Kind = Kind.OwnDraft, Day = d });
                    if (!d.Closed) _rows.Add(new Row { Kind = Kind.Draft, Day = d });
                }
            }
            // Pages are listed for every reader, newest day first, then higher part, then the
            // later write time.
            foreach (var page in DiaryItem.Pages(_book)
                .OrderByDescending(x => x.Day).ThenByDescending(x => x.Part)
                .ThenByDescending(x => x.Written))
                _rows.Add(new Row { Kind = Kind.Page, Page = page });

            var content = _list.content;
            // Rows are built in list order, so each row's index is also its slot in the content
            // area.
            for (int i = 0; i < _rows.Count; i++) _rows[i].Go = MakeRow(content, _rows[i], i);
            // The content is as tall as all rows together, and at least 1. Example: 10 rows give
            // 540.
            content.sizeDelta = new Vector2(0f, Mathf.Max(_rows.Count * RowH, 1f));
            // The empty note appears only with no rows at all, which can only happen for readers,
            // since writers always get the NewOwn row.
            _empty.gameObject.SetActive(_rows.Count == 0);

            // Any negative value, whether -1 or -2, takes the automatic choice here; callers that
            // pass -2 then call Select again themselves.
            if (select < 0)
            {
                // The first draft in list order is the newest one from the current world. If a
                // writer's book has neither drafts nor pages, row 0 is NewOwn, and Select turns it
                // straight into today's own draft.
                select = _rows.FindIndex(r => r.Kind == Kind.Draft || r.Kind == Kind.OwnDraft);
                if (select < 0) select = _rows.FindIndex(r => r.Kind == Kind.Page);
                if (select < 0 && _rows.Count > 0) select = 0;
            }
            Select(select);
        }

        /// <summary>
        /// Page rows take day and part from the written entry; draft rows take them from the day
        /// record.
        /// </summary>
        private static string RowTitle(Row r)
        {
            switch (r.Kind)
            {
                case Kind.NewOwn: return Lang.T("fg_diary_new_own");
                case Kind.Page: return DayName(r.Page.Day, r.Page.Part);
                default: return DayName(r.Day.Day, r.Day.Part);
            }
        }
        /// <summary>
        /// A draft for today in the current world gets an extra "today" tag. A page's tone is
        /// clamped to 0..4 to pick the key, so a stored tone of 7 reads as tone 4; pages of kind
        /// "o" show the own-page label instead.
        /// </summary>
        private static string RowSub(Row r)
        {
            switch (r.Kind)
            {
                case Kind.NewOwn: return "";
                case Kind.Draft:
                    return Lang.T("fg_diary_draft") + (r.Day.WorldUid == DiaryLog.WorldUid && r.Day.Day == DiaryLog.CurrentDay
                        ? " · " + Lang.T("fg_diary_today") : "") + WorldNote(r.Day.World);
                case Kind.OwnDraft: return Lang.T("fg_diary_draft_own") + WorldNote(r.Day.World);
                default:
                    return (r.Page.Kind == DiaryEntry.KindOwn ? Lang.T("fg_diary_own")
                                               : Lang.T("fg_diary_tone_" + Mathf.Clamp(r.Page.Tone, 0, 4)))
                           + WorldNote(r.Page.World);
            }
        }
        /// <summary>Die Welt steht nur dabei, wenn es nicht die aktuelle ist.</summary>
        private static string WorldNote(string world)
            => string.IsNullOrEmpty(world) || world == DiaryLog.WorldName ? "" : " · " + world;

        /// <summary>
        /// A part above 0 uses the "later" wording; both keys take the day number as their
        /// argument.
        /// </summary>
        private static string DayName(int day, int part)
            => Lang.T(part > 0 ? "fg_diary_day_later" : "fg_diary_day", day);

        // --- Auswahl und Anzeige ------------------------------------------------

        private static void Select(int i)
        {
            // Clamps the index into the list: with 5 rows, -2 becomes 0 and 9 becomes 4; with no
            // rows the result is -1.
            Save();
            _sel = _rows.Count == 0 ? -1 : Mathf.Clamp(i, 0, _rows.Count - 1);
            // Every row is recolored, so exactly one background shows the selection color.
            for (int k = 0; k < _rows.Count; k++) if (_rows[k].Bg != null) _rows[k].Bg.color = k == _sel ? Selected : new Color(0f, 0f, 0f, 0f);
            var r = _sel >= 0 ? _rows[_sel] : null;
            // Eine neue eigene Seite haengt am heutigen Tag.
            if (r != null && r.Kind == Kind.NewOwn)
            {
                // If Today returns null, the NewOwn row just shows an empty read-only page.
                var live = DiaryLog.Today();
                if (live != null)
                {
                    // An empty string, not null, marks that an own page exists, because Fill lists
                    // an OwnDraft row only for non-null OwnText.
                    if (live.OwnText == null) live.OwnText = "";   // jetzt entsteht die Seite wirklich
                    DiaryLog.MarkDirty();
                    // After the refill there is at least one OwnDraft row, so Fill's own choice
                    // lands on a draft and not back on NewOwn. The explicit Select then picks
                    // today's own draft, and the field gets focus only with mouse and keyboard.
                    Fill(-2); Select(_rows.FindIndex(x => x.Kind == Kind.OwnDraft && x.Day == live)); if (!PadOn) Focus();
                    return;
                }
            }
            // Loads the row into the field, then scrolls the list so the row is visible.
            ShowSelected();
            Reveal(_sel);
        }

        /// <summary>
        /// Puts the selected row into the heading and field, and shows only the buttons that fit
        /// the row kind.
        /// </summary>
        private static void ShowSelected()
        {
            var r = _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;
            // Focus is dropped before the text is replaced, so the old caret and selection do not
            // carry over.
            if (_field.isFocused) _field.DeactivateInputField(false);
            _refilling = true;
            bool draft = r != null && (r.Kind == Kind.Draft || r.Kind == Kind.OwnDraft);

            // NewOwn and no selection both show a blank page with no heading.
            if (r == null || r.Kind == Kind.NewOwn)
            {
                _heading.text = "";
                _field.text = "";
            }
            else if (r.Kind == Kind.Page)
            {
                _heading.text = DayName(r.Page.Day, r.Page.Part) + WorldHead(r.Page.World);
                _field.text = r.Page.Text;
            }
            else
            {
                // An automatic draft shows the stored hand-edited text if there is one, or else
                // freshly generated text. The generated text itself is not stored here.
                _heading.text = DayName(r.Day.Day, r.Day.Part) + WorldHead(r.Day.World);
                _field.text = r.Kind == Kind.OwnDraft ? (r.Day.OwnText ?? "") : (r.Day.AutoText ?? Generate(r.Day));
            }
            _field.readOnly = !draft;
            _field.interactable = draft;
            _field.textComponent.color = Ink;
            _field.textComponent.rectTransform.anchoredPosition = Vector2.zero;
            _refilling = false;

            // Tone and reroll apply only to automatic drafts. Confirm and discard apply to both
            // kinds of draft, and the new-page button shows only to writers.
            bool autoDraft = r != null && r.Kind == Kind.Draft;
            _toneBox.SetActive(autoDraft);
            _reroll.gameObject.SetActive(autoDraft);
            _confirm.gameObject.SetActive(draft);
            _discard.gameObject.SetActive(draft);
            _newOwn.gameObject.SetActive(_canWrite);
            // Shows the tone the draft would be generated with, from ToneOf.
            if (autoDraft) _toneLabel.text = Lang.T("fg_diary_tone") + ": " + Lang.T("fg_diary_tone_" + ToneOf(r.Day));

            Labels();
            // In gamepad mode the gamepad hint replaces both the edit hint and the read hint.
            _hint.text = PadOn
                ? Lang.T("fg_diary_pad")
                : draft ? Lang.T("fg_diary_hint") : Lang.T("fg_diary_hint_read");
        }

        private static string WorldHead(string world)
            => string.IsNullOrEmpty(world) ? "" : "  ·  " + world;

        /// <summary>
        /// Uses the day's own tone if it lies in 0..4. Otherwise it matches the configured name
        /// against the DiaryTone names for 0 to 4, and falls back to 0. Example: Tone -1 with a
        /// setting equal to the name of (DiaryTone)2 gives 2.
        /// </summary>
        private static int ToneOf(DiaryDay d)
        {
            if (d.Tone >= 0 && d.Tone <= 4) return d.Tone;
            var configured = Cfg.DiaryTone.Value ?? "";
            for (int i = 0; i < 5; i++) if (((DiaryTone)i).ToString() == configured) return i;
            return 0;
        }

        /// <summary>
        /// OnEdit compares the field against a fresh call. An unchanged draft is recognized only
        /// when repeated calls with the same day, tone and seed return the same text.
        /// </summary>
        internal static string Generate(DiaryDay d)
            => DiaryWriter.Write(d, ToneOf(d), d.Seed, new GameLang());

        /// <summary>Uebernimmt Aenderungen im Feld in den Entwurf; ein unveraenderter
        /// automatischer Text wird nicht gespeichert.</summary>
        private static void OnEdit(string text)
        {
            // Ignores changes that ShowSelected makes itself.
            if (_refilling) return;
            var r = _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;
            if (r == null) return;
            // Own text is stored as typed. Automatic text is stored only when it differs from the
            // generated text; otherwise it is reset to null, so the draft follows later tone or
            // seed changes.
            if (r.Kind == Kind.OwnDraft) r.Day.OwnText = text;
            else if (r.Kind == Kind.Draft) r.Day.AutoText = text == Generate(r.Day) ? null : text;
            else return;
            // Rows of other kinds return before this point, so pages and NewOwn never mark the log
            // dirty.
            DiaryLog.MarkDirty();
        }

        /// <summary>Loest das Feld von der aktuellen Seite, ehe sie verlassen wird.</summary>
        private static void Detach()
        {
            // Clearing _sel makes OnEdit return early, so a value change raised while the page is
            // being left cannot write into the old record.
            Save();
            _sel = -1;
            if (_field != null && _field.isFocused) _field.DeactivateInputField(false);
        }

        private static void Save() { }

        internal static void PressTone(int step)
        {
            // Works only on an automatic draft; any other selection is ignored.
            var r = Current(Kind.Draft);
            if (r == null) return;
            // Asks before replacing only when the text was edited by hand, which is when AutoText
            // is non-null.
            Ask(r.Day.AutoText != null, () =>
            {
                // Adding 5 keeps the result positive: tone 0 with step -1 gives 4, and tone 4 with
                // step +1 gives 0.
                r.Day.Tone = (ToneOf(r.Day) + step + 5) % 5;
                // Clearing AutoText drops the edited text, so ShowSelected generates the text
                // again in the new tone.
                r.Day.AutoText = null; DiaryLog.MarkDirty(); ShowSelected();
            });
        }

        internal static void PressReroll()
        {
            var r = Current(Kind.Draft);
            if (r == null) return;
            Ask(r.Day.AutoText != null, () =>
            {
                // Derives a new seed from the old one. Example: seed 1000000 gives 1000000 %
                // 999983 = 17, plus 7919, so 7936.
                r.Day.Seed = r.Day.Seed % 999983 + 7919;
                r.Day.AutoText = null; DiaryLog.MarkDirty(); ShowSelected();
            });
        }

        /// <summary>Nachfragen erst, wenn von Hand geaendert wurde.</summary>
        private static void Ask(bool edited, Action go)
        {
            // Runs the action at once when nothing was edited or no popup can be shown.
            if (!edited || !UnifiedPopup.IsAvailable())
                { go(); return; }
            // The frame stamp, set here and again in both callbacks, makes Tick ignore input in
            // this frame and the next two, so the press that opens or closes the popup does not
            // also act in the book.
            _popupFrame = Time.frameCount;
            UnifiedPopup.Push(new YesNoPopup(Lang.T("fg_diary_redo_title"), Lang.T("fg_diary_redo"),
                    new PopupButtonCallback(delegate { UnifiedPopup.Pop(); _popupFrame = Time.frameCount; go(); }),
                    new PopupButtonCallback(delegate { UnifiedPopup.Pop(); _popupFrame = Time.frameCount; })));
        }

        internal static void PressConfirm() => PressConfirm(false);
        /// <param name="skipQuestion">Ohne Bestaetigungsfenster schreiben.</param>
        internal static void PressConfirm(bool skipQuestion)
        {
            // Only a selected draft can be written, and only with write rights.
            var r = _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;
            if (r == null || (r.Kind != Kind.Draft && r.Kind != Kind.OwnDraft) || !_canWrite) return;
            Save();
            // Cleans the field text with the same 2000-character limit the field enforces. Text
            // that is empty after cleaning is refused with a message.
            string txt = DiaryStore.Clean(_field.text, DiaryItem.MaxChars);
            if (txt.Length == 0)
                { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.T("fg_diary_empty_text")); return; }
            // A book with 120 or more pages is refused before any question is asked; WriteIn still
            // handles a refusal from Write itself.
            if (DiaryItem.PageCount(_book) >= DiaryItem.MaxEntries)
                { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.T("fg_diary_full")); return; }

            // Writes without asking when the caller skips the question or no popup is available.
            if (skipQuestion || !UnifiedPopup.IsAvailable())
                { WriteIn(r, txt); return; }

            // Row and text are captured now, so anything typed while the popup is open is not part
            // of what gets written.
            _popupFrame = Time.frameCount;
            UnifiedPopup.Push(new YesNoPopup(Lang.T("fg_diary_sure_title"), Lang.T("fg_diary_sure"),
                    new PopupButtonCallback(delegate { UnifiedPopup.Pop(); _popupFrame = Time.frameCount; WriteIn(r, txt); }),
                    new PopupButtonCallback(delegate { UnifiedPopup.Pop(); _popupFrame = Time.frameCount; })));
        }

        private static void WriteIn(Row r, string text)
        {
            // Das Panel kann zwischen Ja und Schreiben geschlossen worden sein.
            if (!_open || _book == null) return;
            // Detach comes before the record is changed and the list rebuilt, so the field is not
            // bound to a row that is about to disappear.
            Detach();
            var d = r.Day;
            // Own drafts become entries of kind "o" with tone 0; automatic drafts become kind "a"
            // with the tone currently in effect.
            var e = new DiaryEntry
            {
                Day = d.Day, Part = d.Part, World = d.World,
                Kind = r.Kind == Kind.OwnDraft ? DiaryEntry.KindOwn : DiaryEntry.KindAuto, Tone = r.Kind == Kind.OwnDraft ? 0 : ToneOf(d),
                Text = text,
            };
            // If Write refuses, the full-book message is shown and the day record stays as it was.
            if (!DiaryItem.Write(_book, e))
                { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Lang.T("fg_diary_full")); return; }

            // An own draft only loses its text; an automatic draft closes the whole day record.
            if (r.Kind == Kind.OwnDraft) d.OwnText = null; else CloseRecord(d);
            DiaryLog.MarkDirty();
            if (Player.m_localPlayer != null)
            {
                // Flushes the log before the confirmation message, and only when a local player
                // exists.
                DiaryLog.Flush(Player.m_localPlayer);
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Lang.T("fg_diary_written", e.Day));
            }
            // After the refill, the new page is found by the Written and Day of this same entry
            // object; if it is not found, row 0 is selected.
            Fill(-2);
            int i = _rows.FindIndex(x => x.Kind == Kind.Page && x.Page.Written == e.Written && x.Page.Day == e.Day);
            Select(i >= 0 ? i : 0);
        }

        /// <summary>Schliesst den Tag ab: Entwurf, Zaehler und Ereignisse werden verworfen.</summary>
        private static void CloseRecord(DiaryDay d)
        {
            // A closed day gets no automatic draft row in Fill, and its counters and events are
            // emptied.
            d.Closed = true; d.AutoText = null; d.Counters.Clear(); d.Events.Clear();
        }

        internal static void PressDiscard() => PressDiscard(false);
        internal static void PressDiscard(bool skipQuestion)
        {
            // Only draft rows can be discarded; for other rows the call does nothing.
            var r = _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;
            if (r == null || (r.Kind != Kind.Draft && r.Kind != Kind.OwnDraft)) return;
            // Own drafts lose only their text; automatic drafts close the day exactly as writing
            // would, but without a page.
            Action go = () =>
            {
                Detach();
                if (r.Kind == Kind.OwnDraft) r.Day.OwnText = null;
                else CloseRecord(r.Day);   // verworfene Entwuerfe nehmen die Ereignisse mit
                // Fill(-1) then moves the selection to the next draft, or else to the next page.
                DiaryLog.MarkDirty(); Fill(-1);
            };
            if (skipQuestion || !UnifiedPopup.IsAvailable())
                { go(); return; }

            _popupFrame = Time.frameCount;
            UnifiedPopup.Push(new YesNoPopup(Lang.T("fg_diary_discard_title"),
                    Lang.T("fg_diary_discard_sure"),
                    new PopupButtonCallback(delegate { UnifiedPopup.Pop(); _popupFrame = Time.frameCount; go(); }),
                    new PopupButtonCallback(delegate { UnifiedPopup.Pop(); _popupFrame = Time.frameCount; })));
        }

        internal static void PressNewOwn()
        {
            // Selecting the NewOwn row is what creates today's own page (see Select); without that
            // row, nothing happens.
            int i = _rows.FindIndex(r => r.Kind == Kind.NewOwn);
            if (i >= 0) Select(i);
        }

        /// <summary>
        /// Goes through Select, so choosing NewOwn this way also creates the page.
        /// </summary>
        internal static void SelectRow(int i) => Select(i);

        /// <summary>
        /// Returns the selected row only when it has the given kind, and null otherwise.
        /// </summary>
        private static Row Current(Kind k)
        {
            var r = _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;
            return r != null && r.Kind == k ? r : null;
        }

        private static void Focus()
        {
            // Read-only fields are never focused, so pages and NewOwn cannot take keyboard input.
            if (_field == null || _field.readOnly) return;
            // The field is made the EventSystem's selection before it is activated, so input
            // events go to it.
            EventSystem.current?.SetSelectedGameObject(_field.gameObject);
            _field.ActivateInputField();
            // Ans Ende: wer eine Seite oeffnet, will weiterschreiben.
            _field.MoveTextEnd(false);
        }

        // --- Per-Frame ----------------------------------------------------------

        private static void Tick()
        {
            // Called every frame by Driver, which runs only while the panel's root is active.
            if (!_open) return;
            var player = Player.m_localPlayer;
            // Closes the book when the player is gone or dead, or when the book has left the
            // player's inventory, for example after dropping it.
            if (player == null || player.IsDead() || _book == null || !player.GetInventory().ContainsItem(_book))
                { Close(); return; }

            // Records the last focused frame; the typing test below gives a 3-frame grace after
            // focus ends.
            if (_field.isFocused) _focusFrame = Time.frameCount;

            // Ein offenes Bestaetigungsfenster ist modal; danach eine kurze Sperre.
            bool popup = UnifiedPopup.IsVisible();
            // While a popup is visible the book ignores all input. Example: a popup closed in
            // frame 100 blocks frames 100 to 102, and frame 103 acts again.
            if (popup) _popupFrame = Time.frameCount;
            if (popup || Time.frameCount - _popupFrame < 3) return;

            // ESC schliesst das Buch, aber nicht waehrend im Feld geschrieben wird.
            bool typing = Time.frameCount - _focusFrame < 3;
            // Escape or B closes the book only if the field has not been focused in the last 3
            // frames.
            if (!typing)
                if (ZInput.GetKeyDown(KeyCode.Escape, true) || Pressed("JoyButtonB")) { Close(); return; }
            // While the field is focused, B only leaves the field. Because typing stays true for 3
            // more frames, that same B cannot also close the book.
            if (_field.isFocused && Pressed("JoyButtonB"))
                { _field.DeactivateInputField(false); return; }   // B verlaesst erst das Feld

            // The rest of Tick is gamepad navigation, which is skipped with mouse and keyboard or
            // while typing.
            if (!PadOn) return;
            if (typing) return;

            // With scripted presses the real stick reads as 0, so the two input sources do not
            // mix.
            float d = PadPressed != null ? 0f : ZInput.GetJoyLeftStickY();
            // The repeat delay counts down in unscaled time, so it does not depend on the game's
            // time scale.
            if (_padDelay > 0f) _padDelay -= Time.unscaledDeltaTime;
            else
            {
                // Gehalten wandert die Liste Zeile fuer Zeile.
                bool down = Pressed("JoyDPadDown") || Pressed("JoyLStickDown") || (d > 0.5f && PadPressed == null),
                     up = Pressed("JoyDPadUp") || Pressed("JoyLStickUp") || (d < -0.5f && PadPressed == null);
                // Moves one row at a time and stops at either end of the list.
                if ((down || up) && _rows.Count > 0)
                {
                    int t = Mathf.Clamp(_sel + (down ? 1 : -1), 0, _rows.Count - 1);
                    if (t != _sel)
                    {
                        // Landing on NewOwn only highlights it, without calling Select, so passing
                        // over the row does not create a page; A does that.
                        if (_rows[t].Kind == Kind.NewOwn) { _sel = t; ShowSelected(); Highlight(); }
                        else Select(t);
                    }
                    // The 0.18-second delay starts after every move attempt, even at a list end,
                    // so a held stick steps about five rows per second.
                    _padDelay = 0.18f;
                }
            }

            // The tabs, X, the left trigger and Y call the same actions as the buttons; Y focuses
            // only an editable field.
            if (Pressed("JoyTabLeft")) PressTone(-1);
            if (Pressed("JoyTabRight")) PressTone(+1);
            if (Pressed("JoyButtonX")) PressReroll();
            if (Pressed("JoyLTrigger")) PressDiscard();
            if (Pressed("JoyButtonY") && !_field.readOnly) Focus();
            // A on NewOwn creates today's page through Select. On any other row it confirms, and
            // PressConfirm itself ignores non-draft rows.
            if (Pressed("JoyButtonA"))
            {
                var cur = _sel >= 0 && _sel < _rows.Count ? _rows[_sel] : null;
                if (cur != null && cur.Kind == Kind.NewOwn) Select(_sel); else PressConfirm();
            }

            // Der rechte Stick blaettert im Textfeld.
            float r = PadPressed != null ? 0f : ZInput.GetJoyRightStickY();
            if (Mathf.Abs(r) > 0.2f && _field.verticalScrollbar != null)
                _field.verticalScrollbar.value = Mathf.Clamp01(
                    _field.verticalScrollbar.value + r * Time.unscaledDeltaTime * 0.8f);
        }

        /// <summary>
        /// Recolors and scrolls like Select, but leaves out ShowSelected and Select's NewOwn
        /// handling.
        /// </summary>
        private static void Highlight()
        {
            for (int k = 0; k < _rows.Count; k++)
                if (_rows[k].Bg != null) _rows[k].Bg.color = k == _sel ? Selected : new Color(0f, 0f, 0f, 0f);
            Reveal(_sel);
        }

        /// <summary>Scrollt so weit, dass die Zeile sichtbar ist — mit Gamepad ist die Auswahl gerade Pflicht.</summary>
        private static void Reveal(int index)
        {
            // A negative index or a missing list leaves the scroll position unchanged.
            if (_list == null || index < 0) return;
            float view = _list.viewport.rect.height, total = _rows.Count * RowH;
            // Nothing is scrolled when all rows fit; the 0.5 absorbs rounding.
            if (total <= view + 0.5f) return;
            // Turns the normalized position, where 1 is the top, into a pixel offset. Example: 20
            // rows give 1080 against a 508-high view, so position 1 is offset 0. Index 12 spans
            // 648 to 702, past 508, so the offset becomes 194 and the position 1 - 194/572 ≈
            // 0.661.
            float top = (1f - _list.verticalNormalizedPosition) * (total - view);
            float row = index * RowH;
            if (row < top) top = row;
            else if (row + RowH > top + view) top = row + RowH - view;
            _list.verticalNormalizedPosition = 1f - Mathf.Clamp01(top / (total - view));
        }

        // --- Beschriftungen -----------------------------------------------------

        private static void Labels()
        {
            SetLabel(_confirm, Lang.T("fg_diary_confirm"));
            SetLabel(_discard, Lang.T("fg_diary_discard"));
            SetLabel(_reroll, Lang.T("fg_diary_reroll"));
            // Removes leading plus signs and spaces that the list wording may carry, for example
            // "+ New page" becomes "New page".
            SetLabel(_newOwn, Lang.T("fg_diary_new_own").TrimStart('+', ' '));
            SetLabel(_close, Lang.T("fg_diary_close"));
            SetLabel(_toneLeft, "<");
            SetLabel(_toneRight, ">");
        }

        private static void SetLabel(Button b, string s)
        {
            // A missing button or label text is skipped without error.
            var tmp = b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;
            if (tmp != null) tmp.text = s;
        }

        // --- Aufbau -------------------------------------------------------------

        private static void Build(InventoryGui gui)
        {
            // Called once from Open. MakeButton and MakeRow rely on _root, _heading and _field,
            // which this method creates before any list is filled.
            var go = new GameObject("FG_DiaryPanel", typeof(RectTransform));
            _root = (RectTransform)go.transform;
            // Neben dem Texteingabe-Panel des Spiels, sonst neben dem Inventar.
            Transform anchor = TextInput.instance != null && TextInput.instance.m_panel != null
                ? TextInput.instance.m_panel.transform.parent : null;
            // Without the game's text-input panel, the panel goes under the inventory's parent, or
            // under the inventory itself.
            if (anchor == null)
                anchor = gui.transform.parent != null ? gui.transform.parent : gui.transform;
            // Passing false keeps the local layout values, so the panel is a centered W by H
            // rectangle in the parent's space.
            _root.SetParent(anchor, false);
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = Vector2.zero;
            _root.sizeDelta = new Vector2(W, H);
            // Driver's Update runs only while this object is active, so Tick is idle whenever the
            // panel is hidden.
            go.AddComponent<Driver>();

            var bg = go.AddComponent<Image>();
            // Der Hintergrund uebernimmt das Holzpanel des Crafting-Fensters.
            var craft = Backdrop(gui.m_crafting);
            if (craft != null)
            {
                bg.sprite = craft.sprite; bg.type = craft.type; bg.color = craft.color;
                bg.material = craft.material; bg.pixelsPerUnitMultiplier = craft.pixelsPerUnitMultiplier;
            }
            else bg.color = new Color(0.17f, 0.13f, 0.12f, 0.95f);
            // The background receives pointer hits across the whole panel, including the gaps
            // between its parts.
            bg.raycastTarget = true;

            // Body text uses the recipe description font, and headings the recipe name font,
            // falling back to the description font.
            var bodyFont = gui.m_recipeDecription != null ? gui.m_recipeDecription.font : null;
            var headingFont = gui.m_recipeName != null ? gui.m_recipeName.font : bodyFont;
            // Fuer den Titel eine Norse-Schrift des Spiels, sonst die der Rezeptnamen.
            var titleFont = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                .FirstOrDefault(f => f != null && f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0) ?? headingFont;

            _title = Text(_root, titleFont, "title", new Vector2(M, -12f), new Vector2(W - 2 * M, 44f),
                34f, TextAlignmentOptions.Center, Orange);

            // Die Seiten: links das Verzeichnis, rechts der Text.
            var parchment = Parchment();
            // Both pages are fixed in size: the left is 330 by 528 and holds the scrollable list.
            var left = Page(_root, "left", new Vector2(M, -PageTop), new Vector2(ListW, PageH), parchment);
            _list = List(left, gui);

            _empty = Text(left, bodyFont, "empty", new Vector2(18f, -18f), new Vector2(ListW - 36f, 60f), 18f,
                TextAlignmentOptions.TopLeft, InkSoft);
            _empty.text = Lang.T("fg_diary_empty");

            // right0 is 24 + 330 + 18 = 372, so rightW is 1100 - 372 - 24 = 704.
            float right0 = M + ListW + 18f, rightW = W - right0 - M;
            var rightPage = Page(_root, "right", new Vector2(right0, -PageTop), new Vector2(rightW, PageH), parchment);

            // The heading's font size is M, which is 24.
            _heading = Text(rightPage, headingFont, "heading", new Vector2(28f, -16f),
                new Vector2(rightW - 56f, 34f), M, TextAlignmentOptions.Left, Ink);

            // Feine Linie unter der Ueberschrift — dieselbe Tinte, schwach.
            var rule = new GameObject("rule", typeof(RectTransform)).GetComponent<RectTransform>();
            rule.SetParent(rightPage, false);
            rule.anchorMin = rule.anchorMax = new Vector2(0f, 1f);
            rule.pivot = new Vector2(0f, 1f);
            // The rule starts at x 26 and is 704 - 48 - 4 = 652 wide, 2 units tall, just under the
            // heading.
            rule.anchoredPosition = new Vector2(M + 2, -54f);
            rule.sizeDelta = new Vector2(rightW - 2 * M - 4, 2f);
            rule.gameObject.AddComponent<Image>().color = new Color(Ink.r, Ink.g, Ink.b, 0.35f);

            // The field is 652 wide and 450 tall, starting 62 below the page top, so it ends 16
            // above the page bottom.
            _field = MakeField(rightPage, bodyFont, gui, new Vector2(26f, -62f), new Vector2(rightW - 52f, PageH - 78f));

            // Knoepfe unten: links Neue Seite und Schliessen, rechts Tonwahl, Neu wuerfeln, Verwerfen und OK.
            float by = -(PageTop + PageH + 12f), bh = 42f;
            // The button strip starts at y -(64 + 528 + 12) = -604 and is 42 tall. The new-page
            // button spans x 24 to about 217, and the close button starts at about 227.
            _newOwn = MakeButton(gui, "newOwn", new Vector2(M, by), new Vector2(193.00002f, bh));
            _newOwn.onClick.AddListener(PressNewOwn);
            _close = MakeButton(gui, "close", new Vector2(M + 193.00002f + 10f, by), new Vector2(127f, bh));
            _close.onClick.AddListener(Close);

            // The tone group starts at right0 and is 250 wide: the left arrow covers 0 to 40, the
            // label 44 to 206, and the right arrow 210 to 250.
            _toneBox = new GameObject("tone", typeof(RectTransform));
            var tb = (RectTransform)_toneBox.transform;
            tb.SetParent(_root, false);
            tb.anchorMin = tb.anchorMax = new Vector2(0f, 1f);
            tb.pivot = new Vector2(0f, 1f);
            tb.anchoredPosition = new Vector2(right0, by);
            tb.sizeDelta = new Vector2(250f, bh);
            _toneLeft = MakeButton(gui, "toneLeft", Vector2.zero, new Vector2(40f, bh), tb);
            _toneLeft.onClick.AddListener(() => PressTone(-1));
            _toneLabel = Text(tb, headingFont, "toneLabel", new Vector2(44f, -9f), new Vector2(162f, 26f),
                17f, TextAlignmentOptions.Center, Color.white);
            _toneRight = MakeButton(gui, "toneRight", new Vector2(210f, 0f), new Vector2(40f, bh), tb);
            _toneRight.onClick.AddListener(() => PressTone(+1));

            float bw = 132f;
            // Reroll sits at 372 + 262 = 634, discard at 1100 - 24 - 264 - 10 = 802, and confirm
            // at 1100 - 24 - 132 = 944, each 132 wide.
            _reroll = MakeButton(gui, "reroll", new Vector2(right0 + 262f, by), new Vector2(bw, bh));
            _reroll.onClick.AddListener(PressReroll);
            _discard = MakeButton(gui, "discard", new Vector2(W - M - 2 * bw - 10f, by), new Vector2(bw, bh));
            _discard.onClick.AddListener(PressDiscard);
            _confirm = MakeButton(gui, "confirm", new Vector2(W - M - bw, by), new Vector2(bw, bh));
            _confirm.onClick.AddListener(PressConfirm);

            // The hint line sits at -604 - 42 - 6 = -652 and is 22 tall, so it ends inside the
            // 700-high panel.
            _hint = Text(_root, bodyFont, "hint", new Vector2(M, by - bh - 6f), new Vector2(W - 2 * M, 22f),
                14f, TextAlignmentOptions.Center, new Color(0.85f, 0.8f, 0.72f, 1f));

            Labels();
            // The panel stays hidden until Open activates it.
            go.SetActive(false);
            var canvas = _root.GetComponentInParent<Canvas>(true);
            FeelGoodPlugin.Log.LogInfo($"[diary] panel under {Path(anchor)} (canvas {(canvas != null ? canvas.name + " " + canvas.renderMode : "none")}, scale {anchor.lossyScale.x:0.###})");
        }

        /// <summary>
        /// Builds a slash-separated path from the root of the hierarchy down to t, for example
        /// "a/b/c".
        /// </summary>
        private static string Path(Transform t)
            => t == null ? "" : (t.parent != null ? Path(t.parent) + "/" : "") + t.name;

        // --- Bausteine ---------------------------------------------------------

        private static GameObject MakeRow(RectTransform content, Row r, int i)
        {
            // Each row is stretched across the content width and placed at -i*RowH from the top.
            // It is RowH - 2 tall, which leaves a 2-unit gap to the next row.
            var go = new GameObject("row" + i, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(content, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -i * RowH);
            rt.sizeDelta = new Vector2(0f, RowH - 2f);
            r.Bg = go.AddComponent<Image>();
            r.Bg.color = new Color(0f, 0f, 0f, 0f);
            // Die Markierung der Auswahl ist Handarbeit, der Knopf selbst faerbt nichts.
            var pick = go.AddComponent<Button>();
            pick.transition = Selectable.Transition.None;
            var nav = pick.navigation; nav.mode = Navigation.Mode.None; pick.navigation = nav;
            int idx = i;
            pick.onClick.AddListener(() => Select(idx));

            // Die Zeile ohne Untertitel (NewOwn) sitzt mittig.
            var font = _heading.font;
            // NewOwn has no subtitle, so its single title line is moved down to sit centered (-14
            // instead of -5).
            bool paired = r.Kind != Kind.NewOwn;
            var title = Text(rt, font, "title", new Vector2(14f, paired ? -5f : -14f), new Vector2(-28f, 26f),
                r.Kind == Kind.NewOwn ? 18f : 20f, TextAlignmentOptions.Left,
                r.Kind == Kind.NewOwn ? new Color(0.55f, 0.27f, 0.07f, 1f) : Ink, true);
            title.text = RowTitle(r);
            if (paired)
            {
                var sub = Text(rt, _field.textComponent.font, "sub", new Vector2(14f, -29f), new Vector2(-28f, 20f),
                    14f, TextAlignmentOptions.Left, InkSoft, true);
                sub.text = RowSub(r);
                // Draft subtitles are set in italics, which sets them apart from written pages.
                if (r.Kind == Kind.Draft || r.Kind == Kind.OwnDraft) sub.fontStyle = FontStyles.Italic;
            }

            // Feine Linie unter jeder Zeile.
            var rule = new GameObject("rule", typeof(RectTransform)).GetComponent<RectTransform>();
            rule.SetParent(rt, false);
            rule.anchorMin = new Vector2(0f, 0f);
            rule.anchorMax = new Vector2(1f, 0f);
            rule.pivot = new Vector2(0.5f, 0f);
            // A 1-unit line along the bottom of the row, inset 12 on each side; it takes no
            // clicks.
            rule.offsetMin = new Vector2(12f, -1f);
            rule.offsetMax = new Vector2(-12f, 0f);
            var sep = rule.gameObject.AddComponent<Image>();
            sep.color = new Color(Ink.r, Ink.g, Ink.b, 0.18f);
            sep.raycastTarget = false;
            return go;
        }

        /// <summary>Eine Seite aus Pergament.</summary>
        private static RectTransform Page(RectTransform parent, string name, Vector2 pos, Vector2 size,
            Sprite parchment)
        {
            // Anchored at the parent's top-left corner. Without a parchment sprite, the page falls
            // back to a flat warm tint.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.sprite = parchment;
            img.type = Image.Type.Simple;
            img.color = parchment != null ? Color.white : new Color(0.86f, 0.78f, 0.62f, 1f);
            img.raycastTarget = true;
            return rt;
        }


        /// <summary>Die Seitenliste: ein scrollbares Fenster mit dem Schieber des Crafting-Panels.</summary>
        private static ScrollRect List(RectTransform page, InventoryGui gui)
        {
            // The viewport is inset 8 on the left, 20 on the right where the scrollbar sits, and
            // 10 at the top and bottom; RectMask2D clips rows outside it.
            var area = new GameObject("viewport", typeof(RectTransform));
            var viewport = (RectTransform)area.transform;
            viewport.SetParent(page, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(8f, 10f);
            viewport.offsetMax = new Vector2(-20f, -10f);
            area.AddComponent<RectMask2D>();
            area.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);   // Maske fuellt die Flaeche

            // The content is anchored to the top; Fill sets its height from the number of rows.
            var content = (RectTransform)new GameObject("content", typeof(RectTransform)).transform;
            content.SetParent(viewport, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            // The scroll component sits on the page itself. It is clamped at both ends and has no
            // inertia, so Reveal's positions hold exactly.
            var sr = page.gameObject.AddComponent<ScrollRect>();
            sr.viewport = viewport;
            sr.content = content;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 30f;
            sr.inertia = false;

            var bar = Bar(page, gui, 12f);
            if (bar != null)
            {
                sr.verticalScrollbar = bar;
                sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            }
            return sr;
        }

        /// <summary>Eine Kopie des Schiebers aus der Rezeptliste, am rechten Rand.</summary>
        private static Scrollbar Bar(RectTransform page, InventoryGui gui, float width)
        {
            // Without the recipe list's scrollbar, null is returned and the list or field has no
            // scrollbar.
            var src = gui.m_recipeListScroll;
            if (src == null) return null;
            var go = UnityEngine.Object.Instantiate(src.gameObject, page);
            go.name = "scrollbar";
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(-6f, 0f);
            // Stretched along the parent's right edge, 12 wide (the width argument), and 12
            // shorter at each end.
            rt.sizeDelta = new Vector2(width, -24f);
            var sb = go.GetComponent<Scrollbar>();
            // A fresh event drops the listeners copied from the recipe list, so the copy never
            // moves that list.
            sb.onValueChanged = new Scrollbar.ScrollEvent();
            // BottomToTop matches the scroll rect, where value 1 is the top.
            sb.direction = Scrollbar.Direction.BottomToTop;
            return sb;
        }

        /// <summary>
        /// Das Textblatt: ein GuiInputField des Spiels — bringt Eingabe, Caret und virtuelle
        /// Tastatur fuer PC, Deck und Controller mit.
        /// </summary>
        private static GuiInputField MakeField(RectTransform page, TMP_FontAsset font, InventoryGui gui,
            Vector2 pos, Vector2 size)
        {
            // The object stays inactive until it is fully set up. Because components added to an
            // inactive object are not enabled yet, the input field first runs with its viewport
            // and text component already assigned.
            var go = new GameObject("text", typeof(RectTransform));
            go.SetActive(false);
            var rt = (RectTransform)go.transform;
            rt.SetParent(page, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            // A transparent image gives the field a surface that receives clicks.
            go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            var area = new GameObject("area", typeof(RectTransform));
            var viewport = (RectTransform)area.transform;
            viewport.SetParent(rt, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(2f, 2f);
            // The right inset of 22 leaves room for the 12-wide scrollbar.
            viewport.offsetMax = new Vector2(-22f, -2f);
            area.AddComponent<RectMask2D>();

            var bodyGo = new GameObject("body", typeof(RectTransform));
            var body = (RectTransform)bodyGo.transform;
            body.SetParent(viewport, false);
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            body.offsetMin = Vector2.zero;
            body.offsetMax = Vector2.zero;
            var text = bodyGo.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.fontSize = 19f;
            text.lineSpacing = 6f;
            text.paragraphSpacing = 10f;   // die Absaetze heben sich ab
            text.color = Ink;
            // Rich text is off in both the text and the field, so typed angle brackets stay
            // visible as plain text.
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.alignment = TextAlignmentOptions.TopLeft;
            _fieldText = text;

            var input = go.AddComponent<GuiInputField>();
            input.textViewport = viewport;
            input.textComponent = text;
            input.lineType = TMP_InputField.LineType.MultiLineNewline;
            // The same 2000-character limit is applied again by the cleaning step in PressConfirm.
            input.characterLimit = DiaryItem.MaxChars;
            input.richText = false;
            // Escape and losing focus keep the typed text instead of restoring or clearing it.
            input.restoreOriginalTextOnEscape = false;
            input.resetOnDeActivation = false;
            input.caretColor = Ink;
            input.customCaretColor = true;
            input.caretWidth = 2;
            input.selectionColor = new Color(0.65f, 0.45f, 0.2f, 0.35f);
            input.scrollSensitivity = 3f;
            input.VirtualKeyboardOnActivate = true;   // Deck
            input.CaretOnGamepadUsage = true;         // Gamepad
            input.VirtualKeyboardTitle = "$fg_diary";
            // Keine automatische Navigation: das Buch steuert den Fokus selbst.
            var nav = input.navigation; nav.mode = Navigation.Mode.None; input.navigation = nav;

            var bar = Bar(rt, gui, 12f);
            if (bar != null) input.verticalScrollbar = bar;

            // This listener also fires when code sets the text, which is why ShowSelected raises
            // _refilling.
            input.onValueChanged.AddListener(OnEdit);
            go.SetActive(true);
            return input;
        }

        /// <summary>Das groesste sichtbare Holzpanel des Crafting-Fensters.</summary>
        private static Image Backdrop(RectTransform craft)
        {
            // Considers every image under the crafting panel, inactive ones included, whose sprite
            // name starts with "woodpanel", does not contain "mask" and has an alpha of at least
            // 0.5. The largest by area wins; null if none qualifies.
            Image best = null;
            float bestArea = 0f;
            foreach (var img in craft.GetComponentsInChildren<Image>(true))
            {
                if (img.sprite == null) continue;
                var n = img.sprite.name;
                if (!n.StartsWith("woodpanel")) continue;
                if (n.Contains("mask")) continue;
                if (img.color.a < 0.5f) continue;
                var area = img.rectTransform.rect.width * img.rectTransform.rect.height;
                if (area > bestArea) { bestArea = area; best = img; }
            }
            return best;
        }

        /// <summary>Ein Textfeld, oben links verankert oder ueber die Breite gestreckt.</summary>
        private static TMP_Text Text(RectTransform parent, TMP_FontAsset font, string name,
            Vector2 pos, Vector2 size, float fontSize, TextAlignmentOptions align, Color color,
            bool stretch = false)
        {
            // With stretch, the width follows the parent, and a negative size.x shrinks it.
            // Example: pos.x 14 with size.x -28 leaves 14 free on both sides.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            if (stretch)
            {
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = pos;
                rt.sizeDelta = size;
            }
            else
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = pos;
                rt.sizeDelta = size;
            }
            var tmp = go.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.color = color;
            tmp.fontSize = fontSize;
            tmp.alignment = align;
            tmp.richText = true;
            tmp.textWrappingMode = TextWrappingModes.Normal;   // Zeilen umbrechen
            // Text that does not fit is cut off with an ellipsis, and labels take no clicks.
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.raycastTarget = false;
            return tmp;
        }

        /// <summary>
        /// Ein Knopf als Kopie des Crafting-Knopfes; dessen Gamepad-Hinweise werden entfernt.
        /// </summary>
        private static Button MakeButton(InventoryGui gui, string name, Vector2 pos, Vector2 size,
            RectTransform parent = null)
        {
            // The parent defaults to _root, so it must be called after _root exists.
            var go = UnityEngine.Object.Instantiate(gui.m_craftButton.gameObject, parent != null ? parent : _root);
            go.name = name;
            go.SetActive(true);
            // Hides and destroys the gamepad hint components copied from the craft button.
            // DestroyImmediate removes them at once rather than at the end of the frame.
            foreach (var gp in go.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gp.m_hint != null) gp.m_hint.SetActive(false);
                UnityEngine.Object.DestroyImmediate(gp);
            }
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var b = go.GetComponent<Button>();
            // A fresh click event drops the craft button's listeners; callers add their own.
            b.onClick = new Button.ButtonClickedEvent();
            b.interactable = true;
            var nav = b.navigation; nav.mode = Navigation.Mode.None; b.navigation = nav;
            var tmp = go.GetComponentInChildren<TMP_Text>(true);
            // Labels stay on one line and may run over the button edge instead of wrapping.
            if (tmp != null) { tmp.textWrappingMode = TextWrappingModes.NoWrap; tmp.overflowMode = TextOverflowModes.Overflow; }
            return b;
        }

        /// <summary>Eine erzeugte Pergament-Textur: warmer Grund mit Rauschen, vereinzelten
        /// Flecken und abgedunkelten Raendern. Null, wenn das Erzeugen fehlschlaegt.</summary>
        private static Sprite Parchment()
        {
            // Builds a 512x512 texture with mipmaps once per Build. The fixed seed 7 gives the
            // same paper every time.
            try
            {
                var tex = new Texture2D(512, 512, TextureFormat.RGBA32, true, false)
                    { name = "fg_diary_parchment", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, hideFlags = HideFlags.DontUnloadUnusedAsset };
                var px = new Color[512 * 512];
                var rng = new System.Random(7); var noiseRow = new float[512];
                for (int j = 0; j < 512; j++) noiseRow[j] = (float)rng.NextDouble();
                for (int y = 0; y < 512; y++)
                for (int x = 0; x < 512; x++)
                {
                    float u = (x + 0.5f) / 512f, v = (y + 0.5f) / 512f;
                    // Three noise layers with weights 0.55, 0.30 and 0.15 add up to a value
                    // between 0 and about 1.
                    float n = Mathf.PerlinNoise(u * 6f, v * 6f) * 0.55f
                            + Mathf.PerlinNoise(u * 23f + 7f, v * 23f + 3f) * 0.30f
                            + Mathf.PerlinNoise(u * 90f, v * 90f) * 0.15f;
                    // Vereinzelte dunkle Flecken.
                    float speck = noiseRow[((y * 7 + (int)(Mathf.PerlinNoise(u * 3f, v * 40f) * 40f)) % 512)] > 0.985f ? -0.05f : 0f;
                    // Zu den Raendern hin dunkler.
                    float distX = Mathf.Min(u, 1f - u), distY = Mathf.Min(v, 1f - v);
                    // Darkening starts within 0.07 of an edge, about 36 pixels. Example: u = 0.035
                    // gives vig 0.5, so 0.25 * 0.28 = 0.07 less shade.
                    float vig = Mathf.Clamp01(1f - Mathf.Min(distX, distY) / 0.07f);
                    // Example: n = 0.5 with no speck and no edge gives shade 0.94, so the color is
                    // about (0.874, 0.799, 0.649).
                    float shade = 0.94f + (n - 0.5f) * 0.12f + speck - vig * vig * 0.28f;
                    px[y * 512 + x] = new Color(0.93f * shade, 0.85f * shade, 0.69f * shade, 1f);
                }
                // Builds the mipmaps and drops the CPU-side pixel copy, so the texture can no
                // longer be read back.
                tex.SetPixels(px); tex.Apply(true, true);
                // 100 pixels per unit with a full-rectangle mesh.
                return Sprite.Create(tex, new Rect(0, 0, 512, 512),
                    new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            }
            catch (Exception e)
            {
                // On failure the panel falls back to flat tinted pages.
                FeelGoodPlugin.Log.LogWarning("Diary parchment: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Lives on the panel root and gives the static code a per-frame call.
        /// </summary>
        private sealed class Driver : MonoBehaviour
        {
            private void Update() => Tick();
        }

        /// <summary>
        /// While the diary is open, TextInput.IsVisible always reports true, so any game code
        /// asking it treats the diary like an open text input.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), "IsVisible")]
        private static class BlockGameInput
        {
            private static void Postfix(ref bool __result) { if (_open) __result = true; }
        }

        // Solange das Buch offen ist, laeuft das Update des Inventars nicht.
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        private static class BlockInventory
        {
            /// <summary>
            /// Skips InventoryGui.Update while the diary is open, but still counts m_hiddenFrames
            /// up whenever the animator's "visible" flag is false.
            /// </summary>
            private static bool Prefix(InventoryGui __instance)
            {
                if (!_open) return true;
                if (!__instance.m_animator.GetBool("visible")) __instance.m_hiddenFrames++;
                return false;
            }
        }

        /// <summary>
        /// Connects DiaryWriter to the game. German is true only when "German" is the selected
        /// language, Localize returns the token unchanged when no localization exists, and the name
        /// is empty without a local player.
        /// </summary>
        internal sealed class GameLang : IDiaryLang
        {
            public bool German => Localization.instance != null
                && Localization.instance.GetSelectedLanguage() == "German";
            public string Localize(string token)
                => Localization.instance != null ? Localization.instance.Localize(token) : token;
            public string PlayerName => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
        }
    }
}
