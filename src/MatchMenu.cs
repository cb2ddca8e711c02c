/*
 * Adds two dropdown menus, for our team and for the rival, beside a game button, and carries out a
 * choice by pressing the game's own chart buttons. Tick does the work and keeps all state in
 * static fields. Every 0.25 s it hides the game's chart and toggle buttons and inserts the two
 * menu buttons once. A menu button opens a popup with four options. Choosing one only records the
 * side and option; later Tick calls pass through Step, which first switches the comparison mode if
 * needed and then presses the first usable button for that option.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;
using Il2CppInterop.Runtime;
using UiButton = UnityEngine.UIElements.Button;

namespace MatchTablets
{
    /// <summary>
    /// Dos menus desplegables: "Mi equipo" y "Rival".
    /// Al elegir una opcion, el juego pulsa sus propios botones (calor, pases,
    /// posicion media o formacion), de modo que todo funciona con la logica
    /// original del juego. Si el modo no es el pedido, se cambia tambien.
    /// </summary>
    public static class MatchMenu
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("MLMenu");

        /// <summary>
        /// The order matches the rows of OwnSet and OppSet, so the index chosen in the popup
        /// selects the same row in both.
        /// </summary>
        private static readonly string[] Labels = { "Calor", "Pases", "Pos. medias", "Formación" };

        // Botones del juego usados para cada opcion.
        private static readonly string[][] OwnSet = {
            new[] { "mc-heath-button", "mc-heata-button" }, // calor - mi equipo
            new[] { "mc-pass-button" },                     // pases
            new[] { "mc-avgh-button", "mc-avga-button" },   // posicion media
            new[] { "mc-form-button" },                     // formacion
        };
        /// <summary>
        /// Live tries each row's names in order and takes the first one whose ancestors are shown.
        /// </summary>
        private static readonly string[][] OppSet = {
            new[] { "mc-oheath-button", "mc-oheata-button" }, // calor - rival
            new[] { "mc-opassh-button", "mc-opassa-button", "mc-opass-button" }, // pases
            new[] { "mc-oavgh-button", "mc-oavga-button" },  // posicion media
            new[] { "mc-oform-button" },                     // formacion rival
        };

        private const string OwnBtn = "ml-menu-own";
        private const string OppBtn = "ml-menu-opp";
        private const string Popup = "ml-menu-popup";
        /// <summary>
        /// These buttons are hidden through their own inline style. Live ignores the element's own
        /// display, so they can still be found and pressed.
        /// </summary>
        private static readonly string[] Hide =
        {
            "mc-heath-button", "mc-heata-button",  // calor
            "mc-pass-button",                       // pases
            "mc-avgh-button", "mc-avga-button",     // posicion media
            "mc-form-button",                       // formacion
            "mc-oheath-button", "mc-oheata-button",
            "mc-opassh-button", "mc-opassa-button", "mc-opass-button",
            "mc-oavgh-button", "mc-oavga-button",
            "mc-oform-button",                      // formacion rival
            "mc-toggle-opp", "mc-toggle-own",
        };

        /// <summary>
        /// _next limits the scan to once every 0.25 s. A _closeAt of 0 means no popup timer is
        /// running.
        /// </summary>
        private static float _next;
        private static float _closeAt;

        private static bool _wantOwn;
        private static int _idx;
        private static int _phase = -1;   // -1 libre, 0 cambiando, 1 pulsando
        /// <summary>
        /// _wait counts Tick calls to skip before Step acts again. _tries counts failed searches
        /// for the target button.
        /// </summary>
        private static int _wait;
        private static int _tries;

        static VisualElement Root()
        {
            // Returns null when no document named MainUIDocument has a root yet, and every caller
            // then does nothing.
            foreach (var doc in UnityEngine.Object.FindObjectsOfType<UIDocument>())
                if (doc.rootVisualElement != null && doc.name == "MainUIDocument")
                    return doc.rootVisualElement;
            return null;
        }

        static void FindAll(VisualElement e, string n, List<VisualElement> res)
        {
            // Depth-first and pre-order, so matches appear in tree order, and e itself is
            // included.
            if (e.name == n) res.Add(e);
            for (int i = 0; i < e.childCount; i++) FindAll(e[i], n, res);
        }

        static VisualElement First(VisualElement root, string n)
        {
            var l = new List<VisualElement>();
            FindAll(root, n, l);
            return l.Count > 0 ? l[0] : null;
        }

        // El display:none se hereda: basta con que un ancestro lo tenga.
        static bool AncestorsShown(VisualElement e)
        {
            // The loop starts at the parent, so a button hidden through Hide still counts as
            // shown.
            for (var p = e.parent; p != null; p = p.parent)
                if (p.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        /// <summary>Devuelve el primer boton de la lista que ningun ancestro oculta.</summary>
        static VisualElement Live(VisualElement root, string[] names)
        {
            foreach (var nm in names)
            {
                var l = new List<VisualElement>();
                FindAll(root, nm, l);
                foreach (var e in l)
                    if (AncestorsShown(e)) return e;
            }
            return null;
        }

        static void Press(VisualElement e)
        {
            // TryCast returns null when the element is not an SIButton. Submit runs the game's own
            // action for that button.
            var b = e.TryCast<SIButton>();
            if (b != null) b.Submit();
            else Log.LogWarning("no es SIButton: " + e.name);
        }

        public static void Tick()
        {
            float now = Time.unscaledTime;

            // Closes the popup once its timer has passed, whether or not a choice was made.
            if (_closeAt > 0f && now > _closeAt)
            {
                _closeAt = 0f;
                var r0 = Root();
                if (r0 != null) ClosePopup(r0);
            }

            // Step runs on every Tick without the 0.25 s limit. An exception resets _phase so a
            // failing step is not retried forever.
            if (_phase >= 0)
            {
                try { Step(); }
                catch (Exception ex) { Log.LogError(ex.ToString()); _phase = -1; }
            }

            if (now < _next) return;
            _next = now + 0.25f;

            var root = Root();
            if (root == null) return;

            // Without this button the match screen is not built, so nothing is hidden or inserted.
            var dug = First(root, "mc-dug-button");
            if (dug == null) return;

            // This runs again on every scan because the game may rebuild or show these elements
            // again.
            foreach (var nm in Hide)
            {
                var l = new List<VisualElement>();
                FindAll(root, nm, l);
                foreach (var x in l)
                    if (x.style.display != DisplayStyle.None)
                        x.style.display = DisplayStyle.None;
            }

            // The layout assumed is dug inside a parent, inside wrap, inside flex. The menus
            // become siblings of wrap.
            var wrap = dug.parent != null ? dug.parent.parent : null;
            var flex = wrap != null ? wrap.parent : null;
            if (flex == null) return;

            // Looking for the menu by name keeps it from being inserted twice. If the game
            // rebuilds flex, the menus are inserted again.
            bool present = false;
            for (int i = 0; i < flex.childCount; i++)
                if (flex[i].name == OwnBtn) { present = true; break; }
            if (present) return;

            // For example, with wrap at index 2 the own menu goes to 3 and the rival menu to 4.
            int at = flex.IndexOf(wrap) + 1;
            var own = MakeBtn(dug, OwnBtn, "Mi equipo v", true);
            var opp = MakeBtn(dug, OppBtn, "Rival v", false);
            flex.Insert(at, own);
            flex.Insert(at + 1, opp);
            Log.LogInfo("Menus Mi equipo / Rival insertados");
        }

        static UiButton MakeBtn(VisualElement model, string name, string text, bool own)
        {
            var btn = new UiButton();
            btn.name = name;
            btn.text = text;
            try
            {
                // Copies the model's USS classes so the menu looks like the game's button. If this
                // fails, the button keeps its default style.
                var cls = new Il2CppSystem.Collections.Generic.List<string>(model.GetClasses());
                for (int i = 0; i < cls.Count; i++) btn.AddToClassList(cls[i]);
            }
            catch { }
            btn.style.alignSelf = Align.Center;
            btn.clickable.clicked += new System.Action(() => OpenPopup(btn, own));
            return btn;
        }

        static void ClosePopup(VisualElement root)
        {
            var l = new List<VisualElement>();
            FindAll(root, Popup, l);
            foreach (var e in l) e.RemoveFromHierarchy();
        }

        static void OpenPopup(UiButton anchor, bool own)
        {
            try
            {
                var root = Root();
                if (root == null) return;

                // Clicking while a popup is open only closes it, so the menu button works as a
                // toggle.
                bool wasOpen = First(root, Popup) != null;
                ClosePopup(root);
                if (wasOpen) return;                       // era un toggle: ya se cerro

                var pop = new VisualElement();
                pop.name = Popup;
                pop.style.position = Position.Absolute;
                var ab = anchor.worldBound;
                var rb = root.worldBound;
                // Converts world coordinates to root-local ones: the popup lines up with the
                // anchor's left edge and sits 4 px below its bottom.
                pop.style.left = ab.x - rb.x;
                pop.style.top = (ab.yMax - rb.y) + 4;
                pop.style.backgroundColor = new Color(0.06f, 0.08f, 0.15f, 0.97f);
                pop.style.paddingLeft = pop.style.paddingRight = 6;
                pop.style.paddingTop = pop.style.paddingBottom = 6;
                pop.style.borderTopLeftRadius = pop.style.borderTopRightRadius =
                    pop.style.borderBottomLeftRadius = pop.style.borderBottomRightRadius = 6;

                for (int i = 0; i < Labels.Length; i++)
                {
                    // A copy is taken so each closure keeps its own option index instead of the
                    // final loop value.
                    int idx = i;
                    var b = new UiButton();
                    b.text = (own ? "[Nuestro equipo] " : "[Rival] ") + Labels[i] + (own ? "" : " rival");
                    // heredo el estilo del boton del juego
                    try
                    {
                        var cls = new Il2CppSystem.Collections.Generic.List<string>(anchor.GetClasses());
                        for (int k = 0; k < cls.Count; k++) b.AddToClassList(cls[k]);
                    }
                    catch { }
                    b.style.marginRight = 0; b.style.marginBottom = 4;
                    b.style.minWidth = 150;
                    b.clickable.clicked += new System.Action(() => Choose(own, idx));
                    pop.Add(b);
                }

                root.Add(pop);
                // Example: opened at 100.0 s, the popup closes on the first Tick after 108.0 s.
                _closeAt = Time.unscaledTime + 8f;        // se cierra solo tras 8 s
            }
            catch (Exception ex) { Log.LogError(ex.ToString()); }
        }

        static void Choose(bool own, int idx)
        {
            var root = Root();
            if (root != null) ClosePopup(root);
            // Nothing is pressed here. Setting _phase to 0 hands the work to Step on the following
            // Tick calls.
            _wantOwn = own;
            _idx = idx;
            _phase = 0;
            _wait = 0;
            _tries = 0;
        }

        static void Step()
        {
            // The decrement is postfix: _wait = 10 skips ten calls and acts on the eleventh, with
            // _wait then at -1.
            if (_wait-- > 0) return;
            var root = Root();
            if (root == null) { _phase = -1; return; }

            // 1) el comparador tiene que estar en el modo correcto
            bool ownReady = Live(root, OwnSet[0]) != null || Live(root, OwnSet[1]) != null || Live(root, OwnSet[3]) != null;
            bool oppReady = Live(root, OppSet[0]) != null || Live(root, OppSet[1]) != null || Live(root, OppSet[3]) != null;
            bool ready = _wantOwn ? ownReady : oppReady;
            if (_phase == 0)
            {
                if (!ready)
                {
                    // The toggle is pressed only when the wanted side is not ready. Ten calls are
                    // then allowed for the game to switch, even if no toggle was found.
                    var tog = Live(root, new[] { _wantOwn ? "mc-toggle-own" : "mc-toggle-opp" });
                    if (tog != null) { Press(tog); Log.LogInfo("cambio de modo -> " + (_wantOwn ? "mi equipo" : "rival")); }
                    _phase = 1; _wait = 10; return;
                }
                _phase = 1; _wait = 0; return;
            }

            // 2) ya esta en el modo: pulsa el boton del grafico elegido
            var names = _wantOwn ? OwnSet[_idx] : OppSet[_idx];
            var tgt = Live(root, names);
            if (tgt != null)
            {
                Press(tgt);
                Log.LogInfo("pulsado " + tgt.name);
                _phase = -1;
            }
            else
            {
                // The search retries every fourth call. After 41 failed searches, about 160 Tick
                // calls, it gives up and frees _phase.
                if (++_tries > 40) { Log.LogWarning("no encontre el boton destino"); _phase = -1; }
                else _wait = 3;
            }
        }
    }
}
