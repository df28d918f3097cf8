/*
 * Shows snowflakes falling through the nearest bright lamps by attaching up to three world-space
 * particle emitters to selected lights. Initialize creates the emitters and must run first, and
 * only when the assets are ready. On each call, Update either shuts everything down or advances
 * FindLights. FindLights scans a cached list of scene lights in time-limited slices, keeps the
 * best-scoring few and hands them to the emitters. Every 0.2 seconds Update then moves each
 * emitter under its light, tints it and sets its emission rate. Dispose destroys the emitters and
 * resets the cache and search state.
 */
using System.Diagnostics;
using UnityEngine;

namespace BrameRen;

internal sealed class SnowSpotlights
{
    /// <summary>
    /// One emitter per lamp slot; Initialize adds three, matching the size of the search arrays.
    /// </summary>
    private readonly List<Emitter> _emitters = new();
    private readonly List<Light> _lightCache = new();
    /// <summary>
    /// Best lights of the running search, sorted from the highest score at index 0; only the first
    /// Budget slots are used.
    /// </summary>
    private readonly Light[] _searchBest = new Light[3];
    private readonly float[] _searchScores = new float[3];
    private readonly SnowAssets _assets;
    private readonly SnowSettings _settings;
    private int _profile = 1;
    private bool _lightCacheReady;
    private float _lastCacheRefresh;
    private int _lightSearchIndex;
    /// <summary>
    /// True while a scan of _lightCache is spread over several frames; position and forward are
    /// captured once when the scan starts.
    /// </summary>
    private bool _lightSearching;
    private Vector3 _searchPosition;
    private Vector3 _searchForward;
    private float _nextSearch, _nextAdjustment;
    internal int ActiveLights { get; private set; }
    internal int ScannedLights { get; private set; }

    internal SnowSpotlights(SnowAssets assets, SnowSettings settings)
    {
        _assets = assets;
        _settings = settings;
    }

    internal void SetPerformanceMode(int mode)
    {
        _profile = Mathf.Clamp(mode, 0, 2);
        // Zeroing the timer makes the next Update start a new search at once under the new budget.
        _nextSearch = 0f;
    }

    internal void Initialize()
    {
        if (!_assets.Ready) return;
        for (int i = 0; i < 3; i++)
        {
            var go = new GameObject("[DynamicSnow] LightFlakes_" + i);
            var ps = go.AddComponent<ParticleSystem>();
            // Emitters start cleared with zero emission; Update raises the rate once a light is
            // assigned.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 3.3f;
            main.startSpeed = 2.5f;
            main.startSize = 0.11f;
            main.maxParticles = 240;
            main.startColor = new Color(0.95f, 0.97f, 1f, 0.5f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 1.5f;
            shape.angle = 16f;
            ps.emission.rateOverTime = 0f;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = _assets.FlakeMaterial;
            go.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            _emitters.Add(new Emitter { Object = go, System = ps });
        }
    }

    /// <summary>
    /// Number of lamps used per search: 1, 2 or 3 for performance modes 0, 1 and 2.
    /// </summary>
    private int Budget => _profile == 0 ? 1 : _profile == 1 ? 2 : 3;

    private void FindLights(Camera camera)
    {
        if (camera == null) return;
        const double SliceMilliseconds = 0.55;
        const int MaximumLightsPerSlice = 75;
        const double RefreshSeconds = 6.0;
        const double FpsRefreshSeconds = 9.0;
        const double CacheLifetimeSeconds = 90.0;
        if (!_lightSearching)
        {
            if (Time.unscaledTime < _nextSearch) return;
            // Mode 0 waits 9 seconds between searches, the other modes 6.
            _nextSearch = Time.unscaledTime + (_profile == 0 ? (float)FpsRefreshSeconds : (float)RefreshSeconds);
            if (!_lightCacheReady) RefreshLightCache();

            _searchPosition = camera.transform.position;
            _searchForward = camera.transform.forward;
            _lightSearchIndex = 0;
            for (int i = 0; i < _searchBest.Length; i++)
            {
                _searchBest[i] = null;
                _searchScores[i] = float.NegativeInfinity;
            }
            _lightSearching = true;
        }

        long start = Stopwatch.GetTimestamp();
        // Converts the 0.55 ms slice into Stopwatch ticks. With a 10,000,000 Hz clock that is
        // 10,000,000 × 55 / 100,000 = 5,500 ticks, and never less than 1.
        long budget = Math.Max(1, Stopwatch.Frequency * (long)(SliceMilliseconds * 100.0) / 100000);
        int processed = 0;
        while (_lightSearchIndex < _lightCache.Count && processed < MaximumLightsPerSlice)
        {
            // The first light is always processed, so each call makes progress even on a slow
            // frame.
            if (processed > 0 && Stopwatch.GetTimestamp() - start >= budget) break;
            Light l = _lightCache[_lightSearchIndex++];
            processed++;
            try
            {
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                if (l.type != LightType.Spot && l.type != LightType.Point) continue;
                if (l.intensity <= 0.01f) continue;
                Vector3 delta = l.transform.position - _searchPosition;
                float distance = delta.magnitude;
                if (distance > 36f || distance < 0.5f) continue;
                // Brighter and closer lights win, and lights ahead of the camera get a 1.8× bonus.
                // Intensity 10 at 5 m scores 15 / 10 = 1.5, or 2.7 if in front.
                float score = (Mathf.Clamp(l.intensity, 0f, 150f) + 5f) / (distance + 5f);
                if (Vector3.Dot(_searchForward, delta / distance) > 0f) score *= 1.8f;
                // Sorted insertion: the first slot the score beats takes it, and lower entries
                // shift down one place, dropping the last.
                for (int slot = 0; slot < Budget; slot++)
                {
                    if (score <= _searchScores[slot]) continue;
                    for (int moved = Budget - 1; moved > slot; moved--)
                    {
                        _searchScores[moved] = _searchScores[moved - 1];
                        _searchBest[moved] = _searchBest[moved - 1];
                    }
                    _searchScores[slot] = score;
                    _searchBest[slot] = l;
                    break;
                }
            }
            catch { }
        }
        // An unfinished scan resumes from _lightSearchIndex on the next call.
        if (_lightSearchIndex < _lightCache.Count) return;

        _lightSearching = false;
        ScannedLights = _lightCache.Count;
        // When the cache is older than 90 seconds and every cached light has been destroyed, or it
        // found none, it is marked stale so the next search rebuilds it.
        if (SecondsSinceLightCache() > CacheLifetimeSeconds && !AnyLiveCachedLight())
            _lightCacheReady = false;

        for (int i = 0; i < _emitters.Count; i++)
        {
            var emitter = _emitters[i];
            Light source = i < Budget ? _searchBest[i] : null;
            // Only a changed source clears and restarts the system, so a lamp that stays selected
            // keeps its flakes across searches.
            if (emitter.Source != source)
            {
                emitter.System.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                emitter.Source = source;
                if (source != null) emitter.System.Play();
            }
        }
    }

    private float SecondsSinceLightCache() => Time.unscaledTime - _lastCacheRefresh;
    private bool AnyLiveCachedLight()
    {
        foreach (var light in _lightCache) if (light != null) return true;
        return false;
    }

    private void RefreshLightCache()
    {
        _lightCacheReady = true;
        _lastCacheRefresh = Time.unscaledTime;
        _lightCache.Clear();
        try
        {
            // Passing false excludes inactive objects, so lights enabled later only appear after a
            // rebuild.
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>(false))
                if (l != null) _lightCache.Add(l);
        }
        catch { }
    }

    internal void Update(Camera camera, bool snowing)
    {
        if (_emitters.Count == 0) return;
        // Any disabling condition also cancels a scan in progress. Emitters are cleared only if
        // some were active at the last adjustment.
        if (!_settings.EnableSpotlightSnow || !snowing || _settings.LightSnowAmountPercent <= 0f || _settings.EffectiveSnowflakeAmount <= 0f)
        {
            _lightSearching = false;
            if (ActiveLights > 0)
            {
                foreach (var emitter in _emitters) emitter.System.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                foreach (var emitter in _emitters) emitter.Source = null;
                ActiveLights = 0;
            }
            return;
        }
        float now = Time.unscaledTime;
        // A scan in progress continues every frame regardless of the search timer.
        if (_lightSearching || now >= _nextSearch) FindLights(camera);
        if (now < _nextAdjustment) return;
        _nextAdjustment = now + 0.2f;
        ActiveLights = 0;
        foreach (var emitter in _emitters)
        {
            Light l = emitter.Source;
            var emission = emitter.System.emission;
            if (l == null || !l.enabled) { emission.rateOverTime = 0f; continue; }
            ActiveLights++;
            Vector3 direction = l.type == LightType.Spot ? l.transform.forward : Vector3.down;
            // Spot emitters sit along the beam at min(4, 0.3 × range), so a range of 10 gives 3 m.
            // Point lights get an emitter 1.5 m below them.
            float distance = l.type == LightType.Spot ? Mathf.Min(4f, l.range * 0.3f) : 1.5f;
            Vector3 position = l.transform.position + direction * distance;
            // Radius is 0.6 times the beam's half-width at that distance, clamped to 0.5–3. A 60°
            // spot at 3 m gives tan 30° × 3 × 0.6 ≈ 1.04.
            emitter.System.shape.radius = l.type == LightType.Spot ? Mathf.Clamp(Mathf.Tan(l.spotAngle * Mathf.Deg2Rad * 0.5f) * distance * 0.6f, 0.5f, 3f) : 1.6f;
            emitter.Object.transform.position = position;
            emitter.Object.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            var main = emitter.System.main;
            Color c = Color.Lerp(Color.white, l.color, 0.52f);
            c.a = 0.5f;
            main.startColor = c;
            float profile = _profile == 0 ? 0.35f : _profile == 1 ? 0.68f : 1.0f;
            // Rate per second in mode 1 with 70% light snow and 60% flakes: 62 × 0.68 × 0.7 × 0.6
            // ≈ 17.7.
            emission.rateOverTime = 62f * profile * (_settings.LightSnowAmountPercent / 100f) * (_settings.EffectiveSnowflakeAmount / 100f);
        }
    }

    internal void Dispose()
    {
        foreach (var emitter in _emitters)
        {
            // Destroy is only called on emitters whose object still exists.
            if (emitter.Object != null) UnityEngine.Object.Destroy(emitter.Object);
        }
        _emitters.Clear();
        _lightCache.Clear();
        _lightCacheReady = false;
        _lightSearching = false;
    }

    private sealed class Emitter
    {
        internal GameObject Object;
        internal ParticleSystem System;
        internal Light Source;
    }
}
