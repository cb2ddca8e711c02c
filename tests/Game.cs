using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MatchTablets.Example;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatchTablets.Tests;

/// <summary>
/// The plugin loaded once for all the tests, as the example host loads it, with HOME in a folder
/// of its own. Each test shows its screen and runs the host's commands.
/// </summary>
static class Game
{
    public static readonly string Home = Directory.CreateTempSubdirectory("matchtablets-").FullName;
    /// <summary>The game's folder under Documents, found where the plugin made it.</summary>
    public static readonly string Folder;
    public static readonly string SampleScreen = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "screen.uxml"));

    static Game()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Host.Start();
        Host.Show("<UXML />");
        Host.Run("wait 0.1");
        Folder = Path.GetDirectoryName(Directory.GetDirectories(Home, "ML_Exportar", SearchOption.AllDirectories).Single());
    }

    public static UIDocument Show(string uxml) => Host.Show(uxml);

    public static void Run(params string[] commands) { foreach (string c in commands) Host.Run(c); }

    /// <summary>What the plugin logs while the commands run.</summary>
    public static string Logged(params string[] commands)
    {
        var w = new StringWriter();
        var old = Console.Out;
        Console.SetOut(w);
        try { Run(commands); }
        finally { Console.SetOut(old); }
        return w.ToString();
    }

    public static List<VisualElement> All(string name, VisualElement e = null)
    {
        e ??= Host.Document.rootVisualElement;
        var res = new List<VisualElement>();
        if (e.name == name) res.Add(e);
        for (int i = 0; i < e.childCount; i++) res.AddRange(All(name, e[i]));
        return res;
    }

    public static VisualElement Find(string name) => All(name).FirstOrDefault();
}
