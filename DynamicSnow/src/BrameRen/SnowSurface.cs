/*
 * Lays snow over existing scene meshes by adding, under each chosen source mesh, a child object
 * that reuses the same shared mesh with a snow material for its group, so the shader alone draws
 * the coat. Meshes are collected into coats. Ground and soil come from a scene-wide scan filtered
 * by size, names, materials and user include/exclude rule files. Plate, walkway, cross and gondola
 * coats come from the ride's hierarchy once BindRide runs. Initialize must run first because it
 * builds the materials and does the first scan; Update then eases each coat's coverage every
 * frame, strips snow from moving ride parts and rescans ground when the camera travels far or time
 * passes. A shared set of instance IDs keeps any source mesh from getting two skins.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Text;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace BrameRen;

/// GPU-only: every snow skin sits as a child object on the ORIGINAL mesh.
/// No scaling, no duplicated triangle sets, no CPU mesh sampling.
internal sealed class SnowSurface
{
    /// <summary>
    /// One snow overlay: the child object, its own renderer, and the renderer of the source mesh
    /// whose visibility it follows in Apply.
    /// </summary>
    private sealed class Skin
    {
        internal GameObject? Child;
        internal MeshRenderer? Renderer;
        internal MeshRenderer? SourceRenderer;
    }

    /// <summary>
    /// A group of skins sharing one material, so a single _SnowCoverage value drives all of them;
    /// Root is the transform the coat was built for, used to look up gondola motion.
    /// </summary>
    private sealed class Coat
    {
        internal Transform? Root;
        internal Material? Material;
        internal float Coverage;
        internal readonly List<Skin> Skins = [];
        /// <summary>
        /// Starts at -1 so the first Apply always pushes coverage to the material, since any
        /// coverage in 0..1 differs from it by more than the 0.001 threshold.
        /// </summary>
        internal float LastSentCoverage = -1f;
    }

    private readonly SnowAssets _assets;
    private TerrainSnowOverlay? _terrainSnow;
    private Coat? _ground;
    private Coat? _soil;
    private Coat? _plate;
    private Coat? _walkway;
    /// <summary>
    /// Holds one coat per gondola that got at least one skin; coats with none are dropped in
    /// BindRide.
    /// </summary>
    private readonly List<Coat> _gondolas = [];
    /// <summary>
    /// Indexed 0..5 by the cross number used to build the Kreuz.000 to Kreuz.005 names; a slot
    /// stays null until a matching mesh is attached.
    /// </summary>
    private readonly Coat?[] _crosses = new Coat?[6];
    /// <summary>
    /// Instance IDs of source MeshFilters that already carry a skin; Attach checks this set, so
    /// rescans and rebinding never add a second skin to a mesh.
    /// </summary>
    private readonly HashSet<int> _attached = [];
    private bool _rideBound;
    /// <summary>
    /// Retry gates measured in Time.unscaledTime; work is skipped until the clock passes them, so
    /// game time scaling does not change the retry rhythm.
    /// </summary>
    private float _retryBindAt;
    private float _retryGroundAt;
    /// <summary>
    /// Time and camera position of the last full ground scan; Update compares against them to
    /// decide whether to rescan.
    /// </summary>
    private float _lastFullGroundScanAt;
    private Vector3 _lastFullGroundScanPosition;
    private bool _hasGroundScanPosition;
    private float _retryWalkwayAt;
    private float _retryCrossAt;
    private int _surfaceScans;
    private int _unreadable;
    private int _skipped;
    private int _terrainCount;
    /// <summary>
    /// Holds 0, 1 or 2 after clamping; higher values rescan ground more often in Update (every 180,
    /// 95 or 45 seconds) and the value is passed on to the terrain overlay.
    /// </summary>
    private int _perfMode = 1;
    /// <summary>
    /// World height of the plate surface: set to the plate origin plus 0.45, then raised by flat
    /// floor meshes; walkways must lie within 4.5 units of it.
    /// </summary>
    private float _plateTopY;

    internal int GroundCount => _ground?.Skins.Count ?? 0;
    internal int SoilCount => _soil?.Skins.Count ?? 0;
    internal int PlateCount => _plate?.Skins.Count ?? 0;
    internal int WalkwayCount => _walkway?.Skins.Count ?? 0;
    internal int TotalSkins => GroundCount + SoilCount + PlateCount + WalkwayCount + CrossMeshCount + GondolaSkinCount;
    internal int GondolaCount => _gondolas.Count;
    /// <summary>
    /// Counts only crosses with at least one skin, so BindCrosses stops retrying once this reaches
    /// 6.
    /// </summary>
    internal int CrossCount
    {
        get
        {
            int n = 0;
            foreach (var c in _crosses) if (c is { Skins.Count: > 0 }) n++;
            return n;
        }
    }
    internal int CrossMeshCount { get { int n = 0; foreach (var c in _crosses) if (c is not null) n += c.Skins.Count; return n; } }

    /// <summary>
    /// Averages coverage over bound crosses only; for example, two crosses at 0.2 and 0.6 give 0.4.
    /// Returns 0 when none are bound.
    /// </summary>
    internal float CrossRemainingSnow
    {
        get
        {
            float v = 0f; int n = 0;
            foreach (var c in _crosses)
            {
                if (c is not { Skins.Count: > 0 }) continue;
                v += c.Coverage; n++;
            }
            return n <= 0 ? 0f : Mathf.Clamp01(v / n);
        }
    }
    internal int NonReadable => _unreadable;
    internal int Skipped => _skipped;
    internal int TerrainCount => _terrainCount;
    internal int TerrainTiles => _terrainSnow?.TileCount ?? 0;
    internal float GroundCoverage => _ground?.Coverage ?? 0f;
    internal float PlateSurfaceY => _plateTopY;
    internal float PlateRemainingSnow => _plate is null ? 0f : Mathf.Clamp01(_plate.Coverage);
    /// <summary>
    /// Averages coverage over all kept gondola coats, or returns 0 when there are none, avoiding a
    /// division by zero.
    /// </summary>
    internal float GondolaRemainingSnow
    {
        get
        {
            if (_gondolas.Count == 0) return 0f;
            float v = 0f;
            foreach (var c in _gondolas) v += c.Coverage;
            return Mathf.Clamp01(v / _gondolas.Count);
        }
    }

    private int GondolaSkinCount { get { int n = 0; foreach (var c in _gondolas) n += c.Skins.Count; return n; } }

    internal SnowSurface(SnowAssets assets)
    {
        _assets = assets;
    }

    /// <summary>
    /// Clamps out-of-range modes, so 5 becomes 2, and forwards the result to the terrain overlay if
    /// it exists.
    /// </summary>
    internal void SetPerformanceMode(int mode)
    {
        _perfMode = Mathf.Clamp(mode, 0, 2);
        _terrainSnow?.SetPerformanceMode(_perfMode);
    }

    /// <summary>
    /// Does nothing until assets are ready, which leaves _ground null, so Update and
    /// ProbeGroundUnderCamera also do nothing. Soil and plate get a lower minimum facing than
    /// ground, so they accept steeper faces. The terrain overlay is built before the first scan,
    /// and the first periodic rescan check is set 18 seconds out.
    /// </summary>
    internal void Initialize()
    {
        if (!_assets.Ready) return;
        _ground = NewCoat("Ground", null, minimumFacing: 0.64f, grain: 0.12f);
        _soil = NewCoat("Soil", null, minimumFacing: 0.34f, grain: 0.14f);
        // Only the soil material gets this shell offset set here.
        _soil.Material!.SetFloat("_ShellOffset", 0.018f);
        _terrainSnow = new TerrainSnowOverlay(_assets.MeshTemplate);
        _terrainSnow.Initialize();
        _terrainSnow.SetPerformanceMode(_perfMode);
        _plate = NewCoat("Plate", null, minimumFacing: 0.44f, grain: 0.17f);
        _walkway = NewCoat("Walkway", null, minimumFacing: 0.57f, grain: 0.13f);
        ScanGround();
        _lastFullGroundScanAt = Time.unscaledTime;
        var firstScanCamera = Camera.main;
        // Without a main camera the distance rule in Update stays off until a later scan records a
        // position.
        _hasGroundScanPosition = firstScanCamera != null;
        if (_hasGroundScanPosition) _lastFullGroundScanPosition = firstScanCamera!.transform.position;
        _retryGroundAt = Time.unscaledTime + 18f;
    }

    /// <summary>
    /// Each coat gets its own copy of the template material, starting at zero coverage. Names
    /// Ground, Walkway and Soil set world coordinates to 1; every other name, such as Plate or
    /// Gondola_03, gets 0.
    /// </summary>
    private Coat NewCoat(string name, Transform? root, float minimumFacing, float grain)
    {
        var material = new Material(_assets.MeshTemplate) { name = "[DynamicSnow] Coat_" + name };
        material.SetFloat("_SnowCoverage", 0f);
        material.SetFloat("_MinFacing", minimumFacing);
        material.SetFloat("_Grain", grain);
        material.SetFloat("_UseWorldCoords",
            name == "Ground" || name == "Walkway" || name == "Soil" ? 1f : 0f);
        return new Coat { Root = root, Material = material };
    }

    /// <summary>
    /// Walks every MeshFilter in the scene, inactive ones included, and attaches those judged to be
    /// ground. A mesh must be at least 1.4 by 1.4 in X and Z, not yet skinned and not on the ride.
    /// It then needs an include rule, a flat shape or a ground word. Exclude rules, water or
    /// background paths and decoration names always win. Flower beds go to the soil coat. Report
    /// files are written on the first scan and on every sixth.
    /// </summary>
    private void ScanGround()
    {
        if (_ground is null) return;
        int bound = 0; int skipped = 0; int reportRows = 0;
        _surfaceScans++;
        _terrainCount = UnityEngine.Object.FindObjectsOfType<Terrain>(true).Length;
        var report = new StringBuilder();
        var missing = new StringBuilder();
        report.AppendLine("DynamicSnow v0.4.1 GPU Boden-Scanner | Durchlauf " + _surfaceScans);
        report.AppendLine("Terrain ohne MeshFilter: " + _terrainCount + " (Hoehenfeld in TerrainSnowOverlay beschneit)");
        var terrainReport = new StringBuilder();
        terrainReport.AppendLine("DynamicSnow v0.4.1: Unity-Terrain Bericht (Diagnose, noch keine Schneedecke)");
        // Terrain data is only reported here; an error in one terrain or in the search is written
        // into the report instead of stopping the scan.
        try
        {
            foreach (var terrain in UnityEngine.Object.FindObjectsOfType<Terrain>(true))
            {
                if (terrain == null) continue;
                string tn = terrain.name;
                string pos = terrain.transform.position.ToString();
                string size = "unbekannt"; int layers = -1;
                try
                {
                    var data = terrain.terrainData;
                    if (data != null) { size = data.size.ToString(); layers = data.terrainLayers is null ? 0 : data.terrainLayers.Length; }
                }
                catch (Exception ex) { terrainReport.AppendLine("TerrainData: " + ex.Message); }
                terrainReport.AppendLine("Terrain=" + tn + " | Position=" + pos + " | Groesse=" + size + " | TerrainLayers=" + layers);
            }
        }
        catch (Exception ex) { terrainReport.AppendLine("Terrain-Suche: " + ex.Message); }
        report.AppendLine("Status\tGrund\tObjektpfad\tMaterial\tBounds X/Y/Z\tVertices");
        missing.AppendLine("DynamicSnow: grosse bisher nicht akzeptierte Original-Meshes; gezielt in ground_include.txt aufnehmen");
        missing.AppendLine("Pfad\tMaterial\tBounds X/Y/Z\tGrund");
        // Rules are reread on every scan, so edits to the files take effect at the next rescan.
        var include = ReadRules("ground_include.txt");
        var exclude = ReadRules("ground_exclude.txt");
        var filters = UnityEngine.Object.FindObjectsOfType<MeshFilter>(true);
        // Reports are written on scans 1, 6, 12, 18 and so on; scan 7, for example, writes none,
        // which also stops the probe counter.
        bool writeLargeGroundReport = _surfaceScans == 1 || (_surfaceScans % 6) == 0;
        foreach (var f in filters)
        {
            // Stops adding once the ground coat holds 1400 skins, keeping the skin count bounded
            // across repeated scans.
            if (_ground.Skins.Count >= 1400) break;
            if (f == null || f.gameObject == null || f.sharedMesh == null) continue;
            // Skips skins and their children and meshes already skinned, so a rescan only adds new
            // meshes.
            if (IsOwnOrChild(f.transform) || _attached.Contains(f.GetInstanceID())) continue;
            // Meshes under the ride's hierarchy are left to the coats built in BindRide.
            if (HasRideAncestor(f.transform)) continue;
            var r = f.GetComponent<MeshRenderer>();
            if (r == null) continue;
            var b = r.bounds;
            // These are world-space renderer bounds; a 1.3 by 5 mesh, for example, is dropped
            // before any name check.
            if (b.size.x < 1.4f || b.size.z < 1.4f) continue;
            string path = HierarchyPath(f.transform, 9).ToLowerInvariant();
            string name = f.name.ToLowerInvariant();
            string materials = MaterialNames(r);
            // Rules and keywords match against the lowercased path of up to nine levels plus all
            // material names.
            string text = path + " " + materials;
            bool allowed = RuleMatches(include, text);
            bool denied = RuleMatches(exclude, text);
            bool semanticGround = HasAny(text,
                "road", "street", "asphalt", "sidewalk", "pavement", "boden", "ground", "terrain", "floor",
                "walkway", "weg", "grass", "wiese", "platz", "strasse", "straße", "gehweg", "gravel", "kies",
                "stone", "stein", "concrete", "beton", "paving", "dirt", "flowerbed", "plantbed", "pflanzbeet",
                "blumenbeet", "baumbeet", "treepit", "planter", "soil", "mulch", "erde", "sand", "blumenkuebel",
                "blumenkübel", "pflanzkuebel", "flowerpot", "plantpot", "footpath", "cobble", "brick", "pflaster",
                "parking", "parkplatz", "hauptweg", "platten", "chaussee", "promenade", "groundtile", "grnd",
                "square", "plaza", "tarmac", "curb", "kerb", "sidewalk", "pathway", "steg", "kirmesplatz");
            // Tree-like object names; this test looks at the mesh name only, not its path.
            bool plantDecorationName = name == "tree" || name.StartsWith("tree_", StringComparison.Ordinal) ||
                name.StartsWith("tree (", StringComparison.Ordinal) || name.StartsWith("baum", StringComparison.Ordinal) ||
                name.StartsWith("forest", StringComparison.Ordinal) || name.Contains("_tree_") || name.Contains("_tree.");
            // A flower bed needs a bed word plus a low, wider-than-1 shape: under 2.8 tall and
            // over 1 by 1.
            bool flowerBed = HasAny(text, "flowerbed", "plantbed", "pflanzbeet", "blumenbeet", "baumbeet",
                "treepit", "planter", "mulch", "blumenkuebel", "blumenkübel", "pflanzkuebel", "flowerpot", "plantpot")
                && b.size.y < 2.8f && b.size.x > 1f && b.size.z > 1f;
            // Tree-named meshes count as decoration only when they are not flower beds, so a bed
            // named like a tree pit still passes. Names with light, sign, door or gondola words
            // never pass.
            bool decorationName = (plantDecorationName && !flowerBed) || HasAny(name, "light", "lamp", "led", "schild",
                "sign", "window", "fenster", "tür", "door", "banner", "logo", "advert", "speaker", "bush", "gondel", "gondola");
            // Three shape tests: wide and flat (under 1.65 tall and at least 4 by 4), very thin
            // (under 0.38 tall and at least 2 by 2), or a ground word with height under 10 and at
            // least 2 by 2.
            bool wideFlat = b.size.y < 1.65f && b.size.x >= 4.0f && b.size.z >= 4.0f;
            bool thinFlat = b.size.y < 0.38f && b.size.x >= 2f && b.size.z >= 2f;
            bool semanticFlat = semanticGround && b.size.y < 10.0f && b.size.x >= 2f && b.size.z >= 2f;
            bool waterOrBackground = HasAny(path, "/backgroundmountains/", "/waterplane", "/water_", "/ocean", "/skylinebase") || HasAny(name, "waterplane", "oceanmesh", "skylinebase");
            // A candidate needs every veto clear and at least one reason to accept; an include
            // rule accepts any shape but cannot override the exclude, water or decoration checks.
            bool candidate = !denied && !waterOrBackground && !decorationName && !RejectDecoration(f.transform) &&
                             (allowed || wideFlat || thinFlat || semanticFlat || flowerBed);
            // The reason follows the same precedence as the checks, so the report shows the first
            // rule that decided; an excluded mesh that is also wide and flat, for example, reads
            // exclude.txt.
            string reason = denied ? "exclude.txt" : waterOrBackground ? "Wasser/Hintergrund" : decorationName ? "deko" : allowed ? "include.txt" :
                flowerBed ? "Pflanzbeet" : semanticFlat ? "Name/Material" : wideFlat ? "breit/flach" :
                thinFlat ? "schmal/flach" : "keine sichere Bodenform";
            int vertices = f.sharedMesh.vertexCount;
            // Uses the same 600000-vertex limit as Attach, checked here so the report and the
            // missing list can name it.
            bool oversizedMesh = vertices > 600000;
            if (oversizedMesh && candidate) reason = "Sicherheitslimit Mesh > 600000 Vertices";
            // Only the first 2800 meshes are written as rows, but street meshes are always
            // written; the counter only advances while reports are being written.
            if (writeLargeGroundReport && (reportRows++ < 2800 || path.Contains("streetmap/streets")))
                report.AppendLine((candidate && !oversizedMesh ? "JA" : "NEIN") + "\t" + reason + "\t" + path.Replace('\t', ' ') + "\t" + materials.Replace('\t', ' ') + "\t" + Dimensions(b) + "\t" + vertices);
            if (path.Contains("streetmap/streets"))
                terrainReport.AppendLine("Strassenmesh=" + path + " | Material=" + materials + " | Groesse=" + Dimensions(b) + " | Vertices=" + vertices + " | Schneekandidat=" + candidate + " | Max600k=" + !oversizedMesh);
            // Rejected meshes larger than 18 square units on X×Z and under 24 tall are listed as
            // candidates the user may add to the include file.
            if (!candidate || oversizedMesh)
            {
                skipped++;
                if (writeLargeGroundReport && b.size.x * b.size.z > 18f && b.size.y < 24f)
                    missing.AppendLine(path.Replace('\t', ' ') + "\t" + materials.Replace('\t', ' ') + "\t" + Dimensions(b) + "\t" + reason);
                continue;
            }
            // Attach may still refuse, for example a mesh with zero vertices, so only real
            // attachments count toward bound.
            if (Attach(flowerBed && _soil is not null ? _soil : _ground, f)) bound++;
        }
        report.AppendLine("Original-Mesh-Skins: " + GroundCount + "; neu: " + bound + "; ignoriert: " + skipped);
        // All three reports share one try block, so a write failure only logs a warning and leaves
        // the attached skins in place.
        try { if (writeLargeGroundReport) { Directory.CreateDirectory(SnowSettings.Folder); File.WriteAllText(Path.Combine(SnowSettings.Folder, "ground_scan.txt"), report.ToString()); File.WriteAllText(Path.Combine(SnowSettings.Folder, "terrain_street_diagnostics.txt"), terrainReport.ToString()); File.WriteAllText(Path.Combine(SnowSettings.Folder, "ground_missing_candidates.txt"), missing.ToString()); } }
        catch (Exception ex) { MelonLogger.Warning("[DynamicSnow] Bodenbericht: " + ex.Message); }
        MelonLogger.Msg("[DynamicSnow] Boden Originalmeshes=" + GroundCount + " (neu=" + bound + "), Terrain=" + _terrainCount + ". Fehlt etwas: UserData/DynamicSnow/ground_missing_candidates.txt");
    }

    /// <summary>
    /// Creates the file with a header comment line if it is missing. Returns each trimmed,
    /// lowercased line longer than one character that does not start with #. Any IO error yields an
    /// empty rule list, so scanning continues with the built-in checks only.
    /// </summary>
    private static string[] ReadRules(string filename)
    {
        try
        {
            string path = Path.Combine(SnowSettings.Folder, filename);
            if (!File.Exists(path)) File.WriteAllText(path, "# Eine Teilzeichenfolge je Zeile; # = Kommentar. Nur Originalmeshes, keine Fake-Platten.\r\n");
            var lines = File.ReadAllLines(path);
            var rules = new List<string>();
            foreach (var line in lines)
            {
                var trimmed = line.Trim().ToLowerInvariant();
                if (trimmed.Length > 1 && !trimmed.StartsWith("#")) rules.Add(trimmed);
            }
            return rules.ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Plain substring match: a rule such as weg matches any path or material containing it.
    /// </summary>
    private static bool RuleMatches(string[] rules, string haystack)
    {
        foreach (var rule in rules) if (haystack.Contains(rule)) return true;
        return false;
    }

    /// <summary>
    /// Returns lowercased material names, each followed by a space; if reading the array throws, it
    /// falls back to the single shared material.
    /// </summary>
    private static string MaterialNames(MeshRenderer r)
    {
        var sb = new StringBuilder();
        try { foreach (var m in r.sharedMaterials) if (m != null) sb.Append(m.name.ToLowerInvariant()).Append(' '); }
        catch { if (r.sharedMaterial != null) sb.Append(r.sharedMaterial.name.ToLowerInvariant()); }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps only the nearest depth levels, root side first; depth 2 on a/b/c, for example, gives
    /// b/c.
    /// </summary>
    private static string HierarchyPath(Transform t, int depth)
    {
        var parts = new List<string>();
        for (int i = 0; i < depth && t != null; i++, t = t.parent) parts.Add(t.name);
        parts.Reverse(); return string.Join("/", parts);
    }

    private static string Dimensions(Bounds b) => b.size.x.ToString("F1") + "/" + b.size.y.ToString("F1") + "/" + b.size.z.ToString("F1");

    /// <summary>
    /// Binds the plate, walkways, floor mesh, gondolas and crosses at most once every 6 seconds
    /// until something is bound; after that, calls only retry missing crosses. _plateTopY is set
    /// before AttachPlate and AttachWalkways because walkways are kept only near that height.
    /// </summary>
    internal void BindRide(RideSnowDrift ride)
    {
        if (_plate is null || ride is null || ride.Plate == null) return;
        if (_rideBound) { BindCrosses(ride); return; }
        if (Time.unscaledTime < _retryBindAt) return;
        _retryBindAt = Time.unscaledTime + 6f;
        _plate.Root = ride.Plate;
        // Starting guess for the surface height; AttachPlate can only raise it.
        _plateTopY = ride.Plate.position.y + 0.45f;
        AttachPlate(ride.Plate);
        AttachWalkways(ride.Plate);

        // Attach the floor ORIGINAL mesh once only (no skin churn in Update).
        if (ride.Plate.parent != null)
        {
            // The parent's own mesh is taken directly, without the name or size checks AttachPlate
            // applies.
            var pf = ride.Plate.parent.GetComponent<MeshFilter>();
            if (pf != null && !RejectDecoration(pf.transform)) Attach(_plate, pf);
        }
        int gondolaParts = 0;
        for (int i = 0; i < ride.Gondolas.Count; i++)
        {
            var gondola = ride.Gondolas[i];
            if (gondola == null) continue;
            // The gondola transform becomes the coat's Root, which Update passes to GondolaMotion.
            var coat = NewCoat("Gondola_" + i.ToString("00"), gondola, minimumFacing: 0.30f, grain: 0.17f);
            int parts = 0;
            foreach (var f in gondola.GetComponentsInChildren<MeshFilter>(true))
            {
                // Looks at no more than 100 MeshFilters per gondola; meshes named _lod1 to _lod3
                // are skipped, so only the base level gets a skin.
                if (++parts > 100) break;
                if (f == null || IsOwnOrChild(f.transform) || RejectDecoration(f.transform) || HasAny(f.name.ToLowerInvariant(), "_lod1", "_lod2", "_lod3")) continue;
                if (Attach(coat, f)) gondolaParts++;
            }
            // A gondola with no skins has its material destroyed, so nothing is left behind for
            // it.
            if (coat.Skins.Count > 0) _gondolas.Add(coat); else UnityEngine.Object.Destroy(coat.Material!);
        }
        BindCrosses(ride);
        // Counts as bound when any ride coat has a skin; otherwise the next call retries after the
        // 6-second gate.
        _rideBound = PlateCount > 0 || _gondolas.Count > 0 || CrossCount > 0;
        MelonLogger.Msg("[DynamicSnow] GPU-Fahrgeschaeft: Platte=" + PlateCount + ", Gondolas=" + GondolaCount + "/" + ride.FoundGondolas + ", Gondola-Teile=" + gondolaParts + ", Kreuze=" + CrossCount + "/6, Kreuz-LOD-Meshes=" + CrossMeshCount + ", GPU-unreadable=" + NonReadable + ", skipped=" + Skipped);
        if (!_rideBound) MelonLogger.Warning("[DynamicSnow] Kein Mesh auf Platte/Gondola gebunden; Objektpfade/materials muessen noch gezielt geprueft werden.");
    }

    /// Bind the snow coat to the ORIGINAL Kreuz.000–.005 meshes and their real LODs.
    private void BindCrosses(RideSnowDrift ride)
    {
        // Stops once all six crosses have skins and otherwise retries unbound slots every 6
        // seconds. Only meshes named exactly Kreuz.00N, or starting with Kreuz.00N_LOD, in any
        // letter case, join that cross's coat, so every LOD level gets a skin here.
        if (ride is null || ride.Plate == null || _plate is null) return;
        if (CrossCount == 6 || Time.unscaledTime < _retryCrossAt) return;
        _retryCrossAt = Time.unscaledTime + 6f;
        var all = ride.Plate.GetComponentsInChildren<MeshFilter>(true);
        for (int cross = 0; cross < 6; cross++)
        {
            if (_crosses[cross] is not null && _crosses[cross]!.Skins.Count > 0) continue;
            string baseName = "Kreuz." + cross.ToString("000");
            var coat = NewCoat("Kreuz_" + cross.ToString("000"), ride.Crosses[cross], minimumFacing: 0.30f, grain: 0.17f);
            int count = 0;
            foreach (var f in all)
            {
                if (f == null || f.sharedMesh == null) continue;
                var name = f.name;
                if (IsOwnOrChild(f.transform)) continue;
                if (!(name.Equals(baseName, StringComparison.OrdinalIgnoreCase) ||
                      name.StartsWith(baseName + "_LOD", StringComparison.OrdinalIgnoreCase))) continue;
                if (RejectDecoration(f.transform)) continue;
                if (Attach(coat, f)) count++;
            }
            // The slot stays empty when nothing matched, so the next retry tries that cross again
            // with a fresh material.
            if (count > 0) _crosses[cross] = coat; else UnityEngine.Object.Destroy(coat.Material!);
        }
        MelonLogger.Msg("[DynamicSnow] Kreuz-Schnee: " + CrossCount + "/6 Kreuze, " + CrossMeshCount + " Original-Meshes inklusive LODs.");
    }

    /// <summary>
    /// Considers up to 550 meshes under the plate, skipping anything below a cross or gondola and
    /// any disabled renderer. Floor-named meshes under 2.5 tall and over 3 by 3 raise _plateTopY to
    /// their top plus 0.035.
    /// </summary>
    private void AttachPlate(Transform plate)
    {
        var filters = plate.GetComponentsInChildren<MeshFilter>(true);
        int tested = 0;
        foreach (var f in filters)
        {
            if (++tested > 550) break;
            if (f == null || IsOwnOrChild(f.transform) || UnderCrossOrGondola(f.transform, plate) || RejectDecoration(f.transform)) continue;
            var r = f.GetComponent<MeshRenderer>();
            if (r == null || !r.enabled) continue;
            var name = f.name.ToLowerInvariant();
            var b = r.bounds;
            bool floorName = HasAny(name, "platte", "platform", "boden", "floor", "walkway", "plate", "base");
            // Drops a mesh without a floor name only when both X and Z are under 1.5, so a 0.3 by
            // 4 rail still passes.
            if (!floorName && b.size.x < 1.5f && b.size.z < 1.5f) continue;
            if (floorName && b.size.y < 2.5f && b.size.x > 3f && b.size.z > 3f)
                _plateTopY = Mathf.Max(_plateTopY, b.max.y + 0.035f);
            Attach(_plate, f);
        }
    }

    /// Everyday walking paths around the ride, excluding the spinning plate and cross arms.
    private void AttachWalkways(Transform plate)
    {
        // Searches from the plate's grandparent, or from its parent when there is none, checking
        // up to 900 meshes. A mesh joins if its name or material has a walk word or it is flat
        // (under 1.4 tall, at least 1.65 by 1.65), and its centre lies within 4.5 of _plateTopY;
        // with the top at 1.0, a mesh centred at 6.0 is refused.
        if (_walkway is null || plate == null || plate.parent == null) return;
        var root = plate.parent.parent != null ? plate.parent.parent : plate.parent;
        int tested = 0;
        foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (++tested > 900) break;
            if (f == null || f.sharedMesh == null || IsOwnOrChild(f.transform)) continue;
            // The plate and everything under it belong to the plate coat, not to walkways.
            if (f.transform == plate || f.transform.IsChildOf(plate)) continue;
            if (UnderCrossOrGondola(f.transform, root) || RejectDecoration(f.transform)) continue;
            var r = f.GetComponent<MeshRenderer>();
            if (r == null) continue;
            var b = r.bounds;
            var name = f.name.ToLowerInvariant();
            var text = name + " " + MaterialNames(r);
            bool walkMaterial = HasAny(text, "lauf", "walk", "gang", "boden", "floor", "plattform", "platform",
                "umgang", "podest", "ramp", "treppe", "stufe", "step", "entry", "exit", "zugang", "rand",
                "steg", "tread", "pavement", "foot", "plate");
            bool flatHorizontal = b.size.y < 1.4f && b.size.x >= 1.65f && b.size.z >= 1.65f;
            bool closeToRide = Mathf.Abs(b.center.y - _plateTopY) < 4.5f;
            if ((walkMaterial || flatHorizontal) && closeToRide && b.size.x >= 0.7f && b.size.z >= 0.7f)
                Attach(_walkway, f);
        }
        MelonLogger.Msg("[DynamicSnow] Break Dance Laufflaechen (Originalmeshes): " + WalkwayCount);
    }

    /// <summary>
    /// Places the skin child at zero local offset and rotation with unit scale, so it sits exactly
    /// on the source and moves with it. Shadows are off and the renderer starts disabled until
    /// Apply turns it on. Meshes with 0 or more than 600000 vertices, and any exception, count as
    /// skipped.
    /// </summary>
    private bool Attach(Coat? coat, MeshFilter src)
    {
        if (coat is null || src == null || src.sharedMesh == null) return false;
        var srcRenderer = src.GetComponent<MeshRenderer>();
        if (srcRenderer == null) return false;
        int id = src.GetInstanceID();
        // Checked before anything is created, so a duplicate call returns false with no side
        // effects.
        if (_attached.Contains(id)) return false;
        var mesh = src.sharedMesh;
        if (mesh.vertexCount == 0 || mesh.vertexCount > 600000) { _skipped++; return false; }
        try
        {
            // Unreadable meshes are only counted for the log line, not refused, since the skin
            // just reuses the shared mesh.
            if (!mesh.isReadable) _unreadable++;
            var child = new GameObject("[DynamicSnow] GPU Skin " + src.name);
            child.transform.SetParent(src.transform, false);
            child.transform.localPosition = Vector3.zero;
            child.transform.localRotation = Quaternion.identity;
            child.transform.localScale = Vector3.one;
            var filter = child.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = coat.Material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            coat.Skins.Add(new Skin { Child = child, Renderer = renderer, SourceRenderer = srcRenderer });
            _attached.Add(id);
            return true;
        }
        catch (Exception ex)
        {
            _skipped++;
            // Only the first eight failures are logged, which keeps the log short.
            if (_skipped <= 8) MelonLogger.Warning("[DynamicSnow] GPU-Skin " + src.name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Must be called every frame after Initialize. Ground, soil and walkways ease toward the
    /// target. Ride parts moving faster than 0.16 are driven toward zero at a rate scaled by their
    /// loss setting, and drift back when still. immediate jumps every coat straight to its target,
    /// ignoring motion; melting uses a fixed fast rate of 2.5 per second.
    /// </summary>
    internal void Update(float coverage, RideSnowDrift? ride, float dt, bool enabled, SnowSettings settings, bool immediate = false, bool melting = false)
    {
        if (_ground is null) return;
        // A full scan runs only when the camera has moved more than 55 units on X/Z since the last
        // scan, or 240 seconds have passed; otherwise the check repeats after 12 seconds.
        if (Time.unscaledTime > _retryGroundAt)
        {
            float now = Time.unscaledTime;
            var cam = Camera.main;
            Vector3 camPos = cam != null ? cam.transform.position : _lastFullGroundScanPosition;
            bool movedFarEnough = _hasGroundScanPosition && cam != null &&
                new Vector2(camPos.x - _lastFullGroundScanPosition.x, camPos.z - _lastFullGroundScanPosition.z).sqrMagnitude > 55f * 55f;
            bool periodicMemoryRefresh = now - _lastFullGroundScanAt > 240f;
            if (movedFarEnough || periodicMemoryRefresh)
            {
                ScanGround();
                _lastFullGroundScanAt = now;
                _lastFullGroundScanPosition = camPos;
                _hasGroundScanPosition = cam != null;
                // After a scan the next check waits 180, 95 or 45 seconds for modes 0, 1 and 2.
                _retryGroundAt = now + (_perfMode == 0 ? 180f : _perfMode == 1 ? 95f : 45f);
            }
            else _retryGroundAt = now + 12f;
        }
        // Walkways are retried every 18 seconds until at least one has been bound.
        if (_walkway is not null && _walkway.Skins.Count == 0 && ride is not null && ride.Plate != null && Time.unscaledTime > _retryWalkwayAt)
        {
            _retryWalkwayAt = Time.unscaledTime + 18f;
            AttachWalkways(ride.Plate);
        }
        // With snow disabled every coat is driven to 0, which also hides its skins once coverage
        // falls to 0.005 or below.
        float target = enabled ? Mathf.Clamp01(coverage) : 0f;
        Apply(_ground, target, dt, (melting ? 2.5f : 1.2f), immediate);
        Apply(_soil, target, dt, melting ? 2.5f : 0.85f, immediate);
        _terrainSnow?.Update(Camera.main, target);
        Apply(_walkway, target, dt, melting ? 2.5f : 0.85f, immediate);
        if (ride is null) return;
        float m = Mathf.Clamp01(ride.PlateMotion);
        float plateLoss = Mathf.Clamp01(settings.PlateLossPercent / 100f);
        // With PlateMotion 0.5 and loss at 100 percent, the plate loses snow at 0.045 + 0.10 =
        // 0.145 per second; at motion 0.1 it is treated as still and regains snow at 0.11.
        bool plateMoving = m > 0.16f && plateLoss > 0.001f;
        float plateTarget = immediate || !plateMoving ? target : 0f;
        float plateSpeed = plateMoving ? (0.045f + 0.20f * m) * plateLoss : 0.11f;
        Apply(_plate, plateTarget, dt, melting ? 2.5f : plateSpeed, immediate);
        for (int i = 0; i < _crosses.Length; i++)
        {
            var coat = _crosses[i];
            if (coat is null) continue;
            float cm = Mathf.Clamp01(ride.CrossMotion(i));
            // Moving crosses lose snow at (0.025 + 0.115 × motion) × loss; still ones refill at
            // 0.15 × return percent, so a return setting of 0 leaves a cleared cross bare until
            // melting or immediate changes it.
            float crossLoss = Mathf.Clamp01(settings.CrossLossPercent / 100f);
            bool crossMoving = cm > 0.16f && crossLoss > 0.001f;
            float crossTarget = immediate || !crossMoving ? target : 0f;
            float speed = (0.025f + 0.115f * cm) * crossLoss;
            float crossReturn = 0.15f * Mathf.Clamp01(settings.CrossReturnPercent / 100f);
            Apply(coat, crossTarget, dt, melting ? 2.5f : (crossMoving ? speed : crossReturn), immediate);
        }
        foreach (var coat in _gondolas)
        {
            // Motion is looked up by the gondola's Root; still gondolas refill slowly at a fixed
            // 0.034 per second.
            float gm = Mathf.Clamp01(ride.GondolaMotion(coat.Root));
            float gondolaLoss = Mathf.Clamp01(settings.GondolaLossPercent / 100f);
            bool gondolaMoving = gm > 0.16f && gondolaLoss > 0.001f;
            float gondolaTarget = immediate || !gondolaMoving ? target : 0f;
            float speed = (0.025f + 0.105f * gm) * gondolaLoss;
            Apply(coat, gondolaTarget, dt, melting ? 2.5f : (gondolaMoving ? speed : 0.034f), immediate);
        }
    }

    /// <summary>
    /// Picks a probe point from a 45-unit view ray or, failing that, an 8-unit downward ray from
    /// above the camera, ignoring colliders named like a player; if both miss, the point stays 1.65
    /// below the camera. It reports terrain heights there, then scores flat meshes whose X/Z bounds
    /// contain the point. The lowest score is attached to the ground coat and its path is appended
    /// to the include file, so later scans keep it.
    /// </summary>
    internal string ProbeGroundUnderCamera(Camera? camera)
    {
        string result = "Kein Boden gefunden"; var report = new List<string>();
        report.Add("DynamicSnow v0.4.1 - gezielte Bodenprobe (Blickrichtung plus Fussposition)");
        // Returns before any report is written when the camera or the ground coat is missing.
        if (camera == null || _ground is null) return "Kamera/Schneematerial fehlt";
        Vector3 probe = camera.transform.position + Vector3.down * 1.65f;
        try
        {
            if (Physics.Raycast(new Ray(camera.transform.position + camera.transform.forward * 0.5f, camera.transform.forward), out var eyeHit, 45f) && eyeHit.collider != null &&
                !HasAny(eyeHit.collider.name.ToLowerInvariant(), "human_", "player", "character"))
            {
                probe = eyeHit.point;
                report.Add("BLICK-Treffer: " + HierarchyPath(eyeHit.collider.transform, 10));
                report.Add("BLICK-Collider: " + eyeHit.collider.GetType().Name);
            }
            else
            {
                report.Add("Blick hat keinen Boden getroffen; Fussposition als Ersatz");
                if (Physics.Raycast(new Ray(camera.transform.position + Vector3.up * 0.75f, Vector3.down), out var footHit, 8f)
                    && footHit.collider != null && !HasAny(footHit.collider.name.ToLowerInvariant(), "human_", "player", "character"))
                {
                    probe = footHit.point;
                    report.Add("FUSS-Treffer: " + HierarchyPath(footHit.collider.transform, 10));
                }
            }
            report.Add("Pruefposition: " + probe.ToString());
            report.Add("Kamera: " + camera.transform.position.ToString() + " | Blickrichtung: " + camera.transform.forward.ToString());
            foreach (var terrain in UnityEngine.Object.FindObjectsOfType<Terrain>(true))
            {
                if (terrain == null || terrain.terrainData == null) continue;
                var pos = terrain.transform.position; var size = terrain.terrainData.size;
                // Skips terrains whose X/Z footprint does not contain the probe point.
                if (probe.x < pos.x || probe.x > pos.x + size.x || probe.z < pos.z || probe.z > pos.z + size.z) continue;
                float sampled = terrain.SampleHeight(probe);
                float worldHeight = pos.y + sampled;
                try
                {
                    // Normalised 0..1 position across the terrain; the Max keeps a zero-size
                    // terrain from dividing by zero.
                    float nx = Mathf.Clamp01((probe.x - pos.x) / Mathf.Max(0.0001f, size.x));
                    float nz = Mathf.Clamp01((probe.z - pos.z) / Mathf.Max(0.0001f, size.z));
                    worldHeight = pos.y + terrain.terrainData.GetInterpolatedHeight(nx, nz);
                }
                catch (Exception ex) { report.Add("GetInterpolatedHeight Fehler: " + ex.Message); }
                report.Add("TERRAIN: " + terrain.name + " | SampleHeight=" + sampled.ToString("F2") + " | TerrainData Welt-Hoehe=" + worldHeight.ToString("F2") + " | Fuss-Abstand=" + Mathf.Abs(worldHeight - probe.y).ToString("F2") + "m");
            }
            MeshFilter? best = null; float bestScore = 999999f; int visible = 0;
            foreach (var candidate in UnityEngine.Object.FindObjectsOfType<MeshFilter>(true))
            {
                if (candidate == null || candidate.sharedMesh == null || IsOwnOrChild(candidate.transform) || HasRideAncestor(candidate.transform) || RejectDecoration(candidate.transform)) continue;
                var renderer = candidate.GetComponent<MeshRenderer>(); if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // Only meshes at least 2 by 2 and at most 2.5 tall are scored.
                var b = renderer.bounds; if (b.size.x < 2f || b.size.z < 2f || b.size.y > 2.5f) continue;
                if (probe.x < b.min.x || probe.x > b.max.x || probe.z < b.min.z || probe.z > b.max.z) continue;
                // dY is the distance from the probe to the nearer of the bounds' top or bottom;
                // bounds 0.0..0.4 with a probe at 0.3, for example, give 0.1.
                float dy = Mathf.Min(Mathf.Abs(b.max.y - probe.y), Mathf.Abs(b.min.y - probe.y));
                if (dy > 1.5f) continue;
                string name = candidate.name.ToLowerInvariant();
                if (name.StartsWith("tree", StringComparison.Ordinal) || HasAny(name, "forest", "baum", "licht", "light", "led", "logo", "schild", "glass", "glas", "lamp", "bulb")) continue;
                visible++;
                bool alreadySnow = _attached.Contains(candidate.GetInstanceID());
                if (visible <= 18) report.Add("Kandidat: " + HierarchyPath(candidate.transform, 10) + " | dY=" + dy.ToString("F2") + " | " + Dimensions(b) + (alreadySnow ? " | bereits Schnee" : " | neu"));
                // Adds a height penalty of up to 0.4, plus 2 for meshes over 100000 square units
                // and 100 for already skinned ones, so any new mesh beats a skinned one; a new
                // mesh with dY 0.3 and height 0.5 scores 0.4.
                float score = dy + Mathf.Min(2f, b.size.y) * 0.2f + (b.size.x * b.size.z > 100000f ? 2f : 0f) + (alreadySnow ? 100f : 0f);
                if (score < bestScore) { best = candidate; bestScore = score; }
            }
            report.Add("Breite sichtbare Kandidaten am anvisierten Ort: " + visible);
            // With no candidate, up to 16 renderers over the point are listed whatever their
            // height, to help diagnosis.
            if (visible == 0)
            {
                int dbg = 0;
                foreach (var rr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>(true))
                {
                    if (rr == null || rr.gameObject == null || !rr.gameObject.activeInHierarchy || !rr.enabled || IsOwnOrChild(rr.transform) || HasRideAncestor(rr.transform)) continue;
                    var b = rr.bounds; if (b.size.x < 1.3f || b.size.z < 1.3f || probe.x < b.min.x || probe.x > b.max.x || probe.z < b.min.z || probe.z > b.max.z) continue;
                    report.Add("XZ-RENDERER: " + HierarchyPath(rr.transform, 10) + " | Hoehenbereich=" + b.min.y.ToString("F2") + ".." + b.max.y.ToString("F2") + " | Material=" + MaterialNames(rr));
                    if (++dbg >= 16) break;
                }
                if (dbg == 0) report.Add("XZ-RENDERER: keiner; sichtbare Flaeche moeglicherweise Terrain/ohne MeshRenderer");
            }
            report.Add("HINWEIS: 100% Boden sichtbar bezieht sich nur auf bereits beschneite Meshes, NICHT auf die gesamte Karte.");
            if (best != null)
            {
                var renderer = best.GetComponent<MeshRenderer>();
                string path = HierarchyPath(best.transform, 12);
                report.Add("Bester Kandidat: " + path);
                report.Add("Material: " + MaterialNames(renderer));
                report.Add("Bounds: " + Dimensions(renderer.bounds) + ", Vertices: " + best.sharedMesh.vertexCount);
                // If Attach refuses, for example because the best mesh is already skinned, nothing
                // is appended to the include file.
                if (best.sharedMesh.vertexCount <= 600000 && Attach(_ground, best))
                {
                    result = "Boden aufgenommen: " + best.name;
                    report.Add("Ergebnis: NEU beschneit; Sichtkontrolle erforderlich");
                    // The rule keeps the nine levels the scan matches against, not the report's twelve.
                    string lowerPath = HierarchyPath(best.transform, 9).ToLowerInvariant();
                    string includeFile = Path.Combine(SnowSettings.Folder, "ground_include.txt");
                    // The path is appended only when no existing rule already matches it, so the
                    // file does not grow duplicate lines.
                    if (!RuleMatches(ReadRules("ground_include.txt"), lowerPath)) File.AppendAllText(includeFile, lowerPath + Environment.NewLine);
                }
                else { result = "Boden bereits registriert oder zu gross: " + best.name; report.Add("Ergebnis: Schon gebunden / >600k Vertices / Materialfehler"); }
            }
            else { result = "Kein sicheres Boden-Mesh gefunden - Diagnose gespeichert"; report.Add("Ergebnis: Bitte Bodenprobe senden; Terrain oder separates unsichtbares Mesh moeglich"); }
        }
        catch (Exception ex) { result = "Bodenprobe fehlgeschlagen - Bericht pruefen"; report.Add("FEHLER: " + ex); }
        // The report is written even after a caught failure; errors while writing it are ignored.
        try { Directory.CreateDirectory(SnowSettings.Folder); File.WriteAllLines(Path.Combine(SnowSettings.Folder, "ground_probe.txt"), report); }
        catch { }
        MelonLogger.Msg("[DynamicSnow] " + result);
        return result;
    }

    /// <summary>
    /// Moves coverage by at most speed × dt per call, with dt capped at 0.1 so a long frame cannot
    /// jump far; speed 1.2 and dt 0.05 move 0.06. The material is updated only when coverage
    /// changed by more than 0.001, or when immediate is set. A skin shows only while coverage
    /// exceeds 0.005 and its source renderer is enabled and active, so snow never floats over a
    /// hidden original.
    /// </summary>
    private static void Apply(Coat? c, float target, float dt, float speed, bool immediate)
    {
        if (c is null || c.Material == null) return;
        c.Coverage = immediate ? target : Mathf.MoveTowards(c.Coverage, target, Mathf.Clamp(dt, 0f, 0.1f) * speed);
        if (immediate || Mathf.Abs(c.LastSentCoverage - c.Coverage) > 0.001f)
        { c.Material.SetFloat("_SnowCoverage", c.Coverage); c.LastSentCoverage = c.Coverage; }
        bool active = c.Coverage > 0.005f;
        foreach (var skin in c.Skins)
        {
            if (skin.Renderer == null) continue;
            bool enabledNow = active && skin.SourceRenderer != null &&
                              skin.SourceRenderer.enabled && skin.SourceRenderer.gameObject.activeInHierarchy;
            if (skin.Renderer.enabled != enabledNow) skin.Renderer.enabled = enabledNow;
        }
    }

    /// <summary>
    /// Looks up to 24 levels for a name starting with the skin prefix, so the code never skins its
    /// own objects or their children.
    /// </summary>
    private static bool IsOwnOrChild(Transform? t)
    {
        for (int i = 0; i < 24 && t != null; i++, t = t.parent)
            if (t.name.StartsWith("[DynamicSnow]", StringComparison.Ordinal)) return true;
        return false;
    }
    /// <summary>
    /// Checks up to 24 ancestors, ignoring case, for the two ride names.
    /// </summary>
    private static bool HasRideAncestor(Transform? t)
    {
        for (int i = 0; i < 24 && t != null; i++, t = t.parent)
            if (t.name.IndexOf("Breakdance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                t.name.IndexOf("MegaDance", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
    /// <summary>
    /// Walks upward until it reaches the given stop transform or the root; a cross or gondola name
    /// anywhere on the way returns true.
    /// </summary>
    private static bool UnderCrossOrGondola(Transform? t, Transform plate)
    {
        while (t != null && t != plate) { if (HasAny(t.name.ToLowerInvariant(), "kreuz.", "gondel", "gondola")) return true; t = t.parent; }
        return false;
    }
    /// <summary>
    /// Checks the mesh and its two nearest parents only; the words are plain substrings, so any
    /// name containing one of them, such as spring containing ring, is rejected.
    /// </summary>
    private static bool RejectDecoration(Transform? t)
    {
        for (int i = 0; i < 3 && t != null; i++, t = t.parent)
            if (HasAny(t.name.ToLowerInvariant(), "led", "light", "licht", "lamp", "speaker", "schirm", "logo", "text", "schild", "ring", "lenk", "glas", "glass", "screen", "bulb", "particle", "emiss", "nummer", "number"))
                return true;
        return false;
    }
    /// <summary>
    /// Case-sensitive substring check; callers lowercase the text first.
    /// </summary>
    private static bool HasAny(string s, params string[] words)
    {
        foreach (var w in words) if (s.Contains(w)) return true;
        return false;
    }

    /// <summary>
    /// Destroys the terrain overlay, every skin object and every coat material, then clears the
    /// bound set and the retry times, so Initialize and BindRide can start again.
    /// </summary>
    internal void Dispose()
    {
        _terrainSnow?.Dispose(); _terrainSnow = null;
        DisposeCoat(_ground); DisposeCoat(_soil); DisposeCoat(_plate); DisposeCoat(_walkway); foreach (var c in _gondolas) DisposeCoat(c); for (int i=0;i<_crosses.Length;i++){ DisposeCoat(_crosses[i]); _crosses[i]=null; }
        _ground = _soil = _plate = _walkway = null; _gondolas.Clear();
        _attached.Clear(); _rideBound = false; _terrainCount = 0; _plateTopY = 0f; _retryGroundAt = 0f; _retryWalkwayAt = 0f; _retryCrossAt = 0f;
    }

    /// <summary>
    /// Destroying each skin child also removes its filter and renderer; the coat's material is
    /// destroyed after them, while the shared source meshes are left alone.
    /// </summary>
    private static void DisposeCoat(Coat? coat)
    {
        if (coat is null) return;
        foreach (var skin in coat.Skins) if (skin.Child != null) UnityEngine.Object.Destroy(skin.Child);
        coat.Skins.Clear();
        if (coat.Material != null) UnityEngine.Object.Destroy(coat.Material);
    }
}
