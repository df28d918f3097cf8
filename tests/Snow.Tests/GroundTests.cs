/*
 * The ground side of DynamicSnow, played in the stand-in game the way a player plays it and read
 * from what the player sees: ground snow from the ground scan and its rule files, terrain snow, the
 * ground probe, the game's fog for the powder, and a missing, old or material-less shader bundle.
 */
namespace Snow.Tests;

public class GroundTests
{
    /// <summary>
    /// Splits on '\n' only, so a file with CRLF line ends keeps a '\r' on each line; the checks
    /// below trim or use StartsWith and Contains where that matters.
    /// </summary>
    private static string[] Lines(string text) => text.Split('\n');

    [Fact]
    public void Job04_GroundSnow_GroundAndBedCoatsFollowTheSnow_DecorationWaterWallAndRidesStayBare()
    {
        var park = new Park();
        // The first objects listing runs after Ctrl+Alt+F9 and the second after Ctrl+Alt+F5; the
        // log line that F5 produces falls between the two listings.
        var log = park.Play("wait 4", "keys ctrl+alt+F9", "objects [DynamicSnow] GPU Skin", "keys ctrl+alt+F5", "objects [DynamicSnow] GPU Skin");
        var parts = log.Split("Soforttest: 0% Schnee.");
        // Exactly one split marker, so parts[0] holds the first listing and parts[1] the second.
        Assert.Equal(2, parts.Length);
        // Each ground path must show its skin in both listings: renderer on with coverage 1.000 in
        // the first, renderer off with 0.000 in the second. The skin is named after the last path
        // segment, so StreetMap/Streets/Strasse_01 gives "GPU Skin Strasse_01".
        foreach (var (path, coat) in new[] { ("Kirmesplatz", "Ground"), ("Hauptweg", "Ground"), ("StreetMap/Streets/Strasse_01", "Ground"), ("Blumenbeet_01", "Soil") })
            for (int i = 0; i < 2; i++)
                Assert.Contains(path + "/[DynamicSnow] GPU Skin " + path.Split('/')[^1] + " | active=True | renderer=" + (i == 0 ? "on" : "off") +
                    " | material=[DynamicSnow] Coat_" + coat + " _SnowCoverage=" + (i == 0 ? "1.000" : "0.000"), parts[i]);
        // Checked across the whole log, so none of these get a skin in either listing.
        foreach (var bare in new[] { "Lamp_Post", "WaterPlane", "Mauer_Gross" }) Assert.DoesNotContain("GPU Skin " + bare, log);
        var scan = park.Read("ground_scan.txt");
        // Scan lines are tab-separated as verdict, reason, lower-cased name; the tab after the
        // name stops a longer name with the same start from matching.
        Assert.Contains("JA\tName/Material\tkirmesplatz\t", scan);
        Assert.Contains("JA\tPflanzbeet\tblumenbeet_01\t", scan);
        Assert.Contains("NEIN\tkeine sichere Bodenform\tmauer_gross\t", scan);
        // A candidate line must both start with the object's name and, after trimming a possible
        // '\r', end with the reason it was refused.
        Assert.Contains(Lines(park.Read("ground_missing_candidates.txt")), l => l.StartsWith("mauer_gross\t") && l.TrimEnd().EndsWith("\tkeine sichere Bodenform"));
        var terrain = park.Read("terrain_street_diagnostics.txt");
        // The terrain line is matched at both ends, so the layer count must be the last field of
        // the Terrain_Kirmes entry.
        Assert.Contains(Lines(terrain), l => l.StartsWith("Terrain=Terrain_Kirmes |") && l.TrimEnd().EndsWith("TerrainLayers=6"));
        Assert.Contains(Lines(terrain), l => l.StartsWith("Strassenmesh=streetmap/streets/strasse_01 |") && l.Contains("Schneekandidat=True"));
        // The Breakdance ride's parts get their own coats, never the ground's or the flower beds'.
        Assert.DoesNotContain(Lines(parts[0]), l => l.StartsWith("---Ride---/Breakdance/") && (l.Contains("Coat_Ground") || l.Contains("Coat_Soil")));
    }

    [Fact]
    public void Job05_TerrainSnow_TilesAroundTheCameraFollowIt_HiddenWithoutSnow()
    {
        var park = new Park();
        // Snowfall is off from the start, so the first listing must show the overlay inactive and
        // no tiles at all.
        park.Write("config.json", """{ "Snowing": false }""");
        const string root = "objects [DynamicSnow] ExactTerrainHeightfieldOverlay", tiles = "objects [DynamicSnow] TerrainChunk";
        // Four overlay listings: before any snow, after F9 and five seconds, after moving the
        // camera to (150, 2, 150) and ten seconds, and one second after F5.
        var log = park.Play("wait 4", root, tiles, "keys ctrl+alt+F9", "wait 5", root, tiles,
            "camera 150 2 150", "wait 10", root, tiles, "keys ctrl+alt+F5", "wait 1", root);
        // Four listings give five parts; parts[0] is the log before the first listing, so parts[1]
        // to parts[4] line up with the listings in order.
        var parts = log.Split("[DynamicSnow] ExactTerrainHeightfieldOverlay | active=");
        Assert.Equal(5, parts.Length);
        Assert.StartsWith("False", parts[1]);
        Assert.DoesNotContain("TerrainChunk", parts[1]);
        Assert.StartsWith("True", parts[2]);
        // Near the start position tile 0_-1 is built, visible and fully snowed.
        Assert.Contains("[DynamicSnow] TerrainChunk_0_-1 | active=True | renderer=on | material=[DynamicSnow] TerrainHeightfield _SnowCoverage=1.000", parts[2]);
        Assert.DoesNotContain("TerrainChunk_6_6 |", parts[2]);
        // After the camera moves, tile 6_6 appears and tile -4_-4 is gone, so the tile set follows
        // the camera instead of only growing.
        Assert.Contains("TerrainChunk_6_6 | active=True | renderer=on", parts[3]);
        Assert.DoesNotContain("TerrainChunk_-4_-4 |", parts[3]);
        Assert.StartsWith("False", parts[4]);
        // Tile and build counts may be any number, but the runtime report must show no errors.
        Assert.Matches(@"Terrain=Terrain_Kirmes\s+Kacheln=\d+ \| gebaut=\d+ \| Fehler=0", park.Read("terrain_snow_runtime.txt"));
    }

    [Fact]
    public void Job13_GroundProbe_AimedAtBareMeshes_GivesThemSnowAnIncludeRuleAndAReport_ADeepPlatformKeepsItNextSession()
    {
        var park = new Park();
        // Each F4 press comes after a camera move and a second's wait; going by the asserts below,
        // the first press takes in WaterPlane and the second the tent's platform.
        var log = park.Play("wait 4", "keys ctrl+alt+F9", "objects [DynamicSnow] GPU Skin WaterPlane",
            "camera -30 4 -8 0 30", "keys ctrl+alt+F4", "wait 1", "objects [DynamicSnow] GPU Skin WaterPlane",
            "camera -14 5 -32 0 60", "keys ctrl+alt+F4", "wait 1");
        // The first probe's acceptance line appears exactly once and separates the listing taken
        // before it from the one after.
        var parts = log.Split("Boden aufgenommen: WaterPlane");
        Assert.Equal(2, parts.Length);
        // Before the probe, WaterPlane has no skin.
        Assert.DoesNotContain("GPU Skin WaterPlane", parts[0]);
        Assert.Contains("WaterPlane/[DynamicSnow] GPU Skin WaterPlane | active=True | renderer=on | material=[DynamicSnow] Coat_Ground _SnowCoverage=1.000", parts[1]);
        Assert.Contains("Boden aufgenommen: Podest", parts[1]);
        const string platform = "Festzelt_Import/Zelt/Modell/Innen/Gruppe_A/Mitte/Aufbau/Geruest/Unterbau/Podest";
        // Rule lines are trimmed so trailing spaces or '\r' do not spoil the comparison.
        var include = Lines(park.Read("ground_include.txt")).Select(l => l.Trim());
        Assert.Contains("waterplane", include);
        // The rule is the platform's path lower-cased and without its first segment:
        // "Festzelt_Import/Zelt/…/Podest" becomes "zelt/…/podest".
        Assert.Contains("zelt/modell/innen/gruppe_a/mitte/aufbau/geruest/unterbau/podest", include);
        var report = park.Read("ground_probe.txt");
        Assert.Contains("BLICK-Treffer: " + platform, report);
        Assert.Contains("Bester Kandidat: " + platform, report);
        Assert.Contains("Ergebnis: NEU beschneit", report);
        // The platform lies ten levels deep; its include rule must still match the next session's scan.
        Assert.Contains(platform + "/[DynamicSnow] GPU Skin Podest | active=True", park.Play("wait 4", "objects [DynamicSnow] GPU Skin Podest"));
    }

    [Theory]
    [InlineData(true, "[DynamicSnow] NativeSnowFogCopy")]
    [InlineData(false, "DynamicSnow_Powder")]
    public void Job15_GameFog_BreakdancePowderCarriesTheSmokeCopyOnlyWhenPreferred(bool prefer, string material)
    {
        var park = new Park();
        // The config holds only this one key.
        park.Write("config.json", "{ \"PreferGameFog\": " + (prefer ? "true" : "false") + " }");
        var log = park.Play("wait 4", "objects [DynamicSnow] PowderWake");
        // Every PowderWake_ line in the log must carry the expected material, and there must be at
        // least one.
        var wakes = Lines(log).Where(l => l.StartsWith("[DynamicSnow] PowderWake_")).ToArray();
        Assert.NotEmpty(wakes);
        Assert.All(wakes, l => Assert.Contains("| renderer=on | material=" + material + " _SnowCoverage", l));
        // The fog scan file is written exactly when the game fog is preferred.
        Assert.Equal(prefer, File.Exists(Path.Combine(park.Data, "fog_material_scan.txt")));
        if (prefer) Assert.Contains("VERWENDET: Spielnebel: SmokeFX / Rauch_Nebelmaschine", park.Read("fog_material_scan.txt"));
    }

    // Exclude beats every reason to accept, include accepts any shape, and water and decoration stay
    // bare whatever the include says.
    [Fact]
    public void GroundRules_IncludeSnowsTheWall_ExcludeAndVetoesBeatInclude()
    {
        var park = new Park();
        // The include list names a wall, the ground, water and a lamp post; the ground is also
        // excluded.
        park.Write("ground_include.txt", "mauer_gross\nkirmesplatz\nwaterplane\nlamp_post\n");
        park.Write("ground_exclude.txt", "kirmesplatz\n");
        var log = park.Play("wait 4", "keys ctrl+alt+F9", "objects [DynamicSnow] GPU Skin");
        Assert.Contains("Mauer_Gross/[DynamicSnow] GPU Skin Mauer_Gross | active=True | renderer=on | material=[DynamicSnow] Coat_Ground", log);
        foreach (var bare in new[] { "Kirmesplatz", "WaterPlane", "Lamp_Post" }) Assert.DoesNotContain("GPU Skin " + bare, log);
        var report = park.Read("ground_scan.txt");
        // The wall is accepted only through the include file, since without it the scan refuses it
        // for its shape.
        Assert.Contains("JA\tinclude.txt\tmauer_gross\t", report);
        Assert.Contains("NEIN\texclude.txt\tkirmesplatz\t", report);
        // Water and the lamp post are refused for their own reasons, even though include lists
        // them.
        Assert.Contains("NEIN\tWasser/Hintergrund\twaterplane\t", report);
        Assert.Contains("NEIN\tdeko\tlamp_post\t", report);
    }

    [Theory]
    [InlineData(null, "Shader-Bundle fehlt - siehe README", "FEHLER: Bundle-Datei nicht gefunden.")]
    [InlineData("/snowpowderfog.png", "Shader-Bundle unbrauchbar - siehe README", "Altes Shader-Bundle erkannt")]
    [InlineData("/materials/", "Winter aktiv (GPU-Shader)", "Meshmaterial aus Shader wiederhergestellt.")]
    public void ShaderBundle_MissingOldOrMaterialLess_IsDiagnosedAndShownInTheMenu(string dropLinesWith, string status, string diagnosis)
    {
        var park = new Park();
        // The bundle is read as lines of text, so the test can remove the entries that name a
        // given path.
        var bundle = Path.Combine(park.Data, "dynamicsnow_shaders");
        // null deletes the bundle; otherwise only the lines containing the given text are dropped.
        if (dropLinesWith == null) File.Delete(bundle);
        else File.WriteAllLines(bundle, File.ReadAllLines(bundle).Where(l => !l.Contains(dropLinesWith)));
        // The menu is opened and drawn before F9, so the status line shows the bundle state first,
        // and the Kirmesplatz listing shows whether snow can still be drawn.
        var log = park.Play("wait 4", "keys ctrl+alt+F10", "screen", "keys ctrl+alt+F9", "objects [DynamicSnow] GPU Skin Kirmesplatz");
        // The trailing '\n' makes the status line end right there, so a longer status with the
        // same start does not match.
        Assert.Contains("Status: " + status + "\n", log);
        Assert.Contains(diagnosis, park.Read("bundle_diagnostics.txt"));
        // The ground skin is only drawn in the case with the material lines removed, where the
        // diagnosis says the mesh material was rebuilt from the shader.
        Assert.Equal(dropLinesWith == "/materials/", log.Contains("GPU Skin Kirmesplatz | active=True | renderer=on"));
    }
}
