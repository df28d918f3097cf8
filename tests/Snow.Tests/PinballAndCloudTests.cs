/*
 * PinballSnow (job 16) and the cloud rules of job 10, played in the stand-in game the way a player
 * plays them and read from what the player sees: the log, the menu's WOLKEN page on screen, the
 * files in UserData/DynamicSnow and the `objects` lines of the Flipper's snow skins and powder.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Snow.Tests;

public class PinballAndCloudTests
{
    // The WOLKEN tab and the controls of the cloud page (menu controls start at x = 1454).
    private const string CloudTab = "click 1840 360", Toggle = "click 1600 420", Minus = "click 1808 480",
        Plus = "click 1846 480", TestButton = "click 1600 570", Learn = "click 1600 615";

    private static string[] Lines(string log, string part) => log.Split('\n').Where(l => l.Contains(part)).ToArray();
    private static float Coverage(string line) =>
        float.Parse(Regex.Match(line, @"_SnowCoverage=([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
    private static string[] Weather(string log) => Lines(log, "[Spiel] Wetter").Select(l => l.Trim()).ToArray();
    /// <summary>The screen dumps in order (each starts with the menu's box).</summary>
    private static string[] Screens(string log) => log.Split("Box (1440, 42, 465, 810)").Skip(1).ToArray();

    [Fact]
    public void Job16_PinballSnow_CoatsFlipperBeforeGroundScan_SpinningShedsAndPuffs_CoatsGoWithTheScene()
    {
        var park = new Park();
        park.Write("config.json", """{ "PowderAmountPercent": 100, "PowderDurationPercent": 100 }""");
        var log = park.Play("wait 4", "keys ctrl+alt+F9", "spin flipper 90", "wait 3",
            "objects [DynamicSnow] GPU Skin Platte_LOD0", "objects [DynamicSnow] GPU Skin gondelSitze", "objects [DynamicSnow] Pinball",
            "scene Hauptmenue", "wait 4", "keys ctrl+alt+F10", "screen", "objects [DynamicSnow]",
            "scene Altwalder_Kirmes 2", "wait 4", "objects [DynamicSnow] GPU Skin Platte_LOD0");
        // PinballSnow binds once a park load; the two binds cut the log, and the other scene is marked by the menu's status.
        var parks = log.Split("[PinballSnow] [Pinball-Schnee] Platte=True, Gondeln=12/12");
        Assert.Equal(3, parks.Length);
        var first = parks[1].Split("Status: Warte auf Altwalder_Kirmes 2");
        Assert.Equal(2, first.Length);
        // The plate's own mesh carries the Pinball coat, not the ground coat: it was coated before the ground scan.
        var plate = Assert.Single(Lines(first[0], "GPU Skin Platte_LOD0"));
        Assert.Contains("material=[DynamicSnow] Coat_Pinball_Platte_LOD0", plate);
        Assert.InRange(Coverage(plate), 0f, 0.9f);
        var gondolas = Lines(first[0], "GPU Skin gondelSitze");
        Assert.Equal(12, gondolas.Length);
        Assert.All(gondolas, g => { Assert.Contains("Coat_Pinball_gondel.0", g); Assert.InRange(Coverage(g), 0f, 0.99f); });
        var puff = Assert.Single(Lines(first[0], "[DynamicSnow] Pinball Pulver |"));
        Assert.True(int.Parse(Regex.Match(puff, @"particles=(\d+)").Groups[1].Value) > 0, puff);
        Assert.DoesNotContain("GPU Skin", first[1]);
        Assert.DoesNotContain("Pinball Pulver", first[1]);
        Assert.Contains("material=[DynamicSnow] Coat_Pinball_Platte_LOD0", Assert.Single(Lines(parks[2], "GPU Skin Platte_LOD0")));
        Assert.DoesNotContain("ERROR", log);
    }

    [Fact]
    public void PinballSnow_WithoutDynamicSnow_WarnsOnceAndDoesNothing()
    {
        var log = new Park("PinballSnow").Play("wait 4", "spin flipper 90", "tilt flipper 30", "wait 2", "objects [DynamicSnow]");
        Assert.Single(Lines(log, "[PinballSnow] [WARNING] DynamicSnow fehlt."));
        Assert.DoesNotContain("Pinball-Schnee", log);
        Assert.DoesNotContain("[DynamicSnow]", log);
        Assert.DoesNotContain("ERROR", log);
    }

    [Fact]
    public void PinballSnow_TiltAlone_ShedsAndPuffsThePlatesSnowButNotTheGondolas()
    {
        var log = new Park().Play("wait 4", "keys ctrl+alt+F9", "wait 2", "objects [DynamicSnow] Pinball", "tilt flipper 30", "wait 3",
            "objects [DynamicSnow] GPU Skin Platte_LOD0", "objects [DynamicSnow] GPU Skin gondelSitze", "objects [DynamicSnow] Pinball");
        // The still ride made no powder; the tilted plate did.
        Assert.Single(Lines(log, "[DynamicSnow] Pinball Pulver |"));
        Assert.True(log.IndexOf("Pinball Pulver |") > log.IndexOf("GPU Skin gondelSitze"));
        Assert.InRange(Coverage(Assert.Single(Lines(log, "GPU Skin Platte_LOD0"))), 0f, 0.8f);
        var gondolas = Lines(log, "GPU Skin gondelSitze");
        Assert.Equal(12, gondolas.Length);
        Assert.All(gondolas, g => Assert.Equal(1f, Coverage(g)));
    }

    [Fact]
    public void Clouds_AutomaticChoiceIsTheCloudyLabel_LearningIsRefusedWhileApplied_LearnedWeatherIsUsed()
    {
        var park = new Park();
        var log = park.Play("wait 4", "keys ctrl+alt+F10", CloudTab, "screen", Learn, "screen",
            "keys ctrl+alt+F8", "weather 3", "wait 0.3", Learn, "screen", "weather 1", "keys ctrl+alt+F8", "wait 1");
        var screens = Screens(log);
        Assert.Contains("Bewoelkt-Profil: 2/5", screens[0]);
        Assert.Contains("Status: Zuerst Schnee STOPPEN; im Spiel Bewoelkt waehlen, dann lernen", screens[1]);
        Assert.Contains("Status: Spielprofil 3 als Bewoelkt gespeichert", screens[2]);
        Assert.Contains("Bewoelkt-Profil: 3/5", screens[2]);
        Assert.Equal(["[Spiel] Wetter: Bewoelkt", "[Spiel] Wetter: Sonnig", "[Spiel] Wetter: Nebel", "[Spiel] Wetter: Sonnig", "[Spiel] Wetter: Nebel"], Weather(log));
        Assert.Contains("\"CloudyWeatherProfileIndex\": 2", park.Read("config.json"));
    }

    [Fact]
    public void Clouds_ConfiguredProfileBeyondTheCount_IsClampedToTheLast_MinusAndPlusStepFromTheShownProfile()
    {
        var park = new Park();
        park.Write("config.json", """{ "CloudyWeatherProfileIndex": 7 }""");
        var log = park.Play("wait 4", "keys ctrl+alt+F10", CloudTab, "screen", Minus, "wait 1", "screen", Plus, "wait 1", "screen");
        var screens = Screens(log);
        Assert.Contains("Bewoelkt-Profil: 5/5", screens[0]);
        // Minus steps from the shown (clamped) profile 5, not from the stored 7.
        Assert.Contains("Bewoelkt-Profil: 4/5", screens[1]);
        Assert.Contains("Bewoelkt-Profil: 5/5", screens[2]);
        // Each step hands the weather back and clicks the newly chosen profile.
        Assert.Equal(["[Spiel] Wetter: Gewitter", "[Spiel] Wetter: Sonnig", "[Spiel] Wetter: Regen", "[Spiel] Wetter: Sonnig", "[Spiel] Wetter: Gewitter"], Weather(log));
        Assert.Contains("\"CloudyWeatherProfileIndex\": 4", park.Read("config.json"));
    }

    [Fact]
    public void Clouds_TestButtonNeedsSnowThenReclicks_ToggleOffRestoresAndStops_DiagnosticsReportTheClick()
    {
        var park = new Park();
        park.Write("config.json", """{ "Snowing": false }""");
        var log = park.Play("wait 4", "keys ctrl+alt+F10", CloudTab, TestButton, "screen", "keys ctrl+alt+F8", "wait 1",
            TestButton, "screen", "wait 0.3", Toggle, "wait 11", "screen");
        var screens = Screens(log);
        Assert.Contains("Status: Erst Schneefall STARTEN; dann WOLKEN testen", screens[0]);
        Assert.Contains("Status: Spiel-Wettertaste 2 ausgeloest; Wolken im Spiel pruefen", screens[1]);
        Assert.Contains("Originalwetter BEWOELKT bei Schnee: AUS", screens[2]);
        Assert.Contains("Schneefall STOPPEN", screens[2]);
        // Snow clicks cloudy; the test button hands back the weather and clicks cloudy again; switching off restores.
        Assert.Equal(["[Spiel] Wetter: Bewoelkt", "[Spiel] Wetter: Sonnig", "[Spiel] Wetter: Bewoelkt", "[Spiel] Wetter: Sonnig"], Weather(log));
        Assert.Contains("\"CloudsWhenSnowing\": false", park.Read("config.json"));
        var diagnostics = park.Read("cloud_diagnostics.txt");
        Assert.Contains("Controller: True", diagnostics);
        Assert.Contains("Profile: 5 | aktuelles: 1 | gewuenschtes: 1", diagnostics);
        Assert.Contains("Versuche: 2 | Quelle: Weather_Controller.WeatherButtons[1] | Button=Wetter_Bewoelkt | vorher=0 | nachher=1", diagnostics);
        Assert.Contains("Profil 2: Bewoelkt", diagnostics);
    }
}
