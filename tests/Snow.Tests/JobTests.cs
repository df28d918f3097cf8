/*
 * One short test for each job of the mods, played in the stand-in game the way a player plays it
 * and read from what the player sees: the log, the menu on screen, the files and the objects.
 */
namespace Snow.Tests;

public class JobTests
{
    [Fact]
    public void Job01_Settings_OutOfRangeValuesComeBackClamped()
    {
        var park = new Park();
        // Every value is outside its range; InitialCoverage is written here but not checked below.
        park.Write("config.json", """{ "GroundCellMeters": 0.2, "PowderVisibilityPercent": 900, "PerformanceMode": 7, "InitialCoverage": -1 }""");
        // After 21 seconds of play the config file has been rewritten with the values clamped.
        park.Play("wait 21");
        var config = park.Read("config.json");
        // For example 0.2 comes back as 0.65, 900 as 300 and 7 as 2.
        Assert.Contains("\"GroundCellMeters\": 0.65", config);
        Assert.Contains("\"PowderVisibilityPercent\": 300", config);
        Assert.Contains("\"PerformanceMode\": 2", config);
    }

    [Fact]
    public void Job02_Start_ParkLoadsBundleAndMenuShowsWinter_OtherSceneStaysIdle()
    {
        var park = new Park();
        // The menu is drawn once in the park and once more after switching to Hauptmenue.
        var log = park.Play("wait 4", "keys ctrl+alt+F10", "screen", "scene Hauptmenue", "wait 4", "keys ctrl+alt+F10", "screen", "objects [DynamicSnow]");
        Assert.Contains("Shader-Bundle erfolgreich geladen", log);
        Assert.Contains("ERFOLG: Alle Shader und Materialien geladen.", park.Read("bundle_diagnostics.txt"));
        Assert.Contains("[PinballSnow] [Pinball-Schnee] Platte=True", log);
        Assert.DoesNotContain("DynamicSnow fehlt", log);
        // The active winter status appears only once, so parts[1] covers the Hauptmenue screen and
        // the listing after it.
        var parts = log.Split("Status: Winter aktiv (GPU-Shader)");
        Assert.Equal(2, parts.Length);
        Assert.Contains("Status: Warte auf Altwalder_Kirmes 2", parts[1]);
        // Outside the park the listing has no ground skins.
        Assert.DoesNotContain("[DynamicSnow] GPU Skin", parts[1]);
    }

    [Fact]
    public void Job10_Clouds_SnowClicksCloudyButton_StoppingRestoresWeatherFromBefore()
    {
        var park = new Park();
        park.Write("config.json", """{ "Snowing": false }""");
        // Weather 4 is set before snowing starts; F8 starts snowfall and F8 again stops it.
        var log = park.Play("weather 4", "wait 4", "keys ctrl+alt+F8", "wait 1", "keys ctrl+alt+F8", "wait 1");
        var weather = log.Split('\n').Where(l => l.StartsWith("[Spiel] Wetter")).ToArray();
        // The log shows rain, then cloudy while it snows, then rain again.
        Assert.Equal(["[Spiel] Wetter: Regen", "[Spiel] Wetter: Bewoelkt", "[Spiel] Wetter: Regen"], weather);
        Assert.Contains("Wettertaste aufgerufen: True", park.Read("cloud_diagnostics.txt"));
    }
}
