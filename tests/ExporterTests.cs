/*
 * Checks the exporter from the outside: each test writes match files under Game.Folder, hands host
 * commands such as "wait 8" or "key F8" to Game.Logged, and then checks the returned log and the
 * zips in ML_Exportar, or the folders an imported zip is moved into. Times add up across the
 * commands of one call, so each test's waits are a timeline.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace MatchTablets.Tests;

public class ExporterTests
{
    /// <summary>
    /// CreateDirectory also works when the folder already exists, so callers can use Auto both to
    /// make a competition folder and to find it again.
    /// </summary>
    private static string Auto(string comp) => Directory.CreateDirectory(Path.Combine(Game.Folder, "matches", "automatic", comp)).FullName;
    /// <summary>
    /// Out("") is the export folder itself, because Path.Combine with an empty last part gives the
    /// first part.
    /// </summary>
    private static string Out(string name) => Path.Combine(Game.Folder, "ML_Exportar", name);

    /// <summary>
    /// Each file's content is its own name, so every file is non-empty and its size is known.
    /// </summary>
    private static string[] Match(string comp, string stem, params string[] suffixes)
        => suffixes.Select(s => { string f = Path.Combine(Auto(comp), stem + s); File.WriteAllText(f, stem + s); return f; }).ToArray();

    private static string[] Entries(string zip)
    {
        using var z = ZipFile.OpenRead(zip);
        // Ordinal order puts "derbi_VER_fm.pkm" before "derbi_fm.pkm", because 'V' sorts before
        // 'f'.
        return z.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Escaping the name makes ".zip" match only a literal dot, and '.*' stops at a line end, so
    /// each export line counts once.
    /// </summary>
    private static int Exports(string log, string zip) => Regex.Matches(log, "PARTIDO EXPORTADO: .*" + Regex.Escape(zip)).Count;

    [Fact]
    public void AMatchWrittenAfterStartIsZippedOnceWhenItsSizeHoldsAndAgainWhenItChanges()
    {
        var files = Match("Liga", "derbi", "_fm.pkm", "_VER_fm.pkm", "_fm.rec", "_notas.txt");

        // Seen at the first 4 s tick after writing, exported at the tick 8 s later.
        Assert.Equal(0, Exports(Game.Logged("wait 8"), "Liga__derbi.zip"));
        // This comes after the 8 s already waited, so the export is expected within the window
        // from 8 to 24.5 s.
        Assert.Equal(1, Exports(Game.Logged("wait 4.5", "wait 12"), "Liga__derbi.zip"));
        // The "_notas.txt" file is expected to be left out of the zip and an info.txt added.
        Assert.Equal(new[] { "derbi_VER_fm.pkm", "derbi_fm.pkm", "derbi_fm.rec", "info.txt" }, Entries(Out("Liga__derbi.zip")));

        // Growing the "_fm.rec" file changes the match's size, so one more export is expected.
        File.AppendAllText(files[2], "más");
        Assert.Equal(1, Exports(Game.Logged("wait 13"), "Liga__derbi.zip"));
    }

    [Fact]
    public void AMatchClosedBeforeStartOrStillGrowingWaitsUntilItChangesAndHolds()
    {
        // A write time a day back puts the file before the start, so no export is expected.
        foreach (string f in Match("Antigua", "previo", "_fm.pkm")) File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-1));
        Assert.Equal(0, Exports(Game.Logged("wait 13"), "Antigua__previo.zip"));

        // Written again now, and still growing for 12 s: exported once its size holds.
        string grow = Match("Antigua", "previo", "_fm.rec")[0];
        string log = "";
        // Four appends 3 s apart keep the size changing for 12 s, so the match is never steady
        // long enough to be exported.
        for (int i = 0; i < 4; i++) { File.AppendAllText(grow, "+"); log += Game.Logged("wait 3"); }
        Assert.Equal(0, Exports(log, "Antigua__previo.zip"));
        Assert.Equal(1, Exports(Game.Logged("wait 13"), "Antigua__previo.zip"));
        Assert.Equal(new[] { "info.txt", "previo_fm.pkm", "previo_fm.rec" }, Entries(Out("Antigua__previo.zip")));
    }

    [Fact]
    public void AZipInImportarGoesIntoItsCompetitionMovesToHechoAndIsNotExportedBack()
    {
        string inbox = Path.Combine(Game.Folder, "ML_Importar");
        Auto("Liga");
        foreach (var (zip, stem) in new[] { ("Copa__final", "final"), ("suelto", "suelto") })
            using (var z = ZipFile.Open(Path.Combine(inbox, zip + ".zip"), ZipArchiveMode.Create))
                foreach (string entry in new[] { stem + "_fm.pkm", stem + "_fm.rec", "info.txt" })
                {
                    var e = z.CreateEntry(entry);
                    e.LastWriteTime = DateTimeOffset.Now.AddHours(1);   // written after the start
                    using (var w = new StreamWriter(e.Open())) w.Write(entry);
                }

        string log = Game.Logged("wait 4.5", "wait 13");

        Assert.Equal(new[] { "final_fm.pkm", "final_fm.rec" }, Directory.GetFiles(Auto("Copa")).Select(Path.GetFileName).Order().ToArray());
        Assert.Equal(new[] { "suelto_fm.pkm", "suelto_fm.rec" }, Directory.GetFiles(Auto("Importados")).Select(Path.GetFileName).Order().ToArray());
        Assert.Empty(Directory.GetFiles(inbox));
        Assert.True(File.Exists(Path.Combine(inbox, "hecho", "Copa__final.zip")));
        Assert.True(File.Exists(Path.Combine(inbox, "hecho", "suelto.zip")));
        Assert.Equal(0, Exports(log, "Copa__final.zip") + Exports(log, "Importados__suelto.zip"));
    }

    [Fact]
    public void TheExportKeyZipsTheNewestMatchAtOnceAndWithNoMatchWritesNothing()
    {
        // One hour back and one hour ahead make "nuevo" the newest file, whatever the clock reads
        // now.
        File.SetLastWriteTimeUtc(Match("Ahora", "viejo", "_fm.pkm")[0], DateTime.UtcNow.AddHours(-1));
        File.SetLastWriteTimeUtc(Match("Ahora", "nuevo", "_fm.pkm")[0], DateTime.UtcNow.AddHours(1));

        Assert.Equal(1, Exports(Game.Logged("key F8"), "Ahora__nuevo.zip"));
        Assert.Equal(new[] { "info.txt", "nuevo_fm.pkm" }, Entries(Out("Ahora__nuevo.zip")));

        string auto = Path.Combine(Game.Folder, "matches"), aside = auto + ".aparte";
        // With the matches folder moved aside, there is no match to export; the finally block puts
        // it back for the other tests.
        Directory.Move(auto, aside);
        try
        {
            int before = Directory.GetFiles(Out("")).Length;
            string log = Game.Logged("key F8");
            Assert.Equal(before, Directory.GetFiles(Out("")).Length);
            Assert.DoesNotContain("[Error", log);
        }
        finally { Directory.Move(aside, auto); }
    }
}
