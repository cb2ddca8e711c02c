/*
 * Adds an export button to the match screen and, when it is pressed, runs a tick-driven state
 * machine that reads the visible UI Toolkit tree. It reads the match events list by scrolling it
 * from top to bottom, the team comparison rows, and each statistics tab's streamed table. Start
 * picks the entry state, and Tick advances one state per call once _wait has counted down. Every
 * path ends in Write, which saves a CSV and a JSON file and stores the JSON in a zip as
 * stats.json. All progress lives in static fields, so only one export runs at a time, and Fin
 * returns the machine to idle. Lookups go by element names and USS classes, so an element that is
 * not found makes its step skip or yield nothing.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;

namespace MatchTablets
{
    /// Informe del partido (estilo Live Table Assistant). Pulsa EXPORTAR CSV en el
    /// informe del partido (FM_UM_MatchDetailsView) y recorre sus STATS FLYOUT 
    /// (KeyStatistics, Passing, Attacking, Defending, Goalkeeping, SetPieces).
    /// Por cada una guarda la cabecera y todas las filas del DATAGRID (el mismo
    /// StreamedTable del juego) recorriendolo con el scroll. Todo va a un unico CSV.
    public static class MatchReport
    {
        /// <summary>
        /// Log source used by every step; the per-tab, per-row and per-event counts logged here are
        /// the main record of what a run actually read.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLReport");
        /// <summary>
        /// Name given to every inserted button; EnsureButton searches for it so that a container
        /// never gets a second button.
        /// </summary>
        private const string BtnName = "ml-report-csv";

        // ---------------- estado maquina ----------------
        private static int _state;                 // 0 idle
        /// <summary>
        /// Number of Tick calls to skip before the current state acts. Tick tests _wait-- &gt; 0,
        /// so a value of 2 skips two calls and acts on the third. A state that sets no new wait
        /// leaves it at -1, which acts on the very next call. States: 10 opening the events card,
        /// 12 and 13 reading events, 11 moving to the report tile, 3 to 6 reading stats tabs.
        /// </summary>
        private static int _wait;
        /// <summary>
        /// Element names of the tab buttons inside the report tile, visited in this order; _tabIdx
        /// indexes this array, and NextTab calls Write once the index passes the end.
        /// </summary>
        private static readonly string[] TabIds = new string[] { "KeyStatistics", "Passing", "Attacking", "Defending", "Goalkeeping", "SetPieces" };
        private static int _tabIdx;
        /// <summary>
        /// Scroll steps taken on the current stats tab; state 5 ends the tab once this exceeds 100,
        /// so a table whose end is never reached still finishes.
        /// </summary>
        private static int _steps;
        /// <summary>
        /// Visible report tile chosen in Start; null means there are no stats tabs to read, and
        /// state 11 then writes at once.
        /// </summary>
        private static VisualElement _tile;
        /// <summary>
        /// Virtualised scroll view of the current tab's table, looked up again for each tab in
        /// state 4.
        /// </summary>
        private static ScrollView _sv;
        /// <summary>
        /// Offset the table had before reading began; FinishTab puts it back.
        /// </summary>
        private static float _origY;
        /// <summary>
        /// Unscaled time after which an idle machine restores the button's label; Fin sets it five
        /// seconds ahead, and zero means nothing is pending.
        /// </summary>
        private static float _reset;
        /// <summary>
        /// True only when Start opened the events card itself by clicking a title; it makes the end
        /// of the events read press the card's control element.
        /// </summary>
        private static bool _opened;
        /// <summary>
        /// Poll count for state 10; the eleventh poll gives up on the events card.
        /// </summary>
        private static int _tries;
        /// <summary>
        /// Scroll steps of the events list; state 12 stops scrolling when this reaches 100.
        /// </summary>
        private static int _evSteps;
        /// <summary>
        /// Scroll view of the events list. Null tells state 12 that it has not been located yet, so
        /// the first pass looks it up and scrolls it to the top.
        /// </summary>
        private static ScrollView _esv;

        /// <summary>
        /// One stats tab: its id from TabIds, the label on its button, its column headers, and its
        /// rows keyed by vertical position in the scrolled content, so the sorted keys give the
        /// table's top-to-bottom order.
        /// </summary>
        private class TabData { public string Id; public string Label; public List<string> Headers = new List<string>(); public SortedDictionary<int, List<string>> Rows = new SortedDictionary<int, List<string>>(); }
        /// <summary>
        /// Tabs that produced at least one row, in TabIds order; Write emits exactly these.
        /// </summary>
        private static readonly List<TabData> _tabs = new List<TabData>();
        /// <summary>
        /// Button that started the current run; its text shows progress and then the final status.
        /// </summary>
        private static Button _btn;
        /// <summary>
        /// Tab being read from state 3 until FinishTab; CollectRows writes into its Rows.
        /// </summary>
        private static TabData _cur;

        // ---------------- utilidades UITK ----------------
        private static VisualElement Root()
        {
            // Returns the root of the first UIDocument named MainUIDocument whose root exists, or
            // null when there is none; every search starts from here.
            foreach (UIDocument d in UnityEngine.Object.FindObjectsOfType<UIDocument>())
                if (d.rootVisualElement != null && d.name == "MainUIDocument") return d.rootVisualElement;
            return null;
        }

        /// <summary>
        /// Depth-first search that collects every element named n, including ones nested inside
        /// another match.
        /// </summary>
        private static void FindAll(VisualElement e, string n, List<VisualElement> res)
        {
            if (e.name == n) res.Add(e);
            for (int i = 0; i < e.childCount; i++) FindAll(e[i], n, res);
        }

        /// <summary>
        /// Pre-order search that returns the first element named n, e itself included, or null.
        /// </summary>
        private static VisualElement FindName(VisualElement e, string n)
        {
            if (e.name == n) return e;
            for (int i = 0; i < e.childCount; i++)
            {
                VisualElement f = FindName(e[i], n);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// An element counts as shown when neither it nor any ancestor has display None and its
        /// world bounds exceed one pixel in both directions. This also excludes zero-size elements
        /// that are still in the tree.
        /// </summary>
        private static bool Shown(VisualElement e)
        {
            for (VisualElement c = e; c != null; c = c.parent)
                if (c.resolvedStyle.display == DisplayStyle.None) return false;
            return e.worldBound.width > 1f && e.worldBound.height > 1f;
        }

        /// <summary>
        /// Returns the text of a TextElement, or null when the element is another type, its text is
        /// empty, or the cast throws.
        /// </summary>
        private static string TextOf(VisualElement e)
        {
            try
            {
                TextElement t = e.TryCast<TextElement>();
                if (t != null && !string.IsNullOrEmpty(t.text)) return t.text;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Removes anything between angle brackets, such as rich-text tags, and turns line breaks
        /// into spaces so that a value stays on one CSV line; for example "&lt;b&gt;12&lt;/b&gt;\n
        /// shots" becomes "12  shots".
        /// </summary>
        private static string Clean(string s)
        {
            s = Regex.Replace(s, "<[^>]*>", "");
            return s.Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Pre-order walk that adds each element's cleaned, non-empty text, so a parent's text
        /// comes before its children's. With skipHidden, an element with display None is skipped
        /// together with its whole subtree; ancestors above e are not checked.
        /// </summary>
        private static void Texts(VisualElement e, List<string> res, bool skipHidden)
        {
            if (skipHidden && e.resolvedStyle.display == DisplayStyle.None) return;
            string t = TextOf(e);
            if (t != null)
            {
                t = Clean(t);
                if (t.Length > 0) res.Add(t);
            }
            for (int i = 0; i < e.childCount; i++) Texts(e[i], res, skipHidden);
        }

        /// <summary>
        /// Collects elements that carry the USS class cls. With stopAtMatch, the descendants of a
        /// match are not searched, so nested elements of the same class are not counted twice.
        /// </summary>
        private static void Collect(VisualElement e, string cls, List<VisualElement> res, bool stopAtMatch)
        {
            if (e.ClassListContains(cls))
            {
                res.Add(e);
                if (stopAtMatch) return;
            }
            for (int i = 0; i < e.childCount; i++) Collect(e[i], cls, res, stopAtMatch);
        }

        /// <summary>
        /// Finds the first ScrollView in pre-order that carries the virtualised-list scroll-view
        /// class; both the stats tables and the events list are scrolled through it.
        /// </summary>
        private static ScrollView FindScroll(VisualElement e)
        {
            ScrollView s = e.TryCast<ScrollView>();
            if (s != null && e.ClassListContains("virtualised-list__scroll-view")) return s;
            for (int i = 0; i < e.childCount; i++)
            {
                ScrollView f = FindScroll(e[i]);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Activates a game button through Submit. Any other element is only logged, and the caller
        /// carries on as if it had been pressed.
        /// </summary>
        private static void Press(VisualElement e)
        {
            SIButton b = e.TryCast<SIButton>();
            if (b != null) { b.Submit(); return; }
            Log.LogWarning("no es SIButton: " + e.name);
        }

        // ---------------- boton ----------------

        /// Inserta el boton junto al titulo del registro de eventos (MatchEventsCard)
        /// y al informe del equipo (PlayerStatsExpanded) mientras esten visibles.
        public static void EnsureButton()
        {
            // Nothing is inserted until the main document exists.
            VisualElement root = Root();
            if (root == null) return;
            List<VisualElement> found = new List<VisualElement>();

            // Events card: the button goes first in its TitleHeader, or at the end of the card
            // when there is no header. The deep search for BtnName keeps it to one button per
            // card.
            VisualElement mec = FindName(root, "MatchEventsCard");
            if (mec != null && Shown(mec) && FindName(mec, BtnName) == null)
            {
                Button b = new Button();
                b.name = BtnName;
                b.text = "Exportar CSV";
                b.AddToClassList("buttons-button-base-default");
                b.AddToClassList("button-size-medium");
                b.style.marginRight = 12f;
                b.style.alignSelf = Align.Center;
                // Each button passes itself to Start, so progress text appears on the button that
                // was clicked.
                b.clickable.clicked += new System.Action(() => Start(b));
                VisualElement th = FindName(mec, "TitleHeader");
                if (th != null) th.Insert(0, b);
                else mec.Add(b);
                Log.LogInfo("Boton Exportar CSV insertado en Encuentros");
            }

            // Every visible report tile gets its own button in its TabButtons row; only direct
            // children of that row are checked for an existing one.
            FindAll(root, "PlayerStatsExpanded", found);
            foreach (VisualElement ex in found)
            {
                if (!Shown(ex)) continue;
                VisualElement tb = FindName(ex, "TabButtons");
                if (tb == null) continue;
                bool have = false;
                for (int i = 0; i < tb.childCount; i++)
                    if (tb[i].name == BtnName) { have = true; break; }
                if (have) continue;
                Button btn = new Button();
                btn.name = BtnName;
                btn.text = "Exportar CSV";
                btn.AddToClassList("buttons-button-base-default");
                btn.AddToClassList("button-size-medium");
                btn.style.marginLeft = 12f;
                btn.style.alignSelf = Align.Center;
                btn.clickable.clicked += new System.Action(() => Start(btn));
                tb.Add(btn);
                Log.LogInfo("Boton Exportar CSV insertado en el informe del partido");
            }
        }

        // ---------------- inicio / fin ----------------
        private static void Start(Button b)
        {
            // A press while a run is in progress is ignored.
            if (_state != 0) return;
            _btn = b;
            try
            {
                VisualElement root = Root();
                // informe del partido visible?
                List<VisualElement> found = new List<VisualElement>();
                FindAll(root, "PlayerStatsExpanded", found);
                _tile = null;
                // The first visible report tile becomes the source of the stats tabs; with none,
                // the tab states are never entered.
                foreach (VisualElement ex in found) if (Shown(ex)) { _tile = ex; break; }
                // Team names and comparison rows are taken immediately from what is on screen at
                // the moment of the press.
                ScrapeTeam(root);
                _opened = false;
                // Per-run event and header buffers are reset; _evSeen holds the
                // minute|player|icons keys already accepted.
                _head = new List<string>(); _evAcc.Clear(); _evSeen.Clear(); _esv = null;
                _events = new List<Ev>();
                VisualElement mec = FindName(root, "MatchEventsCard");
                // Events card already open: read it by scrolling, starting in state 12 after two
                // skipped ticks.
                if (mec != null && Shown(mec))
                {
                    _tabs.Clear(); _tabIdx = 0; _sv = null;
                    _state = 12; _wait = 2; _tries = 0;
                    if (_btn != null) _btn.text = "Leyendo...";
                    return;
                }
                // Otherwise, keep the events visible right now, then try to open the card through
                // a visible title containing "encuentros"; state 10 waits 20 ticks before polling
                // for the card.
                _events = ScrapeEvents(root);
                VisualElement th = FindTitle(root, "encuentros");
                if (th != null && ClickAny(th))
                {
                    _tabs.Clear(); _tabIdx = 0; _sv = null;
                    _opened = true;
                    _state = 10; _wait = 20; _tries = 0;
                    if (_btn != null) _btn.text = "Leyendo...";
                    return;
                }
                // With no card and no report tile, whatever has been gathered is written at once.
                if (_tile == null) { _tabs.Clear(); if (_btn != null) _btn.text = "Leyendo..."; Write(); return; }
            }
            catch (System.Exception ex) { Log.LogError(ex.ToString()); Fin("ERROR"); return; }
            try
            {
                // Only the report tile is available, so reading goes straight to the first stats
                // tab.
                _tabs.Clear(); _tabIdx = 0; _sv = null;
                _state = 3; _wait = 0;
                if (_btn != null) _btn.text = "Leyendo...";
            }
            catch (System.Exception ex) { Log.LogError(ex.ToString()); Fin("ERROR"); }
        }

        // ---------------- maquina ----------------
        public static void Tick()
        {
            // While idle, only the delayed reset of the button text runs.
            if (_state == 0)
            {
                if (_reset > 0f && UnityEngine.Time.unscaledTime > _reset)
                {
                    _reset = 0f;
                    if (_btn != null) _btn.text = "Exportar CSV";
                }
                return;
            }
            try
            {
                // A state acts only after its wait has counted down.
                if (_wait-- > 0) return;

                // --- abrir Encuentros ---
                if (_state == 10)
                {
                    VisualElement root = Root();
                    VisualElement m = root != null ? FindName(root, "MatchEventsCard") : null;
                    // Once the card is shown, reading starts. Otherwise it polls again after ten
                    // skipped ticks, and after ten failed polls it moves on with the events Start
                    // already collected.
                    if (m != null && Shown(m)) { _state = 12; _wait = 2; _tries = 0; return; }
                    if (++_tries > 10) { Log.LogWarning("Encuentros no se abrio"); _state = 11; _wait = 0; return; }
                    _wait = 10;
                    return;
                }

                // --- leer la lista de Encuentros (recorrido por el scroll) ---
                if (_state == 12 || _state == 13)   // 12 recorriendo, 13 ultima pasada al final
                {
                    VisualElement root = Root();
                    VisualElement m = root != null ? FindName(root, "MatchEventsCard") : null;
                    // If the card disappears mid-read, the events gathered so far are kept and the
                    // run moves on.
                    if (m == null || !Shown(m)) { _state = 11; _wait = 0; return; }
                    if (_esv == null)
                    {
                        // First pass: locate the list's scroll view, scroll it to the top and wait
                        // four ticks for the rows to rebuild. Without a scroll view, the list is
                        // read once in this same call.
                        _esv = FindScroll(m);
                        if (_esv != null) _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, 0f);
                        _evSteps = 0; _wait = 4;
                        if (_esv != null) return;
                    }
                    // The TeamsBlock texts are read only once per run into _head.
                    if (_head.Count == 0)
                    {
                        VisualElement tb = FindName(m, "TeamsBlock");
                        if (tb != null) Texts(tb, _head, true);
                    }
                    // When _head's second entry is not a score, named score elements are tried
                    // instead.
                    if (!HasScore()) FillScoreFallback();
                    // Rows come from the streamed list items, with the IncidentTime-based reader
                    // as a second try on the card. Because the same rows are seen again after each
                    // scroll, an event is added only on the first sight of its minute|player|icons
                    // key.
                    List<Ev> got = ScrapeList(m);
                    if (got.Count == 0) got = ScrapeEvents(m);
                    foreach (Ev e in got)
                        if (_evSeen.Add(e.Min + "|" + e.P1 + "|" + e.Iconos)) _evAcc.Add(e);
                    bool finish = true;
                    // Each step scrolls by 70% of the viewport height, at least 40, and never
                    // beyond the scroll range. For example, a viewport of 300 over content of 1000
                    // gives a range of 700 and offsets 210, 420, 630 and 700. At the end, state 13
                    // pushes the offset past the end and reads once more after five ticks; 100
                    // steps also end the scroll.
                    if (_esv != null && _state == 12 && ++_evSteps < 100)
                    {
                        float vp = _esv.contentViewport.layout.height;
                        float sr = Math.Max(0f, _esv.contentContainer.layout.height - vp);
                        float off = _esv.scrollOffset.y;
                        if (off < sr - 1f)
                        {
                            _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, Math.Min(sr, off + Math.Max(40f, vp * 0.7f)));
                            _wait = 3; finish = false;
                        }
                        else { _state = 13; _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, sr + 2000f); _wait = 5; finish = false; }
                    }
                    if (!finish) return;
                    // Events are ordered by the first number in their minute text, so "45+2'"
                    // sorts as 45.
                    _evAcc.Sort((x, y) => ParseMin(x.Min).CompareTo(ParseMin(y.Min)));
                    _events = new List<Ev>(_evAcc);
                    Log.LogInfo("Encuentros leidos: " + _events.Count + " eventos");
                    // The list is scrolled back to the top, and any failure doing so is ignored.
                    if (_esv != null) { try { _esv.scrollOffset = new Vector2(_esv.scrollOffset.x, 0f); } catch { } }
                    if (_opened)
                    {
                        // Only when this run opened the card: press the element named
                        // buttons-controls-pc-default inside it, if present.
                        VisualElement ctrl = FindName(m, "buttons-controls-pc-default");
                        if (ctrl != null) Press(ctrl);
                    }
                    // Fifteen ticks pass before the report tile is handled.
                    _state = 11; _wait = 15;
                    return;
                }

                // --- el informe del equipo ---
                if (_state == 11)
                {
                    // No report tile: write the events and team data now.
                    if (_tile == null) { Write(); return; }
                    _tabs.Clear(); _tabIdx = 0; _sv = null;
                    _state = 3; _wait = 0;
                    return;
                }


                // --- pestaña ---
                if (_state == 3)
                {
                    // A tab whose button is missing is skipped. Otherwise the button is pressed,
                    // the tab is labelled with the button's first text (or its id), and eight
                    // ticks are left for the table to switch.
                    VisualElement b = FindName(_tile, TabIds[_tabIdx]);
                    if (b == null) { NextTab(); return; }
                    Press(b);
                    _cur = new TabData { Id = TabIds[_tabIdx] };
                    List<string> nm = new List<string>();
                    Texts(b, nm, false);
                    _cur.Label = nm.Count > 0 ? nm[0] : TabIds[_tabIdx];
                    _state = 4; _wait = 8;
                    return;
                }

                // --- cabeceras y scroll arriba ---
                if (_state == 4)
                {
                    // The scroll view and headers are read after the switch; the current offset is
                    // saved and the table is scrolled to the top, with four ticks for the rows to
                    // rebuild.
                    _sv = FindScroll(_tile);
                    _cur.Headers = ReadHeaders();
                    if (_sv != null) { _origY = _sv.scrollOffset.y; _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, 0f); }
                    _steps = 0;
                    _state = 5; _wait = 4;
                    return;
                }

                // --- recoger y avanzar ---
                if (_state == 5 || _state == 6)
                {
                    // Visible rows are read before every scroll, so a table that fits without
                    // scrolling is still read once; without a scroll view, that single read ends
                    // the tab.
                    CollectRows();
                    if (_sv == null) { FinishTab(); return; }
                    float vp = _sv.contentViewport.layout.height;
                    float sr = Math.Max(0f, _sv.contentContainer.layout.height - vp);
                    float off = _sv.scrollOffset.y;
                    _steps++;
                    // State 6 is the read taken after the final overshoot; more than 100 steps
                    // also ends the tab, so at most 101 reads are made.
                    if (_state == 6 || _steps > 100) { FinishTab(); return; }
                    // At the end of the range, the offset is pushed past it and one last read
                    // follows five ticks later. Otherwise the table advances by the same step rule
                    // as the events list.
                    if (off >= sr - 1f)
                    {
                        _state = 6;
                        _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, sr + 2000f);
                        _wait = 5;
                        return;
                    }
                    _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, Math.Min(sr, off + Math.Max(40f, vp * 0.7f)));
                    _wait = 3;
                    return;
                }
            }
            catch (System.Exception ex) { Log.LogError(ex.ToString()); Fin("ERROR"); }
        }

        /// <summary>
        /// Restores the saved offset, ignoring failures, keeps the tab only if it produced rows,
        /// and moves on.
        /// </summary>
        private static void FinishTab()
        {
            if (_sv != null) { try { _sv.scrollOffset = new Vector2(_sv.scrollOffset.x, _origY); } catch { } }
            Log.LogInfo("pestaña " + _cur.Id + " (" + _cur.Label + "): " + _cur.Headers.Count + " cabeceras, " + _cur.Rows.Count + " filas");
            if (_cur.Rows.Count > 0) _tabs.Add(_cur);
            NextTab();
        }

        /// <summary>
        /// After the last tab, Write ends the run; otherwise state 3 presses the next tab on the
        /// following tick.
        /// </summary>
        private static void NextTab()
        {
            _tabIdx++;
            if (_tabIdx >= TabIds.Length) { Write(); return; }
            _state = 3; _wait = 0;
        }

        /// <summary>
        /// One entry per header cell of the tile: the cell's first text, or an empty string when it
        /// has none, so headers keep their column positions.
        /// </summary>
        private static List<string> ReadHeaders()
        {
            List<string> res = new List<string>();
            List<VisualElement> hs = new List<VisualElement>();
            Collect(_tile, "streamed-table__header", hs, true);
            foreach (VisualElement h in hs)
            {
                List<string> t = new List<string>();
                Texts(h, t, false);
                res.Add(t.Count > 0 ? t[0] : "");
            }
            return res;
        }

        /// <summary>
        /// Reads each visible row directly under the element named View. A row's cells are found
        /// without nesting, and each cell's texts are joined with spaces; a row whose cells are all
        /// empty is skipped.
        /// </summary>
        private static void CollectRows()
        {
            VisualElement view = FindName(_tile, "View");
            if (view == null) return;
            float vy = (_sv != null) ? _sv.contentViewport.worldBound.y : 0f;
            float off = (_sv != null) ? _sv.scrollOffset.y : 0f;
            for (int i = 0; i < view.childCount; i++)
            {
                VisualElement row = view[i];
                if (!row.ClassListContains("streamed-table__row")) continue;
                if (row.resolvedStyle.display == DisplayStyle.None) continue;
                List<VisualElement> cells = new List<VisualElement>();
                Collect(row, "streamed-table__cell", cells, true);
                if (cells.Count == 0) continue;
                List<string> vals = new List<string>();
                foreach (VisualElement c in cells)
                {
                    List<string> t = new List<string>();
                    Texts(c, t, true);
                    vals.Add(string.Join(" ", t));
                }
                bool any = false;
                foreach (string v in vals) if (v.Length > 0) { any = true; break; }
                if (!any) continue;
                // The key is the row's top within the scrolled content. With the viewport top at
                // 200, a row at 260 and an offset of 420, the key is 480; at an offset of 630 the
                // same row sits at 50, which again gives 480. A row read again therefore
                // overwrites its own entry instead of duplicating it.
                int key = (int)Math.Round((row.worldBound.y - vy) + off);
                _cur.Rows[key] = vals;
            }
        }


        // ---------------- eventos del partido por iconos ----------------
        private class Ev { public string Min; public string P1; public string P2; public string Lado; public string Iconos; }
        /// <summary>
        /// Events that Write emits. After the events card has been read, this is replaced by the
        /// accumulated list; otherwise it keeps the result of ScrapeEvents from Start.
        /// </summary>
        private static List<Ev> _events = new List<Ev>();

        // --- Encuentros: recorrido ciclico por el scroll ---

        private static List<Ev> _evAcc = new List<Ev>();
        /// <summary>
        /// Minute|player|icons keys of the events already added to _evAcc during the scrolled read.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _evSeen = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Like FindAll, but keeps only shown matches; the children of a match that is not shown
        /// are still searched.
        /// </summary>
        private static void FindShown(VisualElement e, string n, List<VisualElement> res)
        {
            if (e.name == n && Shown(e)) res.Add(e);
            for (int i = 0; i < e.childCount; i++) FindShown(e[i], n, res);
        }

        /// Iconos del evento: clases game-concepts-* (incluido fa-*) del arbol de la fila.
        private static void IconClasses(VisualElement e, List<string> res)
        {
            // Adds each game-concepts- class found on the element and all its descendants, once
            // each, in the order found. A failure reading one element's classes is ignored, and
            // its children are still walked.
            try
            {
                Il2CppSystem.Collections.Generic.List<string> cs = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
                for (int k = 0; k < cs.Count; k++)
                {
                    if (cs[k].StartsWith("game-concepts-") && !res.Contains(cs[k])) res.Add(cs[k]);
                }
            }
            catch { }
            for (int k = 0; k < e.childCount; k++) IconClasses(e[k], res);
        }

        /// <summary>
        /// Builds events from IncidentTime elements. Each time element's row is its nearest
        /// ancestor that contains a Player1Name element. Events are deduplicated by
        /// minute|player|icons and sorted by minute.
        /// </summary>
        private static List<Ev> ScrapeEvents(VisualElement root)
        {
            List<Ev> res = new List<Ev>();
            HashSet<string> seen = new HashSet<string>();
            List<VisualElement> tms = new List<VisualElement>();
            FindShown(root, "IncidentTime", tms);
            List<VisualElement> all = new List<VisualElement>();
            FindAll(root, "IncidentTime", all);
            Log.LogInfo("ScrapeEvents: IncidentTime total=" + all.Count + " visibles=" + tms.Count);
            // When no time element passes Shown, those with no ancestor set to display None are
            // accepted whatever their size.
            if (tms.Count == 0)
            {
                foreach (VisualElement x in all)
                {
                    bool shown = true;
                    for (VisualElement p = x; p != null; p = p.parent)
                        if (p.resolvedStyle.display == DisplayStyle.None) { shown = false; break; }
                    if (shown) tms.Add(x);
                }
            }
            foreach (VisualElement t in tms)
            {
                VisualElement row = t.parent;
                while (row != null && FindName(row, "Player1Name") == null) row = row.parent;
                // A time element with no ancestor containing Player1Name is skipped.
                if (row == null) continue;
                List<string> tt = new List<string>(); Texts(t, tt, false);
                string min = tt.Count > 0 ? tt[0] : "";
                VisualElement p1e = FindName(row, "Player1Name");
                VisualElement p2e = FindName(row, "Player2Name");
                List<string> p1 = new List<string>(); if (p1e != null) Texts(p1e, p1, false);
                // The related player is taken only when that element is shown.
                List<string> p2 = new List<string>(); if (p2e != null && Shown(p2e)) Texts(p2e, p2, false);
                List<string> ic = new List<string>(); IconClasses(row, ic);
                // Side is V when the time element's parent has row-direction-inverted, otherwise
                // L.
                string side = (t.parent != null && t.parent.ClassListContains("row-direction-inverted")) ? "V" : "L";
                Ev ev = new Ev { Min = min, P1 = p1.Count > 0 ? p1[0] : "", P2 = p2.Count > 0 ? p2[0] : "", Iconos = string.Join(" ", ic), Lado = side };
                string key = ev.Min + "|" + ev.P1 + "|" + ev.Iconos;
                if (seen.Add(key)) res.Add(ev);
            }
            res.Sort((x, y) => ParseMin(x.Min).CompareTo(ParseMin(y.Min)));
            return res;
        }

        /// <summary>
        /// Decomposes accents, then keeps only lower-cased letters and digits without combining
        /// marks; for example, "São Paulo" becomes "saopaulo".
        /// </summary>
        private static string Norm(string x)
        {
            string d = (x ?? "").Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in d)
                if (char.IsLetterOrDigit(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        // --- Marcador: respaldo por nombre de los datos (IsMatch.Score) ---
        private static readonly Regex ScoreRx = new Regex(@"^\s*\d+\s*[-–—:]\s*\d+\s*$");
        /// <summary>
        /// True when _head's second entry is a bare score such as "2 - 1" or "3:0"; "2-1 (p)" does
        /// not match.
        /// </summary>
        private static bool HasScore() { return _head.Count >= 2 && ScoreRx.IsMatch(_head[1] ?? ""); }
        /// <summary>
        /// Looks for score text first in the element named IsMatch, then in one named Score, and
        /// accepts only text that ScoreRx matches. Errors are logged and not rethrown.
        /// </summary>
        private static void FillScoreFallback()
        {
            try
            {
                VisualElement r = Root();
                if (r == null) return;
                string score = null;
                VisualElement im = FindName(r, "IsMatch");
                if (im != null)
                {
                    string t = TextOf(im);
                    if (t != null) { t = Clean(t); if (ScoreRx.IsMatch(t)) score = t; }
                }
                if (score == null)
                {
                    VisualElement sc = FindName(r, "Score");
                    if (sc != null) { string t = TextOf(sc); if (t != null) { t = Clean(t); if (ScoreRx.IsMatch(t)) score = t; } }
                }
                if (score == null) return;
                // A header of three or more entries keeps its names and gets its middle entry
                // replaced. A shorter header is rebuilt as first text, score, second text.
                if (_head.Count >= 3) _head[1] = score;
                else _head = new List<string>(new string[] { _head.Count > 0 ? _head[0] : "", score, _head.Count > 1 ? _head[1] : "" });
                Log.LogInfo("marcador (respaldo): " + score);
            }
            catch (System.Exception ex) { Log.LogError("marcador: " + ex.Message); }
        }

        /// Busca un titulo visible que contenga la palabra (columna central del informe)
        private static VisualElement FindTitle(VisualElement e, string word)
        {
            // Pre-order search for a shown element with the tile-title-color class that has any
            // text containing word after lower-casing; the children of elements that do not match
            // are still searched.
            if (Shown(e) && e.ClassListContains("tile-title-color"))
            {
                List<string> t = new List<string>();
                Texts(e, t, false);
                foreach (string x in t)
                    if (x.ToLowerInvariant().Contains(word)) return e;
            }
            for (int i = 0; i < e.childCount; i++)
            {
                VisualElement f = FindTitle(e[i], word);
                if (f != null) return f;
            }
            return null;
        }

        /// Dispara el evento sobre el titulo o su primer ancestro que sea boton
        private static bool ClickAny(VisualElement e)
        {
            // Submits the nearest SIButton from e upward. Failing that, it sends a pooled
            // ClickEvent targeted at e, and returns false only when sending throws.
            for (VisualElement c = e; c != null; c = c.parent)
            {
                SIButton b = c.TryCast<SIButton>();
                if (b != null) { b.Submit(); return true; }
            }
            try
            {
                ClickEvent ev = EventBase<ClickEvent>.GetPooled();
                ev.target = e.TryCast<IEventHandler>();
                e.SendEvent(ev);
                return true;
            }
            catch (System.Exception ex) { Log.LogWarning(ex.Message); return false; }
        }


        // --- ScrapeTeam: Local/Visitante/Ambos del informe del equipo (2a columna) ---

        private static List<string> _names = new List<string>();
        private static List<string> _head = new List<string>();
        private static List<List<string>> _team = new List<List<string>>();

        /// Nombres de ambos equipos (columna '¿Quiénes somos y a quién nos
        /// enfrentamos?'): pares de 'primary-text thematic-md' con texto.
        private static void ScrapeTeam(VisualElement root)
        {
            // Names are the first text of each shown element that has both primary-text and
            // thematic-md, kept once each in order. Each shown stats row with at least three texts
            // gives its first three as statistic, home and away, for example
            // ["Possession","55%","45%"]. A later row with a statistic name already seen is
            // dropped.
            _team.Clear();
            _names.Clear();
            List<VisualElement> prims = new List<VisualElement>();
            Collect(root, "primary-text", prims, false);
            foreach (VisualElement p in prims)
            {
                if (!p.ClassListContains("thematic-md") || !Shown(p)) continue;
                List<string> t = new List<string>(); Texts(p, t, true);
                if (t.Count > 0 && !_names.Contains(t[0])) _names.Add(t[0]);
            }
            List<VisualElement> rows = new List<VisualElement>();
            Collect(root, "tile-states-stats_row", rows, true);
            HashSet<string> seen = new HashSet<string>();
            foreach (VisualElement r in rows)
            {
                if (!Shown(r)) continue;
                List<string> t = new List<string>(); Texts(r, t, true);
                if (t.Count < 3) continue;
                if (!seen.Add(t[0])) continue;
                _team.Add(t.GetRange(0, 3));
            }
        }

        /// <summary>
        /// True when e or any of its descendants carries class c.
        /// </summary>
        private static bool HasClassDeep(VisualElement e, string c)
        {
            if (e.ClassListContains(c)) return true;
            for (int i = 0; i < e.childCount; i++) if (HasClassDeep(e[i], c)) return true;
            return false;
        }

        /// <summary>
        /// Reads each shown streamed list item of the events card. Its first text that looks like a
        /// minute becomes Min, the next texts become the player and the related player, and its
        /// side is V when any element in the item has row-direction-inverted.
        /// </summary>
        private static List<Ev> ScrapeList(VisualElement mec)
        {
            List<Ev> res = new List<Ev>();
            List<VisualElement> rows = new List<VisualElement>();
            Collect(mec, "streamed-object-list-item", rows, true);
            Log.LogInfo("ScrapeList: filas=" + rows.Count);
            foreach (VisualElement it in rows)
            {
                if (!Shown(it)) continue;
                List<string> t = new List<string>(); Texts(it, t, true);
                Log.LogInfo("fila: [" + string.Join(" | ", t) + "]");
                string min = null; List<string> rest = new List<string>();
                foreach (string x in t)
                {
                    // A minute is digits followed by up to four non-letters: "90'" and "45+2'"
                    // match, while "12 shots" does not. An item with no minute or no other text is
                    // skipped.
                    if (min == null && Regex.IsMatch(x, @"^[0-9]+[^a-zA-Z]{0,4}$")) min = x;
                    else rest.Add(x);
                }
                if (min == null || rest.Count == 0) continue;
                List<string> ic = new List<string>(); IconClasses(it, ic);
                res.Add(new Ev { Min = min, P1 = rest[0], P2 = rest.Count > 1 ? rest[1] : "", Iconos = string.Join(" ", ic), Lado = HasClassDeep(it, "row-direction-inverted") ? "V" : "L" });
            }
            return res;
        }

        /// <summary>
        /// Returns the first run of digits as a number, or 0 when there is none, so events without
        /// a minute sort first.
        /// </summary>
        private static int ParseMin(string m)
        {
            Match x = Regex.Match(m ?? "", @"[0-9]+");
            return x.Success ? int.Parse(x.Value) : 0;
        }

        // --- escritura ---
        private static string Esc(string s)
        {
            // Semicolons separate fields, so a value containing a semicolon or a quote is quoted
            // with its quotes doubled; for example a;b becomes "a;b".
            if (s == null) s = "";
            if (s.IndexOf(';') >= 0 || s.IndexOf('"') >= 0) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }


        // ---------------- JSON ----------------
        private static string J(string s)
        {
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again.
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Writes the CSV and JSON files into a fixed folder under the user's Documents, then
        /// places the JSON in the match zip. The button shows the outcome.
        /// </summary>
        private static void Write()
        {
            try
            {
                // A run with no tab rows, no events and no team rows writes nothing; the header
                // and names alone do not count.
                if (_tabs.Count == 0 && _events.Count == 0 && _team.Count == 0) { Fin("SIN DATOS"); return; }
                string outDir = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                    "Sports Interactive", "Football Manager 27", "ML_Exportar");
                Directory.CreateDirectory(outDir);
                // The same timestamp names the CSV and the JSON, so the two files of one export
                // can be paired.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                // CSV (uno con todas las pestañas separadas)
                StringBuilder csv = new StringBuilder();
                foreach (TabData t in _tabs)
                {
                    // Each tab becomes a section: a "# label" line, the headers, the rows in key
                    // order, then a blank line.
                    csv.AppendLine("# " + t.Label);
                    csv.AppendLine(string.Join(";", t.Headers.ConvertAll(Esc)));
                    foreach (List<string> r in t.Rows.Values) csv.AppendLine(string.Join(";", r.ConvertAll(Esc)));
                    csv.AppendLine();
                }
                // eventos + equipo a CSV tambien
                if (_events.Count > 0)
                {
                    csv.AppendLine("# Eventos"); csv.AppendLine("Minuto;Lado;Jugador;Relacionado;Iconos");
                    // Lado is written unescaped because it is only ever L or V.
                    foreach (Ev e in _events) csv.AppendLine(string.Join(";", new string[] { Esc(e.Min), e.Lado, Esc(e.P1), Esc(e.P2), Esc(e.Iconos) }));
                    csv.AppendLine();
                }
                if (_team.Count > 0)
                {
                    csv.AppendLine("# Estadisticas de equipo"); csv.AppendLine("Estadistica;Local;Visitante");
                    foreach (List<string> r in _team) csv.AppendLine(string.Join(";", r.ConvertAll(Esc)));
                    csv.AppendLine();
                }
                string cpath = Path.Combine(outDir, "Informe_" + stamp + ".csv");
                // The CSV is written with a UTF-8 byte order mark; the JSON below is written
                // without one.
                File.WriteAllText(cpath, csv.ToString(), new System.Text.UTF8Encoding(true));

                // JSON (para la web)
                StringBuilder js = new StringBuilder();
                // JSON layout: version, export time, pestanas with id, nombre, cabeceras and
                // filas, then eventos, nombres, cabecera and equipo as three-string arrays.
                js.Append("{\"version\":1,\"exportado\":").Append(J(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))).Append(",\"pestanas\":[");
                for (int i = 0; i < _tabs.Count; i++)
                {
                    TabData t = _tabs[i];
                    if (i > 0) js.Append(',');
                    js.Append("{\"id\":").Append(J(t.Id)).Append(",\"nombre\":").Append(J(t.Label)).Append(",\"cabeceras\":[");
                    for (int h = 0; h < t.Headers.Count; h++) { if (h > 0) js.Append(','); js.Append(J(t.Headers[h])); }
                    js.Append("],\"filas\":[");
                    bool fr = true;
                    foreach (List<string> r in t.Rows.Values)
                    {
                        if (!fr) js.Append(',');
                        fr = false; js.Append('[');
                        for (int c = 0; c < r.Count; c++) { if (c > 0) js.Append(','); js.Append(J(r[c])); }
                        js.Append(']');
                    }
                    js.Append("]}");
                }
                js.Append("],\"eventos\":[");
                for (int i = 0; i < _events.Count; i++)
                {
                    Ev e = _events[i];
                    if (i > 0) js.Append(',');
                    js.Append("{\"min\":").Append(J(e.Min)).Append(",\"lado\":").Append(J(e.Lado)).Append(",\"jugador\":").Append(J(e.P1)).Append(",\"rel\":").Append(J(e.P2)).Append(",\"iconos\":").Append(J(e.Iconos)).Append('}');
                }
                js.Append("],\"nombres\":[");
                for (int i = 0; i < _names.Count; i++) { if (i > 0) js.Append(','); js.Append(J(_names[i])); }
                js.Append("],\"cabecera\":[");
                for (int i = 0; i < _head.Count; i++) { if (i > 0) js.Append(','); js.Append(J(_head[i])); }
                js.Append("],\"equipo\":[");
                for (int i = 0; i < _team.Count; i++)
                {
                    if (i > 0) js.Append(',');
                    js.Append('[').Append(J(_team[i][0])).Append(',').Append(J(_team[i][1])).Append(',').Append(J(_team[i][2])).Append(']');
                }
                js.Append("]}");
                string json = js.ToString();
                File.WriteAllText(Path.Combine(outDir, "Informe_" + stamp + ".json"), json,
                    new System.Text.UTF8Encoding(false));

                // stats.json dentro del zip ya creado para este partido (sin archivos del juego)
                string zipNote = "";
                string zipPath = null;
                try
                {
                    // Exporter.ExportFor receives the team names and returns a zip path or null.
                    // On null, a new zip from Exporter.NextZip is created holding only info.txt.
                    zipPath = Exporter.ExportFor(_names);
                    if (zipPath == null)
                    {
                        // Sin conexion previa: creo un zip propio para no perder la lectura.
                        zipPath = Exporter.NextZip();
                        using (ZipArchive za = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                        {
                            using (StreamWriter w = new StreamWriter(za.CreateEntry("info.txt").Open()))
                            { w.WriteLine("Master League MOD - informe sin archivos del partido"); w.WriteLine("exportado=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); }
                        }
                        Log.LogWarning("sin archivos del partido para " + string.Join(" / ", _names));
                    }
                    if (zipPath != null)
                    {
                        // The zip is opened for update and any existing stats.json is deleted
                        // first, because ZipArchive would otherwise keep two entries with the same
                        // name.
                        using (FileStream fs = new FileStream(zipPath, FileMode.Open, FileAccess.ReadWrite))
                        using (ZipArchive za = new ZipArchive(fs, ZipArchiveMode.Update))
                        {
                            ZipArchiveEntry old = za.GetEntry("stats.json");
                            if (old != null) old.Delete();
                            using (StreamWriter w = new StreamWriter(za.CreateEntry("stats.json").Open(), new System.Text.UTF8Encoding(false))) w.Write(json);
                        }
                        zipNote = " + " + Path.GetFileName(zipPath);
                        // Explorer is opened with the zip selected; a failure there is ignored.
                        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + zipPath + "\"") { UseShellExecute = true }); } catch { }
                    }
                }
                catch (System.Exception ex) { Log.LogWarning("no pude crear el zip: " + ex.Message); }

                // Zip failures are only logged as warnings, so by this point the CSV and JSON have
                // already been written either way.
                Log.LogInfo("Informe escrito: " + cpath + zipNote);
                Fin(zipNote.Length > 0 ? "LISTO: sube el zip a la web" : "EXPORTADO (sin zip del partido)");
            }
            catch (System.Exception e) { Log.LogError(e.ToString()); Fin("ERROR"); }
        }

        /// <summary>
        /// Returns to idle, shows msg on the button, and schedules the label reset five seconds of
        /// unscaled time ahead, which still passes while the game's time scale is paused.
        /// </summary>
        private static void Fin(string msg)
        {
            _state = 0;
            if (_btn != null) _btn.text = msg;
            _reset = UnityEngine.Time.unscaledTime + 5f;
        }
    }
}
