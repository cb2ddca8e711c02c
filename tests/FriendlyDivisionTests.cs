using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using FM.UI;
using SI.Bindable;
using SI.Core;
using Xunit;
using Choices = Il2CppSystem.Collections.Generic.List<SI.Core.TypedValue>;
using Record = SI.Core.Record;

namespace MatchTablets.Tests;

/// <summary>
/// The game's part: a rival dropdown whose bindings hold, within a scope with a child "Team", the
/// own team, Team.Division.Name and Team.Division.ClubsManagerRepList. In a first run the clubs'
/// names are already loaded; in the next they arrive only after the first SetChoices. The plugin
/// fetches once per run, so the tests share these runs.
/// </summary>
public class FriendlyDivisionTests
{
    // The game's record keys.
    private const uint K_VALUE = 1383036740u, K_CHILDREN = 876950356u, K_LABEL = 1903577654u, K_ID = 1886680684u, K_LIST_TEAM = 1415930221u;

    private sealed class Division
    {
        public SIDropdown Dropdown;
        public int CountBeforeNames;
        public string[] LabelsAfterNames;
        public string[] LabelsWithNamesLoaded;
    }

    private static readonly Lazy<Division> Scenario = new Lazy<Division>(() =>
    {
        var dd = (SIDropdown)Game.Show("<UXML><SIDropdown name=\"dropdown-secondary-club-name-icon\" /></UXML>").rootVisualElement[0];
        // The game's rival options, a fresh list for each SetChoices.
        Choices Rivals() => Options(("Clubes por reputación", true), ("Por región", true), ("Buscar club", false));

        // A run whose names are already loaded, and whose list ends in an entry with no team.
        var loaded = new[] { 1, 2 }.Select(i => new TeamReference { m_index = i }).ToArray();
        var a = Bind(dd, "Tercera", loaded, new Record());
        a.Set(a.Path(loaded[0], "Name"), TypedValue.Create("Real Oeste"));
        a.Set(a.Path(loaded[1], "Name"), TypedValue.Create("Propio"));
        dd.SetChoices(Rivals());
        var s = new Division { LabelsWithNamesLoaded = Labels(dd.m_choices) };
        NewRun();

        var teams = new[] { 7, 3, 9, 5 }.Select(i => new TeamReference { m_index = i }).ToArray();
        var b = Bind(dd, "Segunda Norte", teams);
        dd.SetChoices(Rivals());
        s.Dropdown = dd;
        s.CountBeforeNames = dd.m_choices.Count;
        string[] names = { "Unión Oeste", "Atlético Sur", "Racing Este", "Deportivo Norte" };
        for (int i = 0; i < teams.Length; i++) b.Set(b.Path(teams[i], "Name"), TypedValue.Create(names[i]));
        s.LabelsAfterNames = Labels(dd.m_choices);
        return s;
    });

    /// <summary>
    /// The game's bindings behind the dropdown: the own team (the second), the division's name and
    /// its list, a record per team and then the extra entries.
    /// </summary>
    private static Bindings Bind(SIDropdown dd, string division, TeamReference[] teams, params Record[] extra)
    {
        var b = new Bindings();
        var scope = b.Path(default(Bindings.Key), "Amistosos");
        b.Set(b.Path(scope, "Team"), Ref(teams[1]));
        b.Set(b.Path(scope, "Team.Division.Name"), TypedValue.Create(division));
        var list = new Choices();
        foreach (var t in teams) { var r = new Record(); r[K_LIST_TEAM] = Ref(t); list.Add(Ref(r)); }
        foreach (var r in extra) list.Add(Ref(r));
        b.Set(b.Path(scope, "Team.Division.ClubsManagerRepList"), Ref(list));
        dd.m_bindingSubsystem = b;
        dd.m_selectionValueBindingKey = b.Path(scope, "Rival");
        return b;
    }

    /// <summary>A new game run: the plugin fetches the division once per run.</summary>
    private static void NewRun()
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
        foreach (string f in new[] { "_requested", "_ready", "_listSeen" }) typeof(FriendlyDivision).GetField(f, Static).SetValue(null, false);
        foreach (string f in new[] { "_names", "_ids" }) ((IDictionary)typeof(FriendlyDivision).GetField(f, Static).GetValue(null)).Clear();
    }

    private static TypedValue Ref(Il2CppSystem.Object o)
    {
        var r = TypedValue.GetReferenceTypedValue();
        r.SetValue(o);
        return r;
    }

    private static Choices Options(params (string Label, bool Category)[] options)
    {
        var list = new Choices();
        foreach (var (label, category) in options)
        {
            var value = new DynamicReference();
            value[K_LABEL] = TypedValue.Create(label);
            var o = new DynamicReference();
            o[K_VALUE] = Ref(value);
            if (category) o[K_CHILDREN] = Ref(new Choices());
            list.Add(Ref(o));
        }
        return list;
    }

    private static Record Rec(TypedValue v) => v.TryCast<ReferenceTypedValue>().Value.TryCast<Record>();
    private static string Label(TypedValue option) => Rec(Rec(option)[K_VALUE])[K_LABEL].Get<string>();
    private static string[] Labels(Choices choices) => Enumerable.Range(0, choices.Count).Select(i => Label(choices[i])).ToArray();

    [Fact]
    public void TheRivalDropdownGainsTheDivisionsClubsSortedWithoutTheOwnOnceTheirNamesArrive()
    {
        var s = Scenario.Value;
        Assert.Equal(3, s.CountBeforeNames);

        Assert.Equal(new[] { "Clubes por reputación", "Por región", "Equipos de mi división (Segunda Norte)", "Buscar club" }, s.LabelsAfterNames);
        var choices = s.Dropdown.m_choices;
        var clubs = Rec(choices[2])[K_CHILDREN].TryCast<ReferenceTypedValue>().Value.TryCast<Choices>();
        Assert.Equal(new[] { "Deportivo Norte", "Racing Este", "Unión Oeste" }, Labels(clubs));
        Assert.Equal(new[] { 5, 9, 7 }, Enumerable.Range(0, clubs.Count).Select(i => Rec(Rec(clubs[i])[K_VALUE])[K_ID].Get<int>()));

        Assert.Equal(new[] { "Clubes por reputación", "Por región", "Equipos de mi división (Tercera)", "Buscar club" }, s.LabelsWithNamesLoaded);
    }

    [Fact]
    public void TheCategoryGoesInOnceAndOnlyIntoRivalLists()
    {
        var s = Scenario.Value;
        s.Dropdown.SetChoices(s.Dropdown.m_choices);
        Assert.Equal(4, s.Dropdown.m_choices.Count);

        var other = new SIDropdown { name = "otro" };
        other.SetChoices(Options(("Por región", true), ("Clubes por reputación", true), ("Favoritos", true)));
        Assert.Equal("Equipos de mi división (Segunda Norte)", Labels(other.m_choices)[3]);

        other.SetChoices(Options(("Por región", true), ("Favoritos", true), ("Buscar club", false)));
        Assert.Equal(3, other.m_choices.Count);

        var few = new SIDropdown { name = s.Dropdown.name };
        few.SetChoices(Options(("Clubes por reputación", true), ("Buscar club", false)));
        Assert.Equal(2, few.m_choices.Count);
    }
}
