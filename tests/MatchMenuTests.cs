/*
 * Checks the plugin's two drop-down menus, which take the place of the match screen's chart
 * buttons. ShowAndRecordPresses shows the sample screen and hooks each listed game button so that
 * its name is recorded when pressed. Each test then drives the host with "wait" and "click <text>"
 * commands. It asserts which popups exist and which game buttons were pressed, in order.
 */
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;
using UnityEngine.UIElements;
using Xunit;

namespace MatchTablets.Tests;

public class MatchMenuTests
{
    /// <summary>
    /// These are the ten chart buttons the menus are expected to hide: five own-team buttons ending
    /// in the rival toggle, and five "o"-prefixed rival buttons ending in the own toggle.
    /// </summary>
    private static readonly string[] GameButtons =
    {
        "mc-heath-button", "mc-pass-button", "mc-avgh-button", "mc-form-button", "mc-toggle-opp",
        "mc-oheath-button", "mc-opass-button", "mc-oavgh-button", "mc-oform-button", "mc-toggle-own",
    };

    /// <summary>Shows the sample screen and records the game buttons that get pressed.</summary>
    private static List<string> ShowAndRecordPresses()
    {
        Game.Show(Game.SampleScreen);
        var pressed = new List<string>();
        // b is declared inside the loop body, so each handler captures its own button, and the
        // list keeps the presses in the order they happen.
        foreach (string n in GameButtons) { var b = (SIButton)Game.Find(n); b.clickable.clicked += () => pressed.Add(b.name); }
        // The hooks are attached before any frame runs, so any press made while the plugin builds
        // its menus during this wait is recorded too.
        Game.Run("wait 0.5");
        return pressed;
    }

    /// <summary>
    /// Gives the names of the direct children in order, so a layout can be compared as one array.
    /// </summary>
    private static string[] Children(VisualElement e) => Enumerable.Range(0, e.childCount).Select(i => e[i].name).ToArray();

    [Fact]
    public void TheMenusReplaceTheChartButtonsAndAnOptionPressesTheGamesButton()
    {
        var pressed = ShowAndRecordPresses();
        Game.Run("wait 2");
        Assert.All(GameButtons, n => Assert.Equal(DisplayStyle.None, Game.Find(n).style.display));
        Assert.Equal(new[] { "mc-wrap", "ml-menu-own", "ml-menu-opp" }, Children(Game.Find("mc-bar")));
        Assert.Equal("Mi equipo v", ((Button)Game.Find("ml-menu-own")).text);

        Game.Run("click Mi equipo v");
        var pop = Assert.Single(Game.All("ml-menu-popup"));
        var anchor = Game.Find("ml-menu-own").worldBound;
        // The popup is expected at the own menu button's left edge, 4 units below its bottom edge;
        // comparing tuples checks both coordinates at once.
        Assert.Equal((anchor.x, anchor.yMax + 4), (pop.style.left, pop.style.top));
        Assert.Equal(new[] { "[Nuestro equipo] Calor", "[Nuestro equipo] Pases", "[Nuestro equipo] Pos. medias", "[Nuestro equipo] Formación" },
                     Enumerable.Range(0, pop.childCount).Select(i => ((Button)pop[i]).text));
        // Clicking the same menu button again is expected to close its popup.
        Game.Run("click Mi equipo v");
        Assert.Empty(Game.All("ml-menu-popup"));
        Game.Run("click Rival v", "wait 7.5");
        Assert.Single(Game.All("ml-menu-popup"));
        // The rival popup is still open after 7.5 s and gone one second later, so it closes on its
        // own between 7.5 and 8.5 s.
        Game.Run("wait 1");
        Assert.Empty(Game.All("ml-menu-popup"));

        Game.Run("click Mi equipo v", "click [Nuestro equipo] Pases", "wait 1");
        Assert.Empty(Game.All("ml-menu-popup"));
        Assert.Equal(new[] { "mc-pass-button" }, pressed);
    }

    [Fact]
    public void TheOtherModeIsToggledFirstAndWithNoSwapTheMenuGivesUp()
    {
        var pressed = ShowAndRecordPresses();
        // Nothing swaps the panels here, so the menu presses only the rival toggle, never the
        // target button, and logs that it gave up within 12 s.
        string log = Game.Logged("click Rival v", "click [Rival] Calor rival", "wait 12");
        Assert.Equal(new[] { "mc-toggle-opp" }, pressed);
        Assert.Contains("no encontre el boton destino", log);

        // The game's handler: the toggle swaps the own and the rival panels.
        pressed = ShowAndRecordPresses();
        ((SIButton)Game.Find("mc-toggle-opp")).clickable.clicked += () =>
        {
            Game.Find("mc-own").style.display = DisplayStyle.None;
            Game.Find("mc-opp").style.display = DisplayStyle.Flex;
        };
        // With the swap in place, the toggle is pressed first and then the rival heat button,
        // within 2 s.
        Game.Run("click Rival v", "click [Rival] Calor rival", "wait 2");
        Assert.Equal(new[] { "mc-toggle-opp", "mc-oheath-button" }, pressed);
    }
}
