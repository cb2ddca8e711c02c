/*
 * Checks what loading the plugin sets up. FriendlyDivision adds a Harmony prefix to
 * SIDropdown.SetChoices, and the per-frame parts add the menu, the two export buttons and the
 * import folder. The F7 key dumps the shown element tree to a text file in the BepInEx root.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using SI.Bindable;
using Xunit;

namespace MatchTablets.Tests;

public class StartTests
{
    [Fact]
    public void LoadingThePluginPatchesSetChoicesAndEachFrameRunsTheParts()
    {
        Game.Show(Game.SampleScreen);
        var patches = Harmony.GetPatchInfo(typeof(SIDropdown).GetMethod("SetChoices"));
        Assert.Contains(patches.Prefixes, p => p.PatchMethod.DeclaringType.Name == "FriendlyDivision");

        Game.Run("wait 0.5");
        Assert.Single(Game.All("ml-menu-own"));                     // MatchMenu.Tick
        Assert.Equal(2, Game.All("ml-report-csv").Count);           // MatchReport.EnsureButton
        Assert.True(Directory.Exists(Path.Combine(Game.Folder, "ML_Importar")));   // Exporter.Tick
    }

    [Fact]
    public void DumpKeyWritesOneLinePerElementInTheBepInExRoot()
    {
        Game.Show("<UXML><VisualElement name=\"a\" class=\"x y\"><TextElement text=\"uno&#10;dos\" />"
                  + "<Button name=\"b\" text=\"Ok\" style=\"display:none\" /></VisualElement></UXML>");
        // Earlier dumps are deleted so that Assert.Single finds only the file from this key press.
        foreach (string f in Directory.GetFiles(Paths.BepInExRootPath, "ml_dump_*.txt")) File.Delete(f);

        Game.Run("key F7");

        string file = Assert.Single(Directory.GetFiles(Paths.BepInExRootPath, "ml_dump_*.txt"));
        Assert.Matches(@"ml_dump_\d{6}\.txt$", file);
        // The root line is followed by one line per element: type, #name and .classes when set,
        // quoted text with newlines escaped, and the child count in brackets. A hidden element
        // adds "(oculto)", and each depth adds one space of indent.
        Assert.Equal(new[]
        {
            "=== UIDocument MainUIDocument",
            "VisualElement [1]",
            " VisualElement #a .x.y [2]",
            "  TextElement \"uno\\ndos\" [0]",
            "  Button #b \"Ok\" [0] (oculto)",
        }, File.ReadAllLines(file));
    }
}
