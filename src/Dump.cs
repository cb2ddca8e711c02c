/*
 * Writes a text outline of the UI element tree of every UIDocument named MainUIDocument to a
 * timestamped file in the BepInEx root folder. Run gathers the matching documents and passes each
 * root to Walk, which recurses depth-first and adds one line per element to a single shared
 * StringBuilder. Txt supplies an element's text when it has any. Any exception in Run is logged
 * rather than thrown.
 */
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace MatchTablets;

/// <summary>
/// Vuelca el árbol de UIElements del documento "MainUIDocument" a
/// ml_dump_HHmmss.txt en la carpeta raíz de BepInEx: tipo, nombre, clases,
/// texto, número de hijos y si está oculto.
/// </summary>
public static class Dump
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLDump");

    public static void Run()
    {
        try
        {
            var sb = new StringBuilder();
            foreach (var doc in Object.FindObjectsOfType<UIDocument>())
            {
                // Documents with no root element or with any other name are skipped. If none
                // match, the file is still written, with no content.
                if (doc.rootVisualElement == null || doc.name != "MainUIDocument") continue;
                sb.Append("=== UIDocument ").Append(doc.name).AppendLine();
                Walk(doc.rootVisualElement, 0, sb);
            }
            // The HHmmss stamp repeats every day, so a dump taken at the same second on another
            // day overwrites the earlier file.
            string path = Path.Combine(Paths.BepInExRootPath,
                "ml_dump_" + System.DateTime.Now.ToString("HHmmss") + ".txt");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            Log.LogInfo("Volcado escrito: " + path + " (" + sb.Length + " caracteres)");
        }
        catch (System.Exception ex) { Log.LogError(ex.ToString()); }
    }

    private static string? Txt(VisualElement e)
    {
        try
        {
            // TryCast gives null for elements that are not TextElement, so those return null.
            // Interop exceptions from the cast are swallowed.
            var t = e.TryCast<TextElement>();
            if (t != null && !string.IsNullOrEmpty(t.text)) return t.text;
        }
        catch { }
        return null;
    }

    private static void Walk(VisualElement e, int depth, StringBuilder sb)
    {
        // Deeper subtrees are dropped without notice. The depth also sets the indentation, one
        // space per level.
        if (depth > 60) return;
        sb.Append(' ', depth);
        sb.Append(e.GetType().Name);
        if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
        try
        {
            // The classes are copied into a list to get Count and an indexer. Classes a and b
            // print as " .a.b".
            var cls = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
            if (cls.Count > 0)
            {
                sb.Append(" .");
                for (int i = 0; i < cls.Count; i++) { if (i > 0) sb.Append('.'); sb.Append(cls[i]); }
            }
        }
        catch { }
        string? txt = Txt(e);
        // Newlines are escaped so each element stays on a single output line.
        if (txt != null) sb.Append(" \"").Append(txt.Replace("\n", "\\n")).Append('"');
        sb.Append(" [").Append(e.childCount).Append("]");
        // resolvedStyle reflects stylesheets as well as inline style, so elements hidden by a USS
        // rule are also marked.
        if (e.resolvedStyle.display == DisplayStyle.None) sb.Append(" (oculto)");
        sb.AppendLine();
        // Children are visited in index order after the parent's line, which gives a pre-order
        // listing.
        for (int i = 0; i < e.childCount; i++) Walk(e[i], depth + 1, sb);
    }
}
