/*
 * Drives two snow effects that a caller updates with the camera. TerrainSnowOverlay finds an
 * active Unity terrain. On a throttled tick it builds a few 32-unit mesh tiles per call, in square
 * rings around the camera. Each tile follows the terrain heights, and all tiles share one copied
 * material whose coverage value fades the layer; distant tiles are pruned every five seconds and a
 * status file is rewritten as tiles accumulate. VisualEffects runs one world-space particle system
 * above the camera, tilts it with the wind and sets particle lifetime from a periodic floor probe
 * so flakes end near the ground. Both need Initialize before Update, take a performance mode from
 * 0 to 2, and release their Unity objects in Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BrameRen
{
    /// <summary>
    /// Owns the overlay tiles, their shared material and their root object; Update does nothing
    /// until Initialize has made the material, and Dispose destroys everything created here.
    /// </summary>
    internal sealed class TerrainSnowOverlay
    {
        /// <summary>
        /// Both parts are destroyed together wherever a tile is removed, since a mesh made with new
        /// Mesh is not freed by destroying its GameObject.
        /// </summary>
        private sealed class Tile { public GameObject Object; public Mesh Mesh; }
        private const float TileSize = 32f;
        private int _steps = 12;
        private float _radius = 145f;
        private int _maxCreatePerTick = 3;
        private float _refreshSeconds = 0.18f;
        /// <summary>
        /// -1 matches no valid mode, so the first SetPerformanceMode call always applies its
        /// settings.
        /// </summary>
        private int _quality = -1;
        private float _nextPrune;
        private readonly Dictionary<long,Tile> _tiles = new();
        private readonly Material _template;
        private Material _snowMaterial;
        private Terrain _terrain;
        private Transform _root;
        private float _nextScan, _nextRefresh;
        private int _built, _failed;
        internal int TileCount => _tiles.Count;
        internal TerrainSnowOverlay(Material template) { _template = template; }
        /// <summary>
        /// Existing tiles are cleared because they were built with the old step count; zeroing both
        /// timers makes the next Update refresh and prune at once.
        /// </summary>
        internal void SetPerformanceMode(int mode)
        {
            mode = Mathf.Clamp(mode, 0, 2);
            if (_quality == mode) return;
            _quality = mode;
            _steps       = mode == 0 ? 8 : (mode == 1 ? 12 : 16);
            _radius      = mode == 0 ? 105f : (mode == 1 ? 145f : 170f);
            _maxCreatePerTick = mode == 0 ? 2 : (mode == 1 ? 3 : 4);
            _refreshSeconds   = mode == 0 ? 0.26f : (mode == 1 ? 0.18f : 0.12f);
            ClearTiles();
            _nextRefresh = 0f;
            _nextPrune = 0f;
        }
        private void ClearTiles()
        {
            foreach (var tile in _tiles.Values)
            {
                if (tile.Object != null) UnityEngine.Object.Destroy(tile.Object);
                if (tile.Mesh != null) UnityEngine.Object.Destroy(tile.Mesh);
            }
            _tiles.Clear();
        }
        internal void Initialize()
        {
            if (_template == null) return;
            // Works on a copy so setting coverage and the other properties never changes the
            // shared template; coverage starts at 0 until Update supplies one.
            _snowMaterial = new Material(_template) { name = "[DynamicSnow] TerrainHeightfield" };
            _snowMaterial.SetFloat("_UseWorldCoords", 1f); _snowMaterial.SetFloat("_MinFacing", 0.48f); _snowMaterial.SetFloat("_ShellOffset", 0.015f); _snowMaterial.SetFloat("_SnowCoverage", 0f);
            FindTerrain();
        }
        private void FindTerrain()
        {
            // Set before searching, so a failed search is retried from Update no more than every
            // six seconds.
            _nextScan = Time.unscaledTime + 6f;
            try
            {
                foreach (var terrain in UnityEngine.Object.FindObjectsOfType<Terrain>(true))
                {
                    // The first active terrain with data wins; the root is created once and reused
                    // after later rescans.
                    if (terrain == null || terrain.terrainData == null || !terrain.gameObject.activeInHierarchy) continue;
                    _terrain = terrain;
                    if (_root == null) _root = new GameObject("[DynamicSnow] ExactTerrainHeightfieldOverlay").transform;
                    MelonLoader.MelonLogger.Msg("[DynamicSnow] Unity-Terrain-Hoehenfeld gefunden: " + terrain.name + " Groesse=" + terrain.terrainData.size + " | Zusatzschnee ueber echte Terrain-Hoehen.");
                    return;
                }
            }
            catch (Exception e) { MelonLoader.MelonLogger.Warning("[DynamicSnow] Terrain-Lookup: " + e.Message); }
        }
        internal void Update(Camera camera, float coverage)
        {
            if (_snowMaterial == null) return;
            _snowMaterial.SetFloat("_SnowCoverage", Mathf.Clamp01(coverage));
            // Below this coverage the root is hidden and no tiles are built or pruned, though
            // existing tiles stay stored.
            bool visible = coverage > .004f;
            if (_root != null && _root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
            if (!visible || camera == null) return;
            if (_terrain == null) { if (Time.unscaledTime >= _nextScan) FindTerrain(); if (_terrain == null) return; }
            // Limits building to one pass per _refreshSeconds, e.g. 0.18 s in mode 1.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + _refreshSeconds;
            var origin = camera.transform.position;
            int cx = Mathf.FloorToInt(origin.x / TileSize), cz = Mathf.FloorToInt(origin.z / TileSize);
            // Ring count in tiles: mode 1 gives ceil(145 / 32) = 5, mode 2 gives ceil(170 / 32) =
            // 6.
            int radius = Mathf.CeilToInt(_radius / TileSize);
            int created = 0;
            // Walks square rings outward from the camera's cell so the nearest missing tiles are
            // built first, stopping once _maxCreatePerTick tiles were made this tick.
            for (int ring = 0; ring <= radius && created < _maxCreatePerTick; ring++)
            for (int ix = cx - ring; ix <= cx + ring && created < _maxCreatePerTick; ix++)
            for (int iz = cz - ring; iz <= cz + ring && created < _maxCreatePerTick; iz++)
            {
                // Keeps only cells on the perimeter of the current ring; inner cells were visited
                // by smaller rings.
                if (Mathf.Max(Mathf.Abs(ix - cx), Mathf.Abs(iz - cz)) != ring) continue;
                float tileCenterX = (ix + .5f) * TileSize - origin.x, tileCenterZ = (iz + .5f) * TileSize - origin.z;
                // Drops cells whose centre lies beyond _radius + 28, e.g. 173 units in mode 1, so
                // the built area is round rather than square.
                if (tileCenterX * tileCenterX + tileCenterZ * tileCenterZ > (_radius + 28f) * (_radius + 28f)) continue;
                long key = Key(ix, iz); if (_tiles.ContainsKey(key) || !IntersectsTerrain(ix, iz)) continue;
                // A failing tile is not stored, so it is tried again on later ticks; only the
                // first eight failures are logged.
                try { CreateTile(ix, iz, key); created++; }
                catch (Exception e) { if (_failed++ < 8) MelonLoader.MelonLogger.Warning("[DynamicSnow] Terrain-Tile: " + e); }
            }
            if (Time.unscaledTime >= _nextPrune) { _nextPrune = Time.unscaledTime + 5f; Prune(origin); }
            // True when this tick's batch made _built reach or pass a multiple of 50, e.g. going
            // from 49 to 51 with created 2 gives 1 < 2, so the file is rewritten about once per 50
            // tiles.
            if ((created > 0) && (_built % 50) < created) WriteDiagnostics();
        }
        private bool IntersectsTerrain(int ix, int iz)
        {
            var p = _terrain.transform.position; var size = _terrain.terrainData.size; float minX = ix * TileSize, minZ = iz * TileSize;
            // Overlap of the tile square and the terrain footprint in X and Z; strict comparisons
            // exclude tiles that only touch the terrain edge.
            return minX + TileSize > p.x && minZ + TileSize > p.z && minX < p.x + size.x && minZ < p.z + size.z;
        }
        /// <summary>
        /// Puts x in the high 32 bits and z in the low 32; the uint cast stops a negative z from
        /// sign-extending over x, e.g. Key(1, -1) = 0x00000001FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        private float TerrainWorldHeight(float x, float z)
        {
            var origin = _terrain.transform.position;
            var size = _terrain.terrainData.size;
            // Converts world X/Z to terrain-relative 0..1 coordinates clamped at the edge, with
            // the Max guard avoiding division by a zero size.
            float u = Mathf.Clamp01((x - origin.x) / Mathf.Max(.0001f, size.x));
            float v = Mathf.Clamp01((z - origin.z) / Mathf.Max(.0001f, size.z));
            try
            {
                // Bilinear height from the real TerrainData. We never modify TerrainData: this
                // only adds a separate snow heightfield above the exact Terrain surface.
                return origin.y + _terrain.terrainData.GetInterpolatedHeight(u, v);
            }
            catch
            {
                return origin.y + _terrain.SampleHeight(new Vector3(x, origin.y, z));
            }
        }

        /// <summary>
        /// Builds (_steps + 1)² vertices and _steps² quads; mode 1 gives 169 vertices and 864
        /// indices.
        /// </summary>
        private void CreateTile(int ix, int iz, long key)
        {
            float minX = ix * TileSize, minZ = iz * TileSize;
            var origin = _terrain.transform.position;
            var size = _terrain.terrainData.size;
            int vertexRows = _steps + 1;
            var vertices = new Vector3[vertexRows * vertexRows];
            var normals = new Vector3[vertices.Length];
            var heights = new float[vertices.Length];
            var indices = new int[_steps * _steps * 6];
            float step = TileSize / _steps;
            for (int x = 0; x <= _steps; x++)
            {
                for (int z = 0; z <= _steps; z++)
                {
                    int index = x * vertexRows + z;
                    // Positions outside the terrain are clamped onto its edge, so parts of a tile
                    // beyond the terrain collapse onto the boundary rather than sampling off it.
                    float worldX = Mathf.Clamp(minX + x * step, origin.x, origin.x + size.x);
                    float worldZ = Mathf.Clamp(minZ + z * step, origin.z, origin.z + size.z);
                    float worldY = TerrainWorldHeight(worldX, worldZ);
                    heights[index] = worldY;
                    // 1.5 cm offset above the terrain prevents Z-fighting.
                    vertices[index] = new Vector3(worldX - minX, worldY + 0.015f, worldZ - minZ);
                }
            }
            for (int x = 0; x <= _steps; x++)
            for (int z = 0; z <= _steps; z++)
            {
                int index = x * vertexRows + z;
                // Central differences of neighbouring heights; at the border the neighbour index
                // is clamped to the vertex itself, so the span is one step instead of two, which
                // the spacing choice below matches.
                float left = heights[Mathf.Max(0, x - 1) * vertexRows + z], right = heights[Mathf.Min(_steps, x + 1) * vertexRows + z];
                float down = heights[x * vertexRows + Mathf.Max(0, z - 1)], up = heights[x * vertexRows + Mathf.Min(_steps, z + 1)];
                float spacingX = (x == 0 || x == _steps) ? step : step * 2f;
                float spacingZ = (z == 0 || z == _steps) ? step : step * 2f;
                // Y is fixed at 1 before normalising, so a flat patch gives a normal pointing
                // straight up.
                normals[index] = new Vector3((left - right) / spacingX, 1f, (down - up) / spacingZ).normalized;
            }
            int n = 0;
            for (int x = 0; x < _steps; x++)
            for (int z = 0; z < _steps; z++)
            {
                // Each grid cell becomes two triangles sharing the v10–v01 diagonal.
                int v00 = x * vertexRows + z;
                int v10 = (x + 1) * vertexRows + z;
                int v01 = v00 + 1;
                int v11 = v10 + 1;
                indices[n++] = v00; indices[n++] = v01; indices[n++] = v10;
                indices[n++] = v10; indices[n++] = v01; indices[n++] = v11;
            }
            var mesh = new Mesh { name = "[DynamicSnow] Heightfield_" + ix + "_" + iz };
            // Bounds are recalculated after the vertices are set, so culling uses the tile's real
            // height range.
            mesh.vertices = vertices; mesh.normals = normals; mesh.triangles = indices; mesh.RecalculateBounds();
            var go = new GameObject("[DynamicSnow] TerrainChunk_" + ix + "_" + iz);
            go.transform.SetParent(_root, false);
            // Placed at the tile corner with y 0, matching vertices that hold corner-relative X/Z
            // and world-space Y.
            go.transform.position = new Vector3(minX, 0f, minZ);
            var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = _snowMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            _tiles[key] = new Tile { Object = go, Mesh = mesh }; _built++;
        }
        private void Prune(Vector3 camera)
        {
            // pruneRadius is 57 units beyond the build cutoff of _radius + 28, so tiles near the
            // edge are not removed and rebuilt when the camera moves slightly.
            var remove = new List<long>(); float pruneRadius = _radius + 85f;
            // Keys are gathered first because the dictionary cannot change while it is enumerated;
            // entries whose GameObject was destroyed elsewhere are dropped as well.
            foreach (var pair in _tiles)
            {
                if (pair.Value.Object == null) { remove.Add(pair.Key); continue; }
                // Distance is taken from the tile centre, derived from the object's corner
                // position.
                var p = pair.Value.Object.transform.position; float dx = p.x + TileSize * .5f - camera.x, dz = p.z + TileSize * .5f - camera.z;
                if (dx * dx + dz * dz > pruneRadius * pruneRadius) remove.Add(pair.Key);
            }
            foreach (var key in remove)
            {
                var tile = _tiles[key];
                if (tile.Object != null) UnityEngine.Object.Destroy(tile.Object);
                if (tile.Mesh != null) UnityEngine.Object.Destroy(tile.Mesh);
                _tiles.Remove(key);
            }
        }
        private void WriteDiagnostics()
        {
            // Overwrites the file each time; any IO error is swallowed so a failed write never
            // interrupts Update.
            try
            {
                var builder = new System.Text.StringBuilder();
                builder.AppendLine("DynamicSnow Terrain-Hoehenfeld v0.4.1 (TerrainData world-height)");
                builder.AppendLine("Terrain=" + (_terrain != null ? _terrain.name : "NONE")); builder.AppendLine("Kacheln=" + _tiles.Count + " | gebaut=" + _built + " | Fehler=" + _failed);
                builder.AppendLine("Nur Terrain-Hoehen gesampelt, Original-TerrainData und alle 6 Layer unveraendert.");
                System.IO.Directory.CreateDirectory(SnowSettings.Folder); System.IO.File.WriteAllText(System.IO.Path.Combine(SnowSettings.Folder, "terrain_snow_runtime.txt"), builder.ToString());
            }
            catch { }
        }
        /// <summary>
        /// Tiles go first, then the root they hang under, then the material they share; nulling the
        /// fields makes a later Update return early.
        /// </summary>
        internal void Dispose()
        {
            ClearTiles();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            if (_snowMaterial != null) UnityEngine.Object.Destroy(_snowMaterial);
            _root = null; _terrain = null; _snowMaterial = null;
        }
    }

    /// <summary>
    /// Owns one particle system whose emitter follows the camera; Initialize needs ready assets,
    /// and the other methods return early while it was not built.
    /// </summary>
    internal sealed class VisualEffects
    {
        private readonly SnowAssets _assets;
        private readonly SnowSettings _settings;
        private GameObject _root;
        private ParticleSystem _fall;
        private bool _wasSnowing;
        private float _lastEmissionRate;
        internal float EmissionRate => _lastEmissionRate;
        private int _performanceMode = 1;
        private string _fogSource = "eigener HDRP-Softshader";
        private float _nextHeightProbe;
        private float _floorY;
        private bool _haveFloor;
        private bool _groundHeightMode;
        internal string FogSource => _fogSource;
        private Material? _gameFog;
        internal Material PowderMaterial => _gameFog != null ? _gameFog : _assets.PowderMaterial;
        internal int ActiveFlakes => _fall == null ? 0 : _fall.particleCount;
        internal bool GroundHeightMode => _groundHeightMode;
        internal VisualEffects(SnowAssets assets, SnowSettings settings) { _assets = assets; _settings = settings; }
        internal void SetPerformanceMode(int mode)
        {
            _performanceMode = Mathf.Clamp(mode, 0, 2);
            ApplyGroundHeightMode();
        }
        internal void Initialize()
        {
            if (!_assets.Ready) return;
            _fogSource = "DynamicSnow HDRP-Pulvermaterial";
            if (_settings.PreferGameFog) _gameFog = GameFogMaterial.TryCreate(out _fogSource);
            _root = new GameObject("[DynamicSnow] Ground-Reaching SoftFlakes");
            // Clears any particles before configuring, so the system starts empty.
            _fall = _root.AddComponent<ParticleSystem>(); _fall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _fall.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // World-space: particles keep their spawn position while the camera/player moves.
            main.startLifetime = 13.5f;
            main.startSpeed = 4.0f;
            main.startSize = .075f; main.startColor = new Color(.93f,.97f,1f,.63f); main.maxParticles = 18000;
            var shape = _fall.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = 30f; shape.angle = 12f;
            // Emission stays zero until Update sets a rate from the settings.
            _fall.emission.rateOverTime = 0f;
            var renderer = _root.GetComponent<ParticleSystemRenderer>(); renderer.renderMode = ParticleSystemRenderMode.Billboard; renderer.sharedMaterial = _assets.FlakeMaterial;
            // Points the emitter's forward axis straight down, so the cone sprays toward the
            // ground until Update tilts it with the wind.
            _root.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            ApplyGroundHeightMode();
            // Playing and then calling StopSnowfall leaves the system stopped and empty with
            // _wasSnowing false, so the first snowing Update starts it.
            _fall.Play();
            StopSnowfall();
        }

        private void ApplyGroundHeightMode()
        {
            // Needs both the collision setting and a mode other than 0; a change resets the probe
            // timer so the lifetime is recomputed on the next Update.
            bool enabled = _settings.EnableGroundCollision && _performanceMode != 0;
            if (_groundHeightMode != enabled)
            {
                _groundHeightMode = enabled;
                _nextHeightProbe = 0f;
            }
        }

        private void RefreshFloor(Camera cam)
        {
            if (cam == null) return;
            // The floor is probed at most every 1.2 s; a failed probe leaves _haveFloor false
            // until the next one.
            _nextHeightProbe = Time.unscaledTime + 1.2f;
            _haveFloor = false;
            var origin = cam.transform.position;
            // Casts up to 120 units down through all layers, ignoring triggers, and accepts the
            // hit only when its normal Y exceeds 0.48, so steep faces are not taken as the floor.
            if (Physics.Raycast(origin, Vector3.down, out var hit, 120f, ~0, QueryTriggerInteraction.Ignore) &&
                hit.normal.y > .48f)
            {
                _floorY = hit.point.y;
                _haveFloor = true;
                return;
            }
            // Falls back to the active terrain only when the camera is inside its X/Z footprint;
            // SampleHeight is terrain-relative, hence adding the terrain's Y.
            var terrain = Terrain.activeTerrain;
            if (terrain != null && terrain.terrainData != null)
            {
                var pos = terrain.transform.position;
                var size = terrain.terrainData.size;
                if (origin.x >= pos.x && origin.x <= pos.x + size.x && origin.z >= pos.z && origin.z <= pos.z + size.z)
                {
                    _floorY = terrain.SampleHeight(origin) + pos.y;
                    _haveFloor = true;
                }
            }
        }

        internal void Update(Camera cam, bool snowing, float strength)
        {
            if (_fall == null) return;
            if (cam != null)
            {
                var focalPoint = cam.transform.position;
                _root.transform.position = new Vector3(focalPoint.x, focalPoint.y + 11f, focalPoint.z);
                if (Time.unscaledTime >= _nextHeightProbe)
                {
                    RefreshFloor(cam);
                    // Lifetime is the emitter's height above the floor plus an overshoot, divided
                    // by 3.2 and clamped; a camera at y 10 over floor 0 in ground mode gives (21 +
                    // 1.1) / 3.2 ≈ 6.9 s, and with no floor 24 is assumed.
                    float cameraToFloor = _haveFloor ? Mathf.Max(0f, focalPoint.y + 11f - _floorY) : 24f;
                    var mainForFalling = _fall.main;
                    float overshoot = _groundHeightMode ? 1.1f : 3.5f;
                    mainForFalling.startLifetime = Mathf.Clamp((cameraToFloor + overshoot) / 3.2f, _groundHeightMode ? 3f : 5f, 28f);
                }
            }
            if (!snowing && _wasSnowing) StopSnowfall();
            if (snowing && !_wasSnowing) { _fall.Play(); _wasSnowing = true; }
            // Checked every frame so a changed collision setting applies without another
            // SetPerformanceMode call.
            ApplyGroundHeightMode();
            var em = _fall.emission;
            float amount01 = Mathf.Clamp01(_settings.EffectiveSnowflakeAmount / 100f);
            float modeScale = _performanceMode == 0 ? .38f : (_performanceMode == 1 ? .72f : 1f);
            // The rate grows with the square of the amount: 50 % in mode 1 gives 2400 × 0.25 ×
            // 0.72 = 432 per second, under the 2700 cap.
            float visibleWeatherRate = snowing ? 2400f * amount01 * amount01 * modeScale : 0f;
            float modeCap = _performanceMode == 0 ? 900f : (_performanceMode == 1 ? 2700f : 3500f);
            _lastEmissionRate = Mathf.Min(modeCap, visibleWeatherRate);
            em.rateOverTime = _lastEmissionRate;
            var main = _fall.main;
            float size01 = Mathf.Clamp01(_settings.SnowflakeSizePercent / 100f);
            // 0–100 % maps linearly to 0.027–0.155, so 50 % gives 0.091.
            main.startSize = Mathf.Lerp(.027f, .155f, size01);
            float wind01 = Mathf.Clamp01(_settings.EffectiveWindAmount / 100f);
            // The gust swings between -0.1 and 1.0 with a period of about 13.4 s (2π / 0.47).
            float gust = .45f + .55f * Mathf.Sin(Time.unscaledTime * .47f);
            // The -2 downward part dominates; full wind at peak gust gives (1.32, -2, 0.29) before
            // normalising.
            var direction = new Vector3(.08f + wind01 * (1f + gust) * .62f, -2f, .06f + wind01 * .23f).normalized;
            _root.transform.rotation = Quaternion.LookRotation(direction, Vector3.forward);
        }
        internal void StopSnowfall()
        {
            if (_fall == null) return;
            // Clears live particles as well as zeroing emission, so flakes vanish at once instead
            // of finishing their fall.
            _fall.emission.rateOverTime = 0f; _lastEmissionRate = 0f; _fall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); _wasSnowing = false;
        }
        /// <summary>
        /// Destroying the root also removes its particle system; nulling _fall makes Update and
        /// StopSnowfall return early.
        /// </summary>
        internal void Dispose() { if (_root != null) UnityEngine.Object.Destroy(_root); if (_gameFog != null) UnityEngine.Object.Destroy(_gameFog); _root = null; _fall = null; _gameFog = null; }
    }
}
