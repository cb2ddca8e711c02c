/*
 * Tests the report's "Exportar CSV" button. Each test shows a screen, clicks the button and steps
 * frames with Frames. Between steps, Frames hides list rows outside their scroll viewport, as the
 * game's virtualised lists do. Written then finds the files named in the log. It checks that the
 * CSV starts with a UTF-8 preamble and that the JSON equals the zip's stats.json. It returns the
 * CSV text, the JSON and the zip's sorted entry names for the tests to compare.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MatchTablets.Example;
using SI.Bindable;
using UnityEngine.UIElements;
using Xunit;

namespace MatchTablets.Tests;

public class MatchReportTests
{
    /// <summary>
    /// These classes mark rows of the game's virtualised lists; Virtualise shows or hides only
    /// elements carrying one of them.
    /// </summary>
    private static readonly string[] RowClasses = { "streamed-object-list-item", "streamed-table__row" };

    /// <summary>
    /// Runs frames until the report ends (at most a minute), playing the game's
    /// virtualised lists: only the rows inside their viewport are shown. Returns the log.
    /// </summary>
    private static string Frames()
    {
        // Each Game.Logged call captures only its own step, so the log is gathered here across all
        // steps.
        var w = new StringWriter();
        // The loop takes steps of 1/16 s, at most 960 in the minute. Before every step it rechecks
        // the status and stops once the text starts with "LISTO" (written) or "SIN" (nothing to
        // read).
        for (float t = 0; t < 60f && !Status().StartsWith("LISTO") && !Status().StartsWith("SIN"); t += 0.0625f)
        {
            // Visibility is recomputed before every step because the report scrolls the lists
            // between frames.
            Virtualise(Host.Document.rootVisualElement);
            w.Write(Game.Logged("wait 0.0625"));
        }
        return w.ToString();
    }

    private static void Virtualise(VisualElement e, ScrollView sv = null)
    {
        // The nearest enclosing ScrollView is passed down the recursion; a nested ScrollView
        // replaces it for its own subtree.
        sv = e as ScrollView ?? sv;
        if (sv != null && RowClasses.Any(e.ClassListContains))
        {
            var (r, v) = (e.worldBound, sv.contentViewport.worldBound);
            // A row is shown only when its vertical span overlaps the viewport, using strict
            // comparisons. With a viewport at 80..160, a row at 120..160 shows, but a row at
            // 160..200 is hidden.
            e.style.display = r.y < v.yMax && r.yMax > v.y ? DisplayStyle.Flex : DisplayStyle.None;
        }
        for (int i = 0; i < e.childCount; i++) Virtualise(e[i], sv);
    }

    /// <summary>
    /// Two export buttons exist, so the status is the first text that differs from the idle label;
    /// with none, it is the idle label.
    /// </summary>
    private static string Status() => Game.All("ml-report-csv").Cast<Button>().Select(b => b.text).FirstOrDefault(t => t != "Exportar CSV") ?? "Exportar CSV";

    private static (string Csv, string Json, string[] Zip) Written(string log)
    {
        // Group 1 is the shared path of the .csv and .json without extension; group 2 is the zip's
        // file name, which is opened from PartidosMaster under the game folder.
        var m = Regex.Match(log, @"Informe escrito: (.*)\.csv \+ (\S+)");
        Assert.True(m.Success, log);
        byte[] csv = File.ReadAllBytes(m.Groups[1].Value + ".csv");
        Assert.Equal(Encoding.UTF8.GetPreamble(), csv.Take(3));
        string json = File.ReadAllText(m.Groups[1].Value + ".json");
        using var z = ZipFile.OpenRead(Path.Combine(Game.Folder, "PartidosMaster", m.Groups[2].Value));
        using (var r = new StreamReader(z.GetEntry("stats.json").Open())) Assert.Equal(json, r.ReadToEnd());
        // The three preamble bytes are skipped before decoding. Entry names are sorted so the
        // comparison does not depend on the order inside the zip.
        return (Encoding.UTF8.GetString(csv, 3, csv.Length - 3), json, z.Entries.Select(e => e.Name).Order().ToArray());
    }

    [Fact]
    public void ExportarCsvScrollsTheEventsAndEveryTabIntoCsvJsonAndTheMatchZip()
    {
        string match = Path.Combine(Game.Folder, "matches", "automatic", "Amistosos");
        Directory.CreateDirectory(match);
        // The two teams' names are written without spaces or accents; the test expects this file
        // among the zip's entries.
        File.WriteAllText(Path.Combine(match, "AtleticoSur_ClubNorte_fm.pkm"), "partido");
        Game.Show(Game.SampleScreen);
        Game.Run("wait 1");
        // One export button is expected in the title header and one in the tab buttons.
        Assert.Single(Game.All("ml-report-csv", Game.Find("TitleHeader")));
        Assert.Single(Game.All("ml-report-csv", Game.Find("TabButtons")));

        Game.Run("click Exportar CSV");
        Assert.Equal("Leyendo...", Status());
        var (csv, json, zip) = Written(Frames());

        // Each section is a "# " heading, a semicolon header and rows, followed by a blank line.
        // The Eventos rows run in minute order, and the text ends with an extra line break.
        Assert.Equal(string.Join(Environment.NewLine,
            "# Clave", "Jugador;Nota", "Ruiz;7.8", "Gómez;7.1", "Soto;6.4", "",
            "# Pases", "Jugador;Nota", "Ruiz;7.8", "Gómez;7.1", "Soto;6.4", "",
            "# Eventos", "Minuto;Lado;Jugador;Relacionado;Iconos",
            "12';V;Gómez;Vidal;game-concepts-goal", "67';L;Ruiz;;game-concepts-goal", "80';L;Soto;;game-concepts-yellow-card", "",
            "# Estadisticas de equipo", "Estadistica;Local;Visitante", "Posesión;55%;45%", "", ""), csv);
        Assert.Contains("\"nombres\":[\"Atlético Sur\",\"Club Norte\"],\"cabecera\":[\"Atlético Sur\",\"2 - 1\",\"Club Norte\"]", json);
        Assert.Contains("{\"min\":\"12'\",\"lado\":\"V\",\"jugador\":\"Gómez\",\"rel\":\"Vidal\",\"iconos\":\"game-concepts-goal\"}", json);
        Assert.Equal(new[] { "AtleticoSur_ClubNorte_fm.pkm", "info.txt", "stats.json" }, zip);
        Assert.Equal("LISTO: sube el zip a la web", Status());
        // About five seconds after finishing, the button is expected to return to its idle label.
        Game.Run("wait 5.1");
        Assert.Equal("Exportar CSV", Status());
    }

    [Fact]
    public void WhenTheEventsCardIsClosedItsTitleOpensItAndTheCloseButtonShutsIt()
    {
        Game.Show(Game.SampleScreen);
        var card = Game.Find("MatchEventsCard");
        // The events card starts closed, so the export must open it to read the rows.
        card.style.display = DisplayStyle.None;
        // The game's part: the title shows the card, the close control hides it.
        var title = Game.Find("TituloEncuentros");
        title.RegisterCallback<ClickEvent>(e => card.style.display = DisplayStyle.Flex);
        int closed = 0;
        ((SIButton)Game.Find("buttons-controls-pc-default")).clickable.clicked += () => { closed++; card.style.display = DisplayStyle.None; };

        Game.Run("wait 1", "click Exportar CSV");
        var (csv, _, _) = Written(Frames());

        Assert.Contains("# Eventos" + Environment.NewLine + "Minuto;Lado;Jugador;Relacionado;Iconos" + Environment.NewLine + "12';V;Gómez;Vidal", csv);
        // The close button is expected to be pressed exactly once, leaving the card hidden as it
        // was found.
        Assert.Equal(1, closed);
        Assert.Equal(DisplayStyle.None, card.style.display);
    }

    [Fact]
    public void FieldsAreQuotedTheScoreFallsBackAndNothingToReadWritesNothing()
    {
        // The minimal screen has two 40-high rows in an 80-high viewport, so both are visible; the
        // score comes from "Score" and the team names from TeamsBlock's texts.
        Game.Show("<UXML><TextElement name=\"Score\" text=\"3 - 0\" /><VisualElement name=\"MatchEventsCard\" style=\"width:600; height:300\">"
                  + "<VisualElement name=\"TitleHeader\" style=\"height:40\" />"
                  + "<VisualElement name=\"TeamsBlock\" style=\"top:40; height:40\"><TextElement text=\"Rojo\" /><TextElement text=\"Azul\" /></VisualElement>"
                  + "<ScrollView class=\"virtualised-list__scroll-view\" style=\"top:80; height:80\">"
                  + "<VisualElement class=\"streamed-object-list-item\" style=\"height:40\"><TextElement text=\"90+2\" /><TextElement text=\"O'Neil; Jr\" /></VisualElement>"
                  + "<VisualElement class=\"streamed-object-list-item\" style=\"top:40; height:40\"><TextElement text=\"45'\" /><TextElement text='Luis \"Flaco\"' /></VisualElement>"
                  + "</ScrollView></VisualElement></UXML>");
        Game.Run("wait 1", "click Exportar CSV");
        var (csv, json, zip) = Written(Frames());

        // Fields holding ";" or a quote are wrapped in quotes, with inner quotes doubled. The 45'
        // row is expected before 90+2, although it is second on screen.
        Assert.Contains(string.Join(Environment.NewLine, "45';L;\"Luis \"\"Flaco\"\"\";;", "90+2;L;\"O'Neil; Jr\";;"), csv);
        Assert.Contains("\"cabecera\":[\"Rojo\",\"3 - 0\",\"Azul\"]", json);
        Assert.Equal(new[] { "info.txt", "stats.json" }, zip);

        // This screen has a card and header but no rows, so the export should end with "SIN DATOS"
        // and write no new file to ML_Exportar.
        Game.Show("<UXML><VisualElement name=\"MatchEventsCard\"><VisualElement name=\"TitleHeader\" /></VisualElement></UXML>");
        int files = Directory.GetFiles(Path.Combine(Game.Folder, "ML_Exportar")).Length;
        Game.Run("wait 1", "click Exportar CSV");
        Frames();
        Assert.Equal("SIN DATOS", Status());
        Assert.Equal(files, Directory.GetFiles(Path.Combine(Game.Folder, "ML_Exportar")).Length);
    }
}
