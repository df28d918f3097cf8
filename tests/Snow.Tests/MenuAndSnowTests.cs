/*
 * The snow amount over time, the hotkeys and the menu, played in the stand-in game the way a
 * player plays them: Ctrl+Alt keys, clicks and drags on the 1920x1080 screen (the menu's controls
 * start at x 1454), read back from the log, the menu on screen and the files in UserData/DynamicSnow.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Snow.Tests;

public class MenuAndSnowTests
{
    /// <summary>
    /// Menu opens the menu; NoSnow starts a session with snowfall off.
    /// </summary>
    private const string Menu = "keys ctrl+alt+F10", NoSnow = """{ "Snowing": false }""";

    [Fact]
    public void Job03_SnowAmount_SnowingRaisesAndAutosaves_RestartGoesOnFromSaved_MeltingLowers()
    {
        var park = new Park();
        park.Write("config.json", """{ "AccumulationMinutes": 1 }""");
        // Snow returns each shown snow percentage in order; [0] is the first menu screen.
        var snowed = Snow(park.Play("wait 22", Menu, "screen"))[0];
        // The saved fraction is scaled to a percentage so it can be compared with the menu.
        var saved = Saved(park, "InitialCoverage") * 100;
        // The autosaved value must be above 15 and below the shown amount, so the save lags behind
        // the display.
        Assert.True(saved > 15 && saved < snowed, $"saved {saved}, shown {snowed}");
        // Second session: a menu screen at start, then a second one after F7 and two seconds of
        // melting.
        var again = Snow(park.Play("wait 4", Menu, "screen", "keys ctrl+alt+F7", "wait 2", "screen"));
        // The restart begins within 3 points of the saved value, and melting takes off more than
        // 4.5 points, the drop at melt start, within two seconds.
        Assert.True(again[0] >= saved && again[0] < saved + 3 && again[1] < again[0] - 4.5, $"saved {saved}, then {string.Join(" / ", again)}");
    }

    [Fact]
    public void Job11_Hotkeys_EachCtrlAltKeyActs_SnowfallAndMeltingAlsoSwitchBackOutsideThePark()
    {
        var park = new Park();
        park.Write("config.json", NoSnow);
        var log = park.Play("wait 4", Menu, "keys ctrl+alt+F8", "screen", "keys ctrl+alt+F9", "keys ctrl+alt+F7", "keys ctrl+alt+F5",
            "keys ctrl+alt+F6", "keys ctrl+alt+F4", "screen", "keys ctrl+alt+F11", "keys ctrl+alt+F12", "screen", Menu, "screen",
            "scene Hauptmenue", "wait 1", Menu, "keys ctrl+alt+F8", "screen", "keys ctrl+alt+F8", "keys ctrl+alt+F7", "keys ctrl+alt+F7", "screen");
        // Screens counts only dumps that contain the menu box, so of the six screen commands five
        // must count.
        var screens = Screens(log).Select(s => string.Join("\n", s)).ToArray();
        Assert.Equal(5, screens.Length);
        // The last two counted screens come from Hauptmenue: F8 starts snowfall there, then F8
        // stops it and two F7 presses switch melting on and off again.
        Assert.Contains(") Schneefall STOPPEN", screens[3]);
        Assert.Contains(") Modus: Schmelzen gestoppt", screens[4]);
        Assert.Contains(") Schneefall STARTEN", screens[4]);
        // Both switches were saved back as off.
        Assert.Contains("\"Snowing\": false", park.Read("config.json"));
        Assert.Contains("\"Melting\": false", park.Read("config.json"));
        Assert.Contains(") Modus: Schneefall | Klicks: 0", screens[0]);
        Assert.Contains("Soforttest: 100% Schnee.", log);
        // F9 gives 100%, and the following F7 starts melting with its 4.5-point drop, leaving
        // 95.5%.
        Assert.Contains("SCHMELZEN: True | Deckung 95.5%", log);
        Assert.Contains("Soforttest: 0% Schnee.", log);
        Assert.Contains("Kurzer Test-Pulverstoss angefordert", log);
        // By the second screen F5 has set the snow to 0%.
        Assert.Contains(") Schnee: 0.0%", screens[1]);
        Assert.DoesNotContain("Auf einer kahlen Flaeche: STRG+ALT+F4", screens[1]);
        Assert.NotEmpty(park.Read("ground_probe.txt"));
        Assert.Contains(") Seite: PULVER (STRG+ALT+F11 wechseln)", screens[2]);
        Assert.Contains(") QUALITAET", screens[2]);
    }

    [Fact]
    public void Job12_Menu_FivePages_PresetStepperToggleDragAndSave()
    {
        var park = new Park();
        park.Write("config.json", NoSnow);
        // Tabs lie at y 361 at x 1493, 1580, 1667, 1754 and 1841, one per page, as in the hit-test
        // table below.
        var log = park.Play("wait 4", Menu, "click 1805 667", "wait 0.3", "click 1846 407", "click 1580 361", "click 1667 361", "wait 0.3",
            "click 1667 522", "click 1754 361", "drag 1500 525 1537", "click 1841 361", "wait 0.3", "click 1667 733", "click 1493 361", "screen");
        foreach (var page in new[] { "PULVER / PROZENTREGLER", "KREUZ / SCHNEE", "EXTRAS / FLOCKEN / LICHT", "WOLKEN beim Schneefall", "WINTER / BODEN" })
            Assert.Contains("Menue-Seite: " + page, log);
        var screen = string.Join("\n", Screens(log)[0]);
        // The final screen is taken on the first page after all the clicks; the mode and three
        // button clicks show there.
        Assert.Contains(") Modus: Schneesturm | Klicks: 3", screen);
        Assert.Contains(") Schneeflocken-Menge: 100%", screen);
        Assert.Contains(") Schmelzdauer: 1.5 Minuten", screen);
        Assert.Contains(") Schneefall STOPPEN", screen);
        var config = park.Read("config.json");
        Assert.Contains("\"EnableCrossPowder\": false", config);
        // The setting is read back from the saved file as a number.
        Assert.Equal(20.0, Saved(park, "LightSnowAmountPercent"));
    }

    [Fact]
    public void Coverage_RisesByIntensityOverAccumulationMinutes_DropsAtMeltStart_FallsByMeltingMinutes_StopsAtZeroForGood()
    {
        var park = new Park();
        park.Write("config.json", """{ "Snowing": false, "AccumulationMinutes": 0.25, "SnowfallIntensity": 0.5, "MeltingMinutes": 0.5 }""");
        var log = park.Play("wait 4", "keys ctrl+alt+F8", "wait 6", "keys ctrl+alt+F8", Menu, "screen",
            "keys ctrl+alt+F7", "wait 3", "keys ctrl+alt+F7", "keys ctrl+alt+F7", "wait 1", "screen");
        // 182 frames of snow at 0.5 / 15 s; the melt start takes 4.5 points, then 92 frames at 1 / 30 s.
        Assert.Equal([20.2, 0.0], Snow(log));
        Assert.Contains("SCHMELZEN: True | Deckung 15.7% | Dauer 0.5 Minuten", log);
        Assert.Contains("SCHMELZEN: False | Deckung 5.5%", log);
        // Starting the melt again takes another 4.5 points: 5.5 − 4.5 = 1.0, and the last second
        // melts it down to zero.
        Assert.Contains("SCHMELZEN: True | Deckung 1.0%", log);
        Assert.Contains(") Modus: Geschmolzen – 0% Schnee", log);
        // Once the snow reaches zero, melting is switched off and saved that way.
        Assert.Contains("\"Melting\": false", park.Read("config.json"));
        var restart = park.Play("wait 4", Menu, "wait 1", "screen");
        // The next session starts paused, and melting does not resume.
        Assert.Contains(") Modus: Pause | Klicks: 0", restart);
        Assert.DoesNotContain("Schmelzen AKTIV", restart);
    }

    [Theory]
    [InlineData("null", false)]
    [InlineData("""{ "Snowing": tru""", true)]
    public void Settings_NullOrUnreadableFile_GivesDefaultsWrittenBack(string file, bool warned)
    {
        var park = new Park();
        park.Write("config.json", file);
        // Play without commands: the session only loads and writes back the config.
        var log = park.Play();
        var config = park.Read("config.json");
        Assert.Contains("\"AccumulationMinutes\": 8,", config);
        Assert.Contains("\"GroundCellMeters\": 1.15,", config);
        Assert.Contains("\"Snowing\": true,", config);
        // A JSON null gives the defaults without a warning; truncated JSON gives them with one.
        Assert.Equal(warned, log.Contains("[DynamicSnow] [WARNING] [DynamicSnow] config.json: "));
    }

    [Fact]
    public void MenuHitTest_ClickAtCentreOfDrawnControl_ChangesOnlyThatControlsRow_OnEveryPage()
    {
        // Per page: its tab, then the centres of its drawn steppers and toggles.
        string[][] pages = [["1493 361", "1808 407", "1846 479", "1808 545", "1846 611"],
            ["1580 361", "1808 403", "1846 445", "1808 487", "1808 529", "1846 571", "1808 613", "1846 655"],
            ["1667 361", "1808 403", "1846 445", "1667 522"], ["1754 361", "1667 412", "1667 456", "1808 506"],
            ["1841 361", "1667 422", "1808 480", "1846 480"]];
        var park = new Park();
        park.Write("config.json", NoSnow);
        // Each point is paired with whether it is its page's tab, which is the first entry of each
        // page.
        var clicks = pages.SelectMany(p => p.Select((point, i) => (point, tab: i == 0))).ToArray();
        // Every click is followed by a wait and a screen, so screens[i] shows the menu after
        // clicks[i].
        var screens = Screens(park.Play(["wait 4", Menu, .. clicks.SelectMany(c => new[] { "click " + c.point, "wait 0.3", "screen" })]));
        for (int i = 0; i < clicks.Length; i++)
        {
            // Tab clicks change the whole page and are skipped; since the first click is a tab,
            // screens[i - 1] always exists.
            if (clicks[i].tab) continue;
            var p = clicks[i].point.Split(' ').Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            // The clicked control is the single Button on the screen before the click whose
            // rectangle holds the point, with edges treated as half-open.
            var button = screens[i - 1].Single(l => l.StartsWith("Button") && Rect(l) is var r && p[0] >= r[0] && p[0] < r[0] + r[2] && p[1] >= r[1] && p[1] < r[1] + r[3]);
            // Only lines that are new or changed within y 380 to 790 count, the controls area
            // below the tabs at y 361.
            var changed = screens[i].Except(screens[i - 1]).Where(l => Rect(l)[1] is >= 380 and < 790).ToArray();
            // Every changed line must share the button's y, so a click alters only its own row.
            Assert.True(changed.Length > 0 && changed.All(l => Rect(l)[1] == Rect(button)[1]), $"click {clicks[i].point} on {button}: {string.Join(" / ", changed)}");
        }
    }

    [Fact]
    public void MenuClick_ActsOnce_ButtonCountsOneKlick_StepperStepsOnce_ProfileCyclesOnce()
    {
        var park = new Park();
        park.Write("config.json", NoSnow);
        // Three clicks, each followed by a wait: a button, a stepper and the profile control.
        var log = park.Play("wait 4", Menu, "click 1776 318", "wait 0.3", "click 1846 479", "wait 0.3", "click 1816 834", "wait 0.3", "screen");
        // Each log entry must appear once, so no click acts twice.
        Assert.Single(Regex.Matches(log, "UI-Klick #"));
        Assert.Single(Regex.Matches(log, "Soforttest: 100% Schnee"));
        Assert.Single(Regex.Matches(log, "Performance: "));
        Assert.Contains(") Modus: Profil: QUALITAET | Klicks: 1", log);
        Assert.Contains(") Schneeflocken-Menge: 65%", log);
    }

    [Fact]
    public void SliderDrag_SetsValueFromReleasePosition_AndSavesIt()
    {
        var park = new Park();
        // Each drag starts at x 1500 and is released at the last value; the tab clicks in between
        // move to the next page first.
        var log = park.Play("wait 4", Menu, "drag 1500 430 1661.5", "screen", "click 1580 361", "wait 0.3", "drag 1500 674 1557.75",
            "click 1667 361", "wait 0.3", "drag 1500 462 1900", "screen");
        Assert.Contains(") Schmelzdauer: 2.6 Minuten", log);
        Assert.Contains(") Kreuz-Schneeaufbau im Stillstand: 100%", log);
        Assert.Contains(") Kreuz-Schneeabtrag bei Fahrt: 55%", log);
        // The value saved is the one shown, within 0.001.
        Assert.Equal(2.6, Saved(park, "MeltingMinutes"), 0.001);
        Assert.Equal(75.0, Saved(park, "PowderVisibilityPercent"));
        Assert.Equal(100.0, Saved(park, "CrossReturnPercent"));
    }

    /// <summary>
    /// A decimal comma is turned into a point, so "20,2" reads as 20.2.
    /// </summary>
    private static double Number(string text) => double.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);
    /// <summary>
    /// Collects every shown snow percentage in order of appearance.
    /// </summary>
    private static double[] Snow(string log) => Regex.Matches(log, @"\) Schnee: ([\d.,]+)%").Select(m => Number(m.Groups[1].Value)).ToArray();
    /// <summary>
    /// Reads the first number after the key in the saved config; a missing key leaves an empty
    /// group, and parsing that throws.
    /// </summary>
    private static double Saved(Park park, string key) => Number(Regex.Match(park.Read("config.json"), "\"" + key + "\": ([-+\\d.eE]+)").Groups[1].Value);
    /// <summary>
    /// Each part after a menu box header is one screen; only its Label and Button lines are kept,
    /// so other log text between screens drops out.
    /// </summary>
    private static string[][] Screens(string log) => log.Split("Box (1440, 42,")[1..].Select(s => s.Split('\n').Where(l => l.StartsWith("Label") || l.StartsWith("Button")).ToArray()).ToArray();
    /// <summary>
    /// Parses the first bracketed group as floats separated by ", ": a line "Button (10, 20, 30,
    /// 40) x" gives [10, 20, 30, 40], read as x, y, width, height.
    /// </summary>
    private static float[] Rect(string line) => Regex.Match(line, @"\(([^)]*)\)").Groups[1].Value.Split(", ").Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
}
