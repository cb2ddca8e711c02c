/*
 * Moves recorded match files between the game's automatic match folder and exchange folders as zip
 * archives. Files are grouped into matches by removing a known suffix. Tick, polled every four
 * seconds, first imports the zips found in ML_Importar, then runs Check on each group, which
 * exports a match once its total size has stayed the same for eight seconds. ExportFor and
 * ExportNow pick the most recent group on request. The shared _state and _imported maps, keyed by
 * "folder|stem", stop Tick from exporting a match twice or sending back one that was imported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace MatchTablets;

/// <summary>
/// Exportar/Importar partido MASTER.
/// - Cada ~4 s, si un partido de automatic (tamaño estable ~8 s y cerrado después del
///   arranque del MOD) no se ha exportado con su tamaño actual, lo empaqueta UNA vez en
///   ML_Exportar\&lt;competición&gt;__&lt;partido&gt;.zip.
/// - Input continuo: ML_Importar\*.zip se extrae en automatic\&lt;competición&gt;\ y se
///   mueve a ML_Importar\hecho\.
/// </summary>
public static class Exporter
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLExport");
    /// <summary>
    /// Order matters. _VER_fm.pkm is tested before _fm.pkm, because a name ending in the first also
    /// ends in the second and would otherwise keep "_VER" in its stem.
    /// </summary>
    private static readonly string[] Suffixes = { "_VER_fm.pkm", "_fm.pkm", "_fm.rec" };

    /// <summary>
    /// Size is the last total seen, Since is the unscaled time at which that size was first seen,
    /// and Exported is the size last exported.
    /// </summary>
    private sealed class St { public long Size; public float Since; public long Exported; } // Exported=-1: pendiente de exportar
    /// <summary>
    /// Keys of matches extracted by DoImport. Nothing removes them, so an imported match is skipped
    /// by Check for the rest of the session.
    /// </summary>
    private static readonly HashSet<string> _imported = new HashSet<string>();
    private static readonly Dictionary<string, St> _state = new Dictionary<string, St>();
    /// <summary>
    /// Compared against LastWriteTimeUtc, so both sides are in UTC.
    /// </summary>
    private static DateTime _start = DateTime.UtcNow;          // arranque del MOD: los cierres anteriores son de otra sesión

    private static string? _fmDir, _auto, _out, _in;
    private static bool _init;
    /// <summary>
    /// Unscaled time before which Tick returns at once. It starts at 0, so the first call runs.
    /// </summary>
    private static float _next;

    /// <summary>
    /// Resolves the folder paths. Every public entry point calls it lazily. Failures to create
    /// folders are only logged.
    /// </summary>
    private static void Init()
    {
        _init = true;
        _fmDir  = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                               "Sports Interactive", "Football Manager 27");
        _auto   = Path.Combine(_fmDir, "matches", "automatic");
        _out    = Path.Combine(_fmDir, "ML_Exportar");
        _in     = Path.Combine(_fmDir, "ML_Importar");
        try { Directory.CreateDirectory(_out); Directory.CreateDirectory(_in); } catch (System.Exception ex) { Log.LogError("carpetas: " + ex.Message); }
        Log.LogInfo("Exportar -> " + _out + " | Importar <- " + _in);
    }

    /// <summary>
    /// Removes the first matching suffix, ignoring case. "A v B_VER_fm.pkm" and "A v B_fm.rec" both
    /// give "A v B". Null marks a file that belongs to no match.
    /// </summary>
    private static string? Stem(string file)
    {
        foreach (string s in Suffixes)
            if (file.EndsWith(s, System.StringComparison.OrdinalIgnoreCase)) return file.Substring(0, file.Length - s.Length);
        return null;
    }

    public static void Tick()
    {
        float now = Time.unscaledTime;
        // Uses unscaled time, so pausing or time scaling does not change the 4-second rate.
        if (now < _next) return;
        _next = now + 4f;
        if (!_init) Init();
        // Nothing happens, imports included, until the automatic folder exists.
        if (!Directory.Exists(_auto)) return;

        // Import runs before the scan, so freshly extracted files are already in _imported when
        // Check meets them.
        DoImport();

        foreach (string comp in Directory.GetDirectories(_auto))
        {
            // Groups are built per competition folder, so the same stem in two competitions stays
            // separate.
            var groups = new Dictionary<string, List<string>>();
            foreach (string f in Directory.GetFiles(comp))
            {
                string? stem = Stem(Path.GetFileName(f));
                if (stem == null) continue;
                if (!groups.TryGetValue(stem, out var l)) groups[stem] = l = new List<string>();
                l.Add(f);
            }
            foreach (var kv in groups) Check(comp, kv.Key, kv.Value, now);
        }
    }

    private static void Check(string compDir, string stem, List<string> files, float now)
    {
        string key = compDir + "|" + stem;
        if (_imported.Contains(key)) return;                        // los recibidos no se re-exportan
        long total = 0; DateTime maxT = DateTime.MinValue;
        // Sums the size of all the match's files and keeps the newest write time. Files of 100,
        // 200 and 50 bytes give 350.
        foreach (string f in files) { var fi = new FileInfo(f); total += fi.Length; if (fi.LastWriteTimeUtc > maxT) maxT = fi.LastWriteTimeUtc; }

        if (!_state.TryGetValue(key, out var st))
        {
            // Primera vez que lo vemos: si ya estaba cerrado antes del arranque del MOD
            // sólo se marca como "ya visto" y se exportará cuando cambie de verdad.
            _state[key] = new St { Size = total, Since = now, Exported = maxT < _start ? total : -1 };
            return;
        }
        if (total != st.Size) { st.Size = total; st.Since = now; return; }   // aún se está escribiendo
        // Already exported at exactly this size. A later size change resets Since and sets up
        // another export.
        if (st.Exported == total) return;
        if (now - st.Since < 8f) return;                            // tamaño estable ~8 s = cerrado
        // It is marked before the attempt, so a failed export is logged and not retried until the
        // size changes.
        st.Exported = total;
        try { Export(compDir, stem, files); }
        catch (System.Exception ex) { Log.LogError("exportar " + stem + ": " + ex.Message); }
    }

    /// <summary>
    /// Writes to a .tmp file and moves it into place only when the archive is complete, so the
    /// final name never holds a half-written zip. A zip with the same name is replaced. Competition
    /// "Liga" with stem "X v Y" gives "Liga__X v Y.zip", and DoImport splits that name at the
    /// double underscore.
    /// </summary>
    private static string Export(string compDir, string stem, List<string> files)
    {
        string comp = Path.GetFileName(compDir);
        string zip  = Path.Combine(_out, comp + "__" + stem + ".zip");
        string tmp  = zip + ".tmp";
        if (File.Exists(tmp)) File.Delete(tmp);
        using (var z = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            foreach (string f in files)
                z.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
            // info.txt holds the competition, the stem and the local export time. DoImport skips
            // it because it has no match suffix.
            var e = z.CreateEntry("info.txt");
            using (var sw = new StreamWriter(e.Open()))
            {
                sw.WriteLine("Master League MOD - partido exportado");
                sw.WriteLine("competicion=" + comp);
                sw.WriteLine("partido=" + stem);
                sw.WriteLine("exportado=" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }
        if (File.Exists(zip)) File.Delete(zip);
        File.Move(tmp, zip);
        Log.LogInfo("PARTIDO EXPORTADO: " + zip);
        return zip;
    }

    /// <summary>
    /// Exporta a NextZip() el partido MÁS RECIENTE cuyo nombre contiene todos los equipos
    /// dados (al menos 2 nombres). Sin coincidencia no exporta nada.
    /// </summary>
    public static string? ExportFor(List<string> names)
    {
        // Scans and groups the folders the same way Tick does, but keeps only the matching group
        // with the newest write time.
        if (!_init) Init();
        if (!Directory.Exists(_auto)) return null;

        string? best = null, bestStem = null; List<string>? bestFiles = null; DateTime bestT = DateTime.MinValue;
        bool bestMatch = false;
        foreach (string comp in Directory.GetDirectories(_auto))
        {
            var groups = new Dictionary<string, List<string>>();
            foreach (string f in Directory.GetFiles(comp))
            {
                string? stem = Stem(Path.GetFileName(f));
                if (stem == null) continue;
                if (!groups.TryGetValue(stem, out var l)) groups[stem] = l = new List<string>();
                l.Add(f);
            }
            foreach (var kv in groups)
            {
                DateTime maxT = kv.Value.Max(f => new FileInfo(f).LastWriteTimeUtc);
                string gn = NormN(kv.Key);
                // With null or fewer than two names nothing can match, so the method returns null.
                bool match = names != null && names.Count >= 2;
                // Every normalized name must be a substring of the normalized stem. "Real Madrid"
                // and "Atlético" both match the stem "Atletico_v_Real_Madrid", which normalizes to
                // "atleticovrealmadrid".
                if (match) foreach (string n in names!) if (!gn.Contains(NormN(n))) { match = false; break; }
                // The strict comparison means that on equal times the group found first is kept.
                if (match && maxT > bestT)
                { best = comp; bestStem = kv.Key; bestFiles = kv.Value; bestT = maxT; bestMatch = match; }
            }
        }
        if (bestFiles == null) return null;
        Log.LogInfo("ExportFor: " + bestStem + " (coincide con equipos: " + bestMatch + ")");
        // Writes straight to an unused name from NextZip, not to ML_Exportar, and leaves _state
        // unchanged.
        return ExportTo(NextZip(), best!, bestStem!, bestFiles!);
    }

    /// <summary>
    /// Nombre del próximo ZIP en PartidosMaster: ddMMyyyyHHmm según la hora local actual.
    /// Si ya existe uno con esa marca (dos partidos en el mismo minuto), sufijo _2, _3…
    /// </summary>
    public static string NextZip()
    {
        string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                                  "Sports Interactive", "Football Manager 27", "PartidosMaster");
        Directory.CreateDirectory(dir);
        // The stamp has one-minute resolution, so several exports in the same minute share it and
        // depend on the suffix loop.
        string stamp = System.DateTime.Now.ToString("ddMMyyyyHHmm");
        string zip = Path.Combine(dir, stamp + ".zip");
        // If stamp.zip and stamp_2.zip already exist, the loop returns stamp_3.zip.
        for (int i = 2; File.Exists(zip); i++) zip = Path.Combine(dir, stamp + "_" + i + ".zip");
        return zip;
    }

    /// <summary>Empaqueta los ficheros del partido en <paramref name="zip"/>.</summary>
    private static string ExportTo(string zip, string compDir, string stem, List<string> files)
    {
        // Same archive layout as Export, the match files plus info.txt, but with no temporary
        // file. Exceptions reach ExportFor's caller.
        string comp = Path.GetFileName(compDir);
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (string f in files)
                z.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
            var e = z.CreateEntry("info.txt");
            using (var sw = new StreamWriter(e.Open()))
            {
                sw.WriteLine("Master League MOD - partido exportado");
                sw.WriteLine("competicion=" + comp);
                sw.WriteLine("partido=" + stem);
                sw.WriteLine("exportado=" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }
        Log.LogInfo("PARTIDO EXPORTADO: " + zip);
        return zip;
    }

    private static string NormN(string? x)
    {
        // FormD splits accented letters into a base letter and a combining mark. The filter then
        // keeps lowercased letters and digits only, so "Atlético Madrid" becomes "atleticomadrid".
        // Null gives an empty string.
        string s = (x ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (char ch in s) if (char.IsLetterOrDigit(ch) && char.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    /// <summary>
    /// Exporta YA el partido más reciente de automatic a ML_Exportar y deja el .zip
    /// seleccionado en el explorador.
    /// </summary>
    public static string? ExportNow()
    {
        if (!_init) Init();
        // No name filter: the group with the newest write time across all competitions is exported
        // through Export to ML_Exportar.
        string? best = null, bestStem = null; List<string>? bestFiles = null; DateTime bestT = DateTime.MinValue;
        if (!Directory.Exists(_auto)) return null;
        foreach (string comp in Directory.GetDirectories(_auto))
        {
            var groups = new Dictionary<string, List<string>>();
            foreach (string f in Directory.GetFiles(comp))
            {
                string? stem = Stem(Path.GetFileName(f));
                if (stem == null) continue;
                if (!groups.TryGetValue(stem, out var l)) groups[stem] = l = new List<string>();
                l.Add(f);
            }
            foreach (var kv in groups)
            {
                DateTime maxT = kv.Value.Max(f => new FileInfo(f).LastWriteTimeUtc);
                if (maxT > bestT) { best = comp; bestStem = kv.Key; bestFiles = kv.Value; bestT = maxT; }
            }
        }
        if (bestFiles == null) return null;
        string zip = Export(best!, bestStem!, bestFiles!);
        // "/select," makes Explorer open the folder with the zip highlighted.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + zip + "\"") { UseShellExecute = true }); }
        catch { }                                           // por si la carpeta no se puede abrir
        return zip;
    }

    private static void DoImport()
    {
        // Each zip has its own try. A bad archive is logged and left in ML_Importar, so it is
        // retried on the next tick while the others go ahead.
        foreach (string zip in Directory.GetFiles(_in, "*.zip"))
        {
            try
            {
                string comp = Path.GetFileNameWithoutExtension(zip);
                int cut = comp.IndexOf("__", System.StringComparison.Ordinal);
                // "Liga__X v Y.zip" goes to automatic\Liga. A name with no "__", or one that
                // starts with it, goes to automatic\Importados.
                string dir = cut > 0 ? comp.Substring(0, cut) : "Importados";
                string dest = Path.Combine(_auto, dir);
                Directory.CreateDirectory(dest);
                using (var z = ZipFile.OpenRead(zip))
                    foreach (var en in z.Entries)
                    {
                        // Only entries with a match suffix are extracted, so info.txt is skipped.
                        // Existing files with the same name are overwritten.
                        if (Stem(en.Name) == null) continue;
                        string p = Path.Combine(dest, Path.GetFileName(en.Name));
                        en.ExtractToFile(p, true);
                        // Registered entry by entry. If a later entry fails, the ones already
                        // extracted stay registered and the whole zip is tried again.
                        _imported.Add(dest + "|" + Stem(en.Name));  // para no re-exportar lo recibido
                    }
                string hec = Path.Combine(_in, "hecho");
                Directory.CreateDirectory(hec);
                string np = Path.Combine(hec, Path.GetFileName(zip));
                // An earlier zip of the same name in hecho is replaced, so the move cannot fail
                // because the target exists.
                if (File.Exists(np)) File.Delete(np);
                File.Move(zip, np);
                Log.LogInfo("PARTIDO IMPORTADO en " + dest);
            }
            catch (System.Exception ex) { Log.LogError("importar " + zip + ": " + ex.Message); }
        }
    }
}
