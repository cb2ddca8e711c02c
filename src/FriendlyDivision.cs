using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using FM.UI;

namespace MatchTablets
{
    // Añade los rivales de la división del club a la lista de rivales para
    // amistosos.
    //
    // La lista de la división se lee de Team.Division.ClubsManagerRepList.
    // Esa lista es de referencias a equipo (sin nombre): el nombre se pide
    // aparte por ruta ("Name"), y se inserta la categoría con los mismos
    // records que el juego usa para sus desplegables (value/label/children/id).
    //
    // Los SetChoices ocurren antes de que lleguen los datos: se piden en el
    // primer SetChoices del desplegable de rivales y se espera; cuando los
    // datos están completos, se vuelve a llamar a SetChoices y cada llamada
    // posterior añade la categoría si aún no está.
    [HarmonyPatch]
    public static class FriendlyDivision
    {
        /// <summary>
        /// Options are only touched on the dropdown with this name, or on any dropdown whose
        /// options look like the rival list.
        /// </summary>
        private const string DropdownName = "dropdown-secondary-club-name-icon";
        private const string CatPrefix = "Equipos de mi división"; // anti-duplicado
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("FriendlyDivision");

        // Claves uint de los records de las opciones y de la lista de equipos.
        private const uint K_VALUE = 1383036740u, K_CHILDREN = 876950356u,
            K_LABEL = 1903577654u, K_ID = 1886680684u, K_LIST_TEAM = 1415930221u;

        static IEnumerable<MethodBase> TargetMethods()
        {
            // Every public non-generic SetChoices overload is patched, so the same logic runs
            // whichever overload the game calls.
            return typeof(SIDropdown).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name.StartsWith("SetChoices") && !m.IsGenericMethod)
                .ToList();
        }

        // Cada combinación de desplegable, sobrecarga y número de opciones se
        // registra en el log una sola vez.
        private static readonly HashSet<string> _seenKeys = new HashSet<string>();

        static void Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            try
            {
                var dd = __instance as SIDropdown;
                Il2CppSystem.Collections.Generic.List<TypedValue> list = null;
                // The options are taken from the first argument that is a TypedValue list. If no
                // argument is one, nothing is injected.
                if (__args != null)
                    foreach (var a in __args)
                        if (a is Il2CppSystem.Collections.Generic.List<TypedValue>) { list = (Il2CppSystem.Collections.Generic.List<TypedValue>)a; break; }

                if (dd != null)
                {
                    // A key looks like "name|SetChoices|1|12", where 12 is the option count and -1
                    // means no list was found.
                    string key = dd.name + "|" + __originalMethod.Name + "|" + __originalMethod.GetParameters().Length
                                 + "|" + (list == null ? -1 : list.Count);
                    if (_seenKeys.Add(key))
                        Log.LogInfo("SetChoices: dropdown='" + dd.name + "' metodo=" + __originalMethod.Name
                                    + "/" + __originalMethod.GetParameters().Length + " opciones=" + (list == null ? -1 : list.Count));
                }

                // Lists with fewer than three options are left alone.
                if (dd == null || list == null || list.Count < 3) return;
                if (dd.name != DropdownName && !LooksLikeRival(list)) return;
                _dd = dd;
                // The fetch starts only once per process. _requested is never reset, so a failed
                // scope search is not retried.
                if (!_requested) { _requested = true; StartFetch(dd); }
                // Until the data is complete, the options pass through unchanged. Check later
                // calls SetChoices again, which runs this prefix once more.
                if (_ready) Inject(list);
            }
            catch (Exception e) { Log.LogError("Prefix: " + e); }
        }

        // ¿La lista es la de rivales? (alguna categoría con "reputaci" en la etiqueta)
        private static bool LooksLikeRival(Il2CppSystem.Collections.Generic.List<TypedValue> choices)
        {
            try
            {
                for (int i = 0; i < choices.Count; i++)
                {
                    var rec = RecOf(choices[i]);
                    var val = rec != null && rec.ContainsKey(K_VALUE) ? RecOf(rec[K_VALUE]) : null;
                    if (val != null && val.ContainsKey(K_LABEL) &&
                        val[K_LABEL].ToString().Contains("reputaci")) return true;
                }
            }
            catch { }
            return false;
        }

        // ToString de un TypedValue sin el prefijo de tipo: se queda con lo que sigue al último '='
        private static string Clean(TypedValue v)
        {
            string s = v == null ? "" : v.ToString();
            s = s.Replace("SI.Core.ReferenceTypedValue, ", "");
            int eq = s.LastIndexOf('=');
            // For example, "x=Real Club" gives "Real Club". If '=' is the last character, or there
            // is none, the whole string is returned.
            return (eq >= 0 && eq < s.Length - 1) ? s.Substring(eq + 1) : s;
        }

        /// <summary>
        /// The list only grows. It holds a reference to every callback handed to the bindings so
        /// the delegates are not collected.
        /// </summary>
        private static readonly List<object> Keep = new List<object>();
        private static SI.Bindable.Bindings.ValueChangedCallback Cb(Action<SI.Bindable.Bindings.Key, TypedValue> a)
        {
            var c = (SI.Bindable.Bindings.ValueChangedCallback)a;
            Keep.Add(c);
            return c;
        }

        // ---- recogida de datos (reusa el ambito del propio dropdown) ----
        private static SIDropdown _dd;
        private static Bindings _bindings;
        private static Bindings.Key _scope;
        private static bool _requested, _ready, _listSeen;
        private static int _expected;
        private static int _ownId = -1;
        private static string _divName = "mi liga";
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private static readonly Dictionary<int, TypedValue> _ids = new Dictionary<int, TypedValue>();

        private static void StartFetch(SIDropdown dd)
        {
            _bindings = dd.m_bindingSubsystem;
            var selKey = dd.m_selectionValueBindingKey;
            var node = _bindings.GetNode(ref selKey);
            var nd = node == null ? null : node.TryCast<Bindings.Node>();
            bool found = false;
            // The search climbs from the selection node through its parents. The first node with a
            // child named "team" (in any case) becomes the scope for every binding.
            for (var s = nd; s != null && !found; s = s.m_parent)
                for (var c = s.m_firstChild; c != null; c = c.m_nextSibling)
                    if ((c.m_name ?? "").ToLowerInvariant() == "team") { _scope = s.m_key; found = true; break; }
            if (!found) { Log.LogWarning("no encontre el ambito con 'Team'"); return; }
            Log.LogInfo("ambito encontrado; pidiendo equipos de la division");

            Bind("Team", (k, v) => { var tr = TeamRef(v); if (tr != null)
                { _ownId = tr.m_index; Log.LogInfo("propio m_index=" + _ownId); } });
            Bind("Team.Division.Name", (k, v) => { try { _divName = Clean(v).Trim(); } catch { } });
            Bind("Team.Division.ClubsManagerRepList", (k, v) => OnTeamList(v));
        }

        private static void Bind(string path, Action<SI.Bindable.Bindings.Key, TypedValue> a)
        {
            var scope = _scope;
            var span = Util.ToSpan(path);
            var h = new Action<SI.Bindable.Bindings.Key, TypedValue>((k, v) => { try { if (v != null) a(k, v); } catch (Exception e) { Log.LogError("cb " + path + ": " + e.Message); } });
            Bindings.Key bk = default;
            // The current value is read straight away, so a value that has already loaded is
            // handled without waiting for a change.
            if (BindingUtils.TryBindWithinScope(_bindings, ref scope, ref span, _dd, Cb(h), ref bk))
            { try { var val = _bindings.Get(ref bk); if (val != null) h(bk, val); } catch { } }
        }

        private static void OnTeamList(TypedValue v)
        {
            // Only the first non-empty list is processed. Later updates to it are ignored.
            if (_listSeen) return;
            var refv = (v == null ? null : v.TryCast<ReferenceTypedValue>());
            var list = (refv == null ? null : refv.Value?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>());
            if (list == null || list.Count == 0) return;
            _listSeen = true;
            _expected = list.Count;
            Log.LogInfo("lista de la division: " + list.Count + " equipos");
            for (int i = 0; i < list.Count; i++)
            {
                // Each callback captures its own copy of the position. Names and ids are both
                // keyed by position in the list.
                int idx = i;
                var item = list[i].TryCast<ReferenceTypedValue>();
                var rec = (item == null ? null : item.Value?.TryCast<Record>());
                // Entries without a team reference reduce _expected, so Check can still complete
                // without them.
                if (rec == null || !rec.ContainsKey(K_LIST_TEAM)) { _expected--; continue; }
                var st = rec[K_LIST_TEAM];
                var tr = TeamRef(st);
                if (tr == null) { _expected--; continue; }
                _ids[idx] = TypedValue.Create(tr.m_index);
                Request(st, "Name", (k, val) => { var n = Clean(val).Trim();
                    // A value that still prints as a reference is not a name yet. It is skipped,
                    // and a later callback can fill it in.
                    if (string.IsNullOrEmpty(n) || n.Contains("TeamReference")) return;
                    _names[idx] = n; Check(); });
            }
            // Checked again with the final count: names already loaded were checked before the
            // entries without a team were taken off it.
            Check();
        }

        private static void Request(TypedValue source, string path, Action<SI.Bindable.Bindings.Key, TypedValue> a)
        {
            try
            {
                var h = new Action<SI.Bindable.Bindings.Key, TypedValue>((k, v) => { try { if (v != null) a(k, v); } catch (Exception e) { Log.LogError("req cb " + path + ": " + e.Message); } });
                var key = BindingUtils.Request(_bindings, _scope, source, path, _dd, Cb(h));
                try { var val = _bindings.Get(ref key); if (val != null) h(key, val); } catch { }
            }
            catch (Exception e) { Log.LogError("Request " + path + ": " + e.Message); }
        }

        private static void Check()
        {
            if (_ready) return;
            // Only positions that have both a name and an id count toward completion.
            int n = 0; foreach (int k in _names.Keys) if (_ids.ContainsKey(k)) n++;
            if (n < _expected) return;
            _ready = true;
            Log.LogInfo("division lista: " + n + " equipos (" + _divName + "). Propio=" + _ownId);
            foreach (int k in _names.Keys) Log.LogInfo("  " + _names[k] + " -> idx " + _ids[k]);
            // Passing the current choices back into SetChoices triggers the prefix with _ready
            // set, and that is what performs the insertion.
            try { if (_dd != null && _dd.m_choices != null) _dd.SetChoices(_dd.m_choices); }
            catch (Exception e) { Log.LogError("refresh: " + e.Message); }
        }

        private static TeamReference TeamRef(TypedValue v)
        {
            var rv = (v == null ? null : v.TryCast<ReferenceTypedValue>());
            return rv == null ? null : rv.Value?.TryCast<TeamReference>();
        }

        // ---- construccion de las opciones (records exactos del juego) ----
        private static TypedValue Ref(Il2CppSystem.Object o)
        {
            var r = TypedValue.GetReferenceTypedValue();
            if (o != null) r.SetValue(o);
            return r;
        }

        private static Record RecOf(TypedValue tv)
        {
            var rv = (tv == null ? null : tv.TryCast<ReferenceTypedValue>());
            return rv == null ? null : rv.Value?.TryCast<Record>();
        }

        private static void Inject(Il2CppSystem.Collections.Generic.List<TypedValue> choices)
        {
            for (int i = 0; i < choices.Count; i++)
            {   // anti-duplicado: ya esta insertada
                try { var rec = RecOf(choices[i]);
                    var val = rec != null && rec.ContainsKey(K_VALUE) ? RecOf(rec[K_VALUE]) : null;
                    // If a label already contains CatPrefix, the category is in place, so nothing
                    // is added twice.
                    if (val != null && val.ContainsKey(K_LABEL) && val[K_LABEL].ToString().Contains(CatPrefix)) return;
                } catch { }
            }

            var children = new Il2CppSystem.Collections.Generic.List<TypedValue>();
            // Teams are sorted by name using the default string comparer.
            foreach (int k in _names.Keys.Where(k => _ids.ContainsKey(k)).OrderBy(k => _names[k]).ToList())
            {
                int idx = -1; try { idx = _ids[k].Get<int>(); } catch { }
                // If the user's own id was never received, _ownId stays -1 and no team is left
                // out.
                if (idx == _ownId) continue; // el propio equipo no va en su propia lista
                var l = new DynamicReference();
                l[K_LABEL] = TypedValue.Create(_names[k]);
                l[K_ID] = TypedValue.CreateCopyFrom(_ids[k]);
                var o = new DynamicReference(); o[K_VALUE] = Ref(l);
                children.Add(Ref(o));
            }
            var category = new DynamicReference();
            category[K_LABEL] = TypedValue.Create(CatPrefix + " (" + _divName + ")");
            // An empty reference serves as the category's id.
            category[K_ID] = TypedValue.GetReferenceTypedValue();  // sentinela
            var cat = new DynamicReference();
            cat[K_VALUE] = Ref(category);
            cat[K_CHILDREN] = Ref(children);

            // al final, o justo antes de la última opción si no es una categoría
            int where = choices.Count;
            // For example, with 5 options where the last has no children, the category goes in at
            // position 4. Otherwise it is appended at the end.
            try { var last = RecOf(choices[choices.Count - 1]);
                if (last != null && !last.ContainsKey(K_CHILDREN)) where = choices.Count - 1; } catch { }
            choices.Insert(where, Ref(cat));
            Log.LogInfo("categoria insertada con " + children.Count + " equipos (pos " + where + ")");
        }
    }
}
