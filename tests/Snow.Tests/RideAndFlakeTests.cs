/*
 * The Breakdance ride's snow and powder, the falling and spotlight flakes and the performance
 * profiles, played in the stand-in game as a player plays them and read from what the player sees:
 * the coats' _SnowCoverage and the emitters' particle counts (objects), the menu (screen), the log
 * and the files. Frames are 1/30 s; Cut prints a line that splits the output into snapshots.
 * Expected values follow the mod's rates: e.g. a plate spun at 120 deg/s has motion 120/145 and
 * loses (0.045 + 0.2 * motion) * PlateLoss a second.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Snow.Tests;

public class RideAndFlakeTests
{
    private const string Cut = "objects Main Camera", Skins = "objects [DynamicSnow] GPU Skin";

    private static string[] Snaps(string log) => log.Split("Main Camera | active=True");

    private static float[] Cover(string snap, string coat) =>
        [.. Regex.Matches(snap, "Coat_" + coat + @"\S* _SnowCoverage=([\d.]+)").Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))];

    private static int[] Count(string snap, string name) =>
        [.. Regex.Matches(snap, Regex.Escape("[DynamicSnow] " + name) + @"\S* \|.*particles=(\d+)").Select(m => int.Parse(m.Groups[1].Value))];

    private static void Near(float expected, float[] actual, int skins)
    { Assert.Equal(skins, actual.Length); Assert.All(actual, a => Assert.InRange(a, expected - 0.02f, expected + 0.02f)); }

    private static string[][] Rows(string csv) => [.. csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1).Select(r => r.Split(';'))];

    [Fact]
    public void Job06_RideSnow_SpinningRideLosesSnowByPart_StillRideGetsItBack()
    {
        var park = new Park();
        var s = Snaps(park.Play("wait 4", "keys ctrl+alt+F9", Cut, Skins, "spin breakdance 120", "wait 3", Cut, Skins,
            "spin breakdance 0", "wait 2", Cut, Skins));
        Assert.Contains("GPU-Fahrgeschaeft: Platte=2, Gondolas=24/24, Gondola-Teile=24, Kreuze=6/6, Kreuz-LOD-Meshes=12", s[0]);
        Near(1f, Cover(s[1], "Plate"), 2); Near(1f, Cover(s[1], "Walkway"), 1); Near(1f, Cover(s[1], "Kreuz"), 12); Near(1f, Cover(s[1], "Gondola"), 24);
        // 3 s spinning: plate 0.207/s; crosses turn 360 deg/s (motion 1): 0.14 * 0.55; gondolas 0.13 * 0.40.
        Near(0.378f, Cover(s[2], "Plate"), 2); Near(0.769f, Cover(s[2], "Kreuz"), 12); Near(0.844f, Cover(s[2], "Gondola"), 24);
        Near(1f, Cover(s[2], "Walkway"), 1);
        // 2 s still: plate back at 0.11/s, crosses at 0.15 * 0.40, gondolas at 0.034.
        Near(0.598f, Cover(s[3], "Plate"), 2); Near(0.889f, Cover(s[3], "Kreuz"), 12); Near(0.912f, Cover(s[3], "Gondola"), 24);
    }

    [Fact]
    public void RideRates_ZeroLossKeepsSnow_ZeroCrossReturnKeepsCrossBare_PlateRegainsAtStillRate()
    {
        var park = new Park();
        park.Write("config.json", """{ "CrossLossPercent": 0, "CrossReturnPercent": 0, "PlateLossPercent": 50, "GondolaLossPercent": 0 }""");
        // Spinning with no cross and gondola loss, then cross loss dragged to 100 % on the KREUZ page.
        var s = Snaps(park.Play("wait 4", "keys ctrl+alt+F9", "spin breakdance 120", "wait 3", Cut, Skins,
            "keys ctrl+alt+F10", "click 1640 360", "drag 1500 420 1900", "wait 8", Cut, Skins, "spin breakdance 0", "wait 3", Cut, Skins));
        Near(1f, Cover(s[1], "Kreuz"), 12); Near(1f, Cover(s[1], "Gondola"), 24);
        Near(0.684f, Cover(s[1], "Plate"), 2); // half the loss: 0.105/s
        Near(0f, Cover(s[2], "Kreuz"), 12); Near(0f, Cover(s[3], "Kreuz"), 12);
        Assert.Equal(12, Regex.Count(s[3], @"renderer=off \| material=\[DynamicSnow\] Coat_Kreuz"));
        Near(0.33f, Cover(s[3], "Plate"), 2); // bare plate back at 0.11/s whatever its loss setting
    }

    [Fact]
    public void Job07_PowderPuffs_OnlyFromMovingSnowyRide_TestPuffByKeyAndMenu()
    {
        var park = new Park();
        park.Write("config.json", """{ "PowderAmountPercent": 100, "PowderDurationPercent": 100 }""");
        const string W = "objects [DynamicSnow] PowderWake";
        var log = park.Play("wait 4", "keys ctrl+alt+F5", "spin breakdance 120", "wait 2", Cut, W, "keys ctrl+alt+F9", "wait 2", Cut, W,
            "keys ctrl+alt+F10", "screen", "spin breakdance 0", "wait 2", Cut, W, "screen",
            "keys ctrl+alt+F6", Cut, W, "wait 2", "click 1550 360", "click 1500 770", Cut, W);
        var s = Snaps(log);
        Assert.Equal(30, Count(s[1], "PowderWake").Length); // six arms and 24 gondolas
        Assert.Equal(0, Count(s[1], "PowderWake").Sum()); // spinning without snow
        Assert.True(Count(s[2], "PowderWake").Sum() > 0);
        Assert.Contains("Puls: Schnee wird verweht", s[2]);
        Assert.Equal(0, Count(s[3], "PowderWake").Sum()); // still ride
        Assert.Contains("Puls: Kein aktiver Schneeabtrag", s[3]);
        Assert.True(Count(s[4], "PowderWake").Sum() > 0); // Ctrl+Alt+F6
        Assert.True(Count(s[5], "PowderWake").Sum() > 0); // the PULVER page's button
        Assert.Equal(2, Regex.Count(log, "Kurzer Test-Pulverstoss angefordert, Emitter=30"));
        Assert.Contains("Aktion=6", s[4]);
    }

    [Fact]
    public void Job08_FallingSnow_PresetsSetAmountSizeWind_StoppingSnowfallClears()
    {
        var park = new Park();
        const string Flakes = "objects [DynamicSnow] Ground-Reaching";
        // Flakes live (camera 1.7 + 11 - floor 0.2 + 1.1) / 3.2 = 4.25 s; rate 2400 * amount^2 * 0.72.
        var s = Snaps(park.Play("wait 4", "keys ctrl+alt+F10", "click 1460 660", "wait 6", Cut, Flakes, "screen",
            "click 1750 660", "wait 6", Cut, Flakes, "screen", "click 1600 660", "wait 6", Cut, Flakes, "screen",
            "keys ctrl+alt+F8", Cut, Flakes));
        (string Mode, int Amount, int Size, int Wind, int Low, int High)[] presets =
            [("Leichter Schnee", 18, 20, 5, 225, 255), ("Schneesturm", 100, 65, 65, 7100, 7650), ("Schneefall", 60, 40, 25, 2550, 2760)];
        for (int i = 0; i < 3; i++)
        {
            var (p, snap) = (presets[i], s[i + 1]);
            Assert.InRange(Count(snap, "Ground-Reaching SoftFlakes").Single(), p.Low, p.High);
            Assert.Contains("Modus: " + p.Mode + " |", snap);
            Assert.Contains("Schneeflocken-Menge: " + p.Amount + "%", snap);
            Assert.Contains("Flockengroesse: " + p.Size + "%", snap);
            Assert.Contains("Schraegfall: " + p.Wind + "%", snap);
        }
        Assert.Equal(0, Count(s[4], "Ground-Reaching SoftFlakes").Single());
    }

    [Fact]
    public void Job09_SpotlightSnow_NearestLampsWhileSnowing_ExtrasToggleAndAmount()
    {
        var park = new Park();
        const string L = "objects [DynamicSnow] LightFlakes";
        // Balanced profile: the best two of three lamps, 62 * 0.68 * light% * 0.6 flakes a second, living 3.3 s.
        var s = Snaps(park.Play("wait 8", Cut, L, "keys ctrl+alt+F10", "click 1720 355", "drag 1500 520 1900", "wait 4", Cut, L, "screen",
            "camera 0 1.7 -300", "wait 8", Cut, L, "screen", "camera 0 1.7 -12", "wait 8", Cut, L,
            "keys ctrl+alt+F8", Cut, L, "keys ctrl+alt+F8", "wait 8", Cut, L, "click 1460 450", Cut, L, "screen"));
        void Lit(int i, int lo, int hi) { var n = Count(s[i], "LightFlakes"); Assert.Equal(3, n.Length); Assert.InRange(n[0], lo, hi); Assert.InRange(n[1], lo, hi); Assert.Equal(0, n[2]); }
        Lit(1, 55, 62); // 70 %
        Lit(2, 80, 88); // dragged to 100 %
        Assert.Contains("Lichtflocken-Staerke: 100%", s[2]);
        Assert.Contains("Lichtquellen aktiv: 2 | gefunden: 3", s[2]);
        Assert.Equal(0, Count(s[3], "LightFlakes").Sum()); // no lamp within 36 m
        Assert.Contains("Lichtquellen aktiv: 0 | gefunden: 3", s[3]);
        Lit(4, 80, 88);
        Assert.Equal(0, Count(s[5], "LightFlakes").Sum()); // snowfall stopped
        Lit(6, 80, 88);
        Assert.Equal(0, Count(s[7], "LightFlakes").Sum()); // toggled off
        Assert.Contains("Scheinwerferlicht: AUS", s[7]);
    }

    [Fact]
    public void Job14_Performance_ProfilesSetBudgets_LogRowPerWindow_StutterRowsFromModCost()
    {
        var park = new Park();
        const string L = "objects [DynamicSnow] LightFlakes", F = "objects [DynamicSnow] Ground-Reaching";
        // Windows end 13, 23, 33 s after the load (init at 3 s): AUSGEWOGEN, QUALITAET (F12), FPS (menu).
        var log = park.Play("wait 14", "keys ctrl+alt+F12", "wait 10", Cut, L, F, "keys ctrl+alt+F10", "click 1760 830", "wait 10", Cut, L, F, "screen");
        var s = Snaps(log);
        Assert.Contains("Performance: QUALITAET", s[0]);
        Assert.Equal(1, Regex.Count(log, "Performance: FPS"));
        Assert.All(Count(s[1], "LightFlakes"), n => Assert.InRange(n, 80, 92)); // three lamps, 62 * 1.0 * 0.7 * 0.6 /s
        Assert.InRange(Count(s[1], "Ground-Reaching SoftFlakes").Single(), 3550, 3800); // 864/s for 4.25 s
        Assert.Equal([1, 0, 0], Count(s[2], "LightFlakes").Select(n => Math.Sign(n)));
        Assert.InRange(Count(s[2], "Ground-Reaching SoftFlakes").Single(), 1580, 1720); // 328/s for 5 s (no ground fit)
        Assert.Contains("Button (1753, 823, 127, 23) FPS", s[2]);
        Assert.Contains("FPS: 30.0", s[2]);
        var rows = Rows(park.Read("performance_log.csv"));
        Assert.Equal(["1", "2", "0"], rows.Select(r => r[2]));
        Assert.All(rows, r => Assert.InRange(float.Parse(r[3], CultureInfo.InvariantCulture), 29.9f, 30.2f));
        var tiles = rows.Select(r => int.Parse(r[6])).ToArray();
        Assert.True(tiles[1] > tiles[0] && tiles[0] > tiles[2], "terrain tiles by profile: " + string.Join(",", tiles));
        // No 1/30 s frame reaches 85 ms: only the mod's own cost (its start) makes a stutter row.
        var stutters = Rows(park.Read("performance_stutters.csv"));
        Assert.NotEmpty(stutters);
        Assert.All(stutters, r => Assert.True(r[3] == "0" && r[4] == "33.3" && float.Parse(r[5], CultureInfo.InvariantCulture) >= 18f, string.Join(";", r)));
    }
}
