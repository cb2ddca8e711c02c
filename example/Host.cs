// The example host: does what BepInEx and Unity do for the plugin, no more. It sets the BepInEx
// root, makes the UIDocument "MainUIDocument" from a UXML file, loads the [BepInPlugin] class of
// the plugin's assembly, then runs frames for the commands on standard input:
//   wait S      frames for S seconds of unscaled time
//   key NAME    that KeyCode is down for one frame
//   click TEXT  clicks the first shown element whose name or text is TEXT
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace MatchTablets.Example;

public static class Host
{
    /// <summary>16 frames a second, an exact binary fraction so that times add up exactly.</summary>
    public const float FrameTime = 0.0625f;
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Host");
    public static UIDocument Document { get; private set; }

    public static void Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- SCREEN.uxml"); Environment.Exit(2); }
        Start();
        Show(File.ReadAllText(args[0]));
        string line;
        while ((line = Console.ReadLine()) != null) Run(line);
    }

    /// <summary>Sets the BepInEx root and loads the plugin, as BepInEx does.</summary>
    public static void Start()
    {
        // Documents is $HOME here: .NET finds it through XDG_DOCUMENTS_DIR.
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Environment.GetEnvironmentVariable("HOME"));
        Paths.BepInExRootPath = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "BepInEx")).FullName;
        var type = Assembly.Load("MatchTablets").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var info = type.GetCustomAttribute<BepInPlugin>();
        Log.LogInfo("Loading [" + info.Name + " " + info.Version + "]");
        ((BasePlugin)Activator.CreateInstance(type)).Load();
    }

    /// <summary>Replaces the UIDocument "MainUIDocument" with one made from the UXML text.</summary>
    public static UIDocument Show(string uxml)
    {
        if (Document != null) UnityEngine.Object.Destroy(Document);
        Document = new UIDocument { name = "MainUIDocument" };
        foreach (var x in XElement.Parse(uxml).Elements()) Document.rootVisualElement.Add(Make(x));
        return Document;
    }

    /// <summary>Tags are the stand-in class names; attributes name, class, text and style.</summary>
    private static VisualElement Make(XElement x)
    {
        var type = typeof(VisualElement).Assembly.GetTypes().FirstOrDefault(t => t.Name == x.Name.LocalName && typeof(VisualElement).IsAssignableFrom(t))
                   ?? throw new InvalidDataException("unknown element: " + x.Name.LocalName);
        var e = (VisualElement)Activator.CreateInstance(type);
        e.name = (string)x.Attribute("name");
        foreach (string c in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
        if (e is TextElement t) t.text = (string)x.Attribute("text");
        foreach (string rule in ((string)x.Attribute("style") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = rule.Split(':');
            string k = kv[0].Trim(), v = kv[1].Trim();
            if (k == "display") { e.style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; continue; }
            float px = float.Parse(v.Replace("px", ""), CultureInfo.InvariantCulture);
            switch (k)
            {
                case "left": e.style.left = px; break;
                case "top": e.style.top = px; break;
                case "width": e.style.width = px; break;
                case "height": e.style.height = px; break;
                default: throw new InvalidDataException("unknown style: " + k);
            }
        }
        foreach (var c in x.Elements()) e.Add(Make(c));
        return e;
    }

    /// <summary>Runs the frames for one command.</summary>
    public static void Run(string command)
    {
        string[] p = command.Trim().Split(' ', 2);
        switch (p[0])
        {
            case "wait":
                for (int i = (int)Math.Round(float.Parse(p[1], CultureInfo.InvariantCulture) / FrameTime); i > 0; i--) Frame.Run(FrameTime);
                break;
            case "key":
                Frame.Run(FrameTime, Enum.Parse<KeyCode>(p[1]));
                break;
            case "click":
                Click(p[1]);
                Frame.Run(FrameTime);
                break;
            case "":
                break;
            default:
                Log.LogWarning("unknown command: " + command);
                break;
        }
    }

    /// <summary>An SIButton is submitted; anything else, a Button among them, is sent a ClickEvent.</summary>
    private static void Click(string what)
    {
        var e = Find(Document.rootVisualElement, what);
        if (e == null) { Log.LogWarning("nothing shown is named or reads " + what); return; }
        Log.LogInfo("click " + what);
        if (e is SIButton b) { b.Submit(); return; }
        var ev = ClickEvent.GetPooled();
        ev.target = e;
        e.SendEvent(ev);
    }

    private static VisualElement Find(VisualElement e, string what)
    {
        if (e.resolvedStyle.display == DisplayStyle.None) return null;
        if (e.name == what || (e as TextElement)?.text == what) return e;
        for (int i = 0; i < e.childCount; i++)
        {
            var f = Find(e[i], what);
            if (f != null) return f;
        }
        return null;
    }
}
