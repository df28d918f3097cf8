/*
 * Blows snow-powder puffs off a spinning ride. While parts are missing, it rescans at most every
 * six seconds for the plate at a fixed path, six arms by name and the gondolas beneath them, then
 * builds one emitter per arm and per gondola. Each Update turns the frame-to-frame rotation and
 * movement of these parts into 0–1 motion values. While something moves fast enough and still has
 * snow on it, one emitter at a time fires a small burst on a timer, placed at that part just above
 * the plate top. Dispose destroys the emitters and resets all state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;

namespace BrameRen;
internal sealed class RideSnowDrift
{
    private const string PlatePath = "---Ride---/Breakdance/Ride/Breakdance/Empty.001/Platform/Platte/Platte.001";
    /// <summary>
    /// Slots 0–5 hold arms Kreuz.000_LOD0 to Kreuz.005_LOD0, and a slot stays null when its arm is
    /// not found.
    /// </summary>
    private readonly Transform?[] _crosses = new Transform?[6];
    /// <summary>
    /// Runs parallel to _crosses and keeps each arm's last rotation and position for Measure to
    /// compare against.
    /// </summary>
    private readonly Pose?[] _crossPoses = new Pose?[6];
    private readonly List<Pose> _gondolaPoses = new();
    private readonly List<Transform> _gondolas = new();
    /// <summary>
    /// The list index is the slot number: 0–5 belong to the arms, and 6 onward to gondolas in
    /// discovery order. _emitterRoots holds the owning objects at the same indexes.
    /// </summary>
    private readonly List<ParticleSystem> _emitters = new();
    private readonly List<GameObject> _emitterRoots = new();
    /// <summary>
    /// _forceManualPulse guarantees at least one pulse frame after TestFog, even if the manual
    /// window has already passed by the next Update.
    /// </summary>
    private bool _pulseRunning, _forceManualPulse;
    private float _nextPulseEmit;
    private int _pulseUsed, _pulseSequence;
    private int _emitErrors;
    /// <summary>
    /// A decaying estimate of particles per second, exposed as PowderRate.
    /// </summary>
    private float _powderIndicator;
    private float _plateSnowRemaining;
    private float _gondolaSnowRemaining;
    private float _crossSnowRemaining;
    private float _manualUntil;
    private bool _previousWake;
    private Transform? _plate;
    private Quaternion _lastPlateRotation;
    private Vector3 _lastPlatePosition;
    private float _lastUpdateTime;
    private float _scanAt;
    private bool _warningShown;
    private Material? _powder;
    /// <summary>
    /// Holds a tracked transform's last measured rotation and position together with the resulting
    /// 0–1 motion value.
    /// </summary>
    private sealed class Pose
    {
        internal Transform? Tracked;
        internal Quaternion Rotation;
        internal Vector3 Position;
        internal float Motion;
    }

    internal string PulseState => _pulseRunning
        ? "Schnee wird verweht"
        : "Kein aktiver Schneeabtrag";
    /// <summary>
    /// Reports the larger of plate and gondola snow as a percentage and leaves arm snow out.
    /// Example: 0.4 and 0.73 give 73.
    /// </summary>
    internal int PulseRemaining => Mathf.RoundToInt(100f * Mathf.Max(_plateSnowRemaining, _gondolaSnowRemaining));
    internal int PulseClouds => _pulseUsed;
    internal int PuffEvents { get; private set; }
    internal int EmitterCount => _emitters.Count;
    internal int EmitErrors => _emitErrors;
    internal bool PowderMaterialReady => _powder != null;

    /// <summary>
    /// Opens a 1.1-second manual window in unscaled time, so puffs fire regardless of motion or
    /// remaining snow once a powder material exists.
    /// </summary>
    internal void TestFog()
    {
        _forceManualPulse = true;
        _manualUntil = Time.unscaledTime + 1.10f;
        _nextPulseEmit = 0f;
        MelonLogger.Msg("[DynamicSnow] Kurzer Test-Pulverstoss angefordert, Emitter=" + _emitters.Count);
    }

    internal Transform? Plate => _plate;
    internal Transform?[] Crosses => _crosses;
    /// <summary>
    /// An out-of-range index or an arm that was not found falls back to the plate's motion.
    /// </summary>
    internal float CrossMotion(int index)
    {
        if (index < 0 || index >= _crossPoses.Length)
            return PlateMotion;
        var pose = _crossPoses[index];
        return pose != null && pose.Tracked != null ? pose.Motion : PlateMotion;
    }
    internal List<Transform> Gondolas => _gondolas;
    internal int FoundCrosses { get; private set; }
    internal int FoundGondolas => _gondolas.Count;
    internal float CurrentMotion { get; private set; }
    internal float PlateMotion { get; private set; }
    internal float PowderRate { get; private set; }

    /// <summary>
    /// Searches by reference, and an untracked transform gets the overall CurrentMotion.
    /// </summary>
    internal float GondolaMotion(Transform t)
    {
        for (var i = 0; i < _gondolaPoses.Count; i++)
        {
            if (_gondolaPoses[i].Tracked == t)
                return _gondolaPoses[i].Motion;
        }
        return CurrentMotion;
    }

    /// <summary>
    /// Snow amounts are clamped to 0–1. A plateTopY of 0.01 or less counts as unknown.
    /// </summary>
    internal void Update(float cover, float plateSnow, float gondolaSnow, float crossSnow, bool enabled, SnowSettings settings, Material? powderMaterial, float plateTopY)
    {
        // Rescans while any part is missing, but no more often than every six seconds.
        if (_plate == null || FoundCrosses < 6 || _gondolas.Count == 0 || _emitters.Count == 0)
        {
            if (Time.unscaledTime > _scanAt)
            {
                _scanAt = Time.unscaledTime + 6f;
                FindParts();
            }
        }
        if (_plate == null || _emitters.Count == 0)
        {
            PowderRate = 0f;
            return;
        }
        // Only the first non-null material is adopted. It also re-enables renderers that
        // CreateEmitter disabled, and later materials are ignored until Dispose.
        if (_powder == null && powderMaterial != null)
        {
            _powder = powderMaterial;
            foreach (var root in _emitterRoots)
            {
                var r = root.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = _powder;
                r.enabled = true;
            }
        }
        var now = Time.unscaledTime;
        // Clamping keeps motion finite after pauses. A 2-second hitch counts as 0.15 s, and two
        // calls in the same instant count as 0.002 s.
        var dt = Mathf.Clamp(now - _lastUpdateTime, 0.002f, 0.15f);
        _lastUpdateTime = now;
        var angular = Quaternion.Angle(_lastPlateRotation, _plate.rotation) / dt;
        var velocity = Vector3.Distance(_lastPlatePosition, _plate.position) / dt;
        _lastPlateRotation = _plate.rotation;
        _lastPlatePosition = _plate.position;
        // Example: 29 degrees per second with no movement gives 29 / 145 = 0.2. Reaching 145°/s or
        // 20 units/s saturates the value at 1.
        PlateMotion = Mathf.Clamp01(angular / 145f + velocity / 20f);
        var motion = PlateMotion;
        var maxCrossMotion = 0f;
        var maxGondolaMotion = 0f;
        for (var i = 0; i < _crosses.Length; i++)
        {
            var pose = _crossPoses[i];
            if (pose == null || pose.Tracked == null)
                continue;
            pose.Motion = Measure(pose, dt, 135f, 18f);
            motion = Mathf.Max(motion, pose.Motion);
            maxCrossMotion = Mathf.Max(maxCrossMotion, pose.Motion);
        }
        CurrentMotion = motion;
        for (var i = 0; i < _gondolaPoses.Count; i++)
        {
            var pose = _gondolaPoses[i];
            if (pose.Tracked == null)
                continue;
            // Gondolas use smaller scales than the arms, so slower movement is enough for them to
            // reach full motion.
            pose.Motion = Measure(pose, dt, 85f, 5.5f);
            maxGondolaMotion = Mathf.Max(maxGondolaMotion, pose.Motion);
        }
        CurrentMotion = Mathf.Max(CurrentMotion, maxGondolaMotion);

        _plateSnowRemaining = Mathf.Clamp01(plateSnow);
        _gondolaSnowRemaining = Mathf.Clamp01(gondolaSnow);
        _crossSnowRemaining = Mathf.Clamp01(crossSnow);
        var amount = Mathf.Clamp01(settings.PowderAmountPercent / 100f);
        var size = Mathf.Clamp01(settings.PowderSizePercent / 100f);
        var spread = Mathf.Clamp01(settings.PowderWidthPercent / 100f);
        var sustaining = Mathf.Clamp01(settings.PowderDurationPercent / 100f);
        var visibility = Mathf.Clamp(settings.PowderVisibilityPercent / 100f, 0f, 3f);
        // A loss setting of 0.01 percent or less disables that source entirely.
        var plateAllowed = settings.PlateLossPercent > 0.01f;
        var gondolaAllowed = settings.GondolaLossPercent > 0.01f;
        var crossAllowed = settings.EnableCrossPowder && settings.CrossLossPercent > 0.01f;
        // A source wakes only when its part moves above 0.16 and more than 1.2% of its snow
        // remains. Manual pulses bypass every one of these checks.
        var plateWake = PlateMotion > 0.16f && _plateSnowRemaining > 0.012f && plateAllowed;
        var gondolaWake = maxGondolaMotion > 0.16f && _gondolaSnowRemaining > 0.012f && gondolaAllowed;
        var crossWake = crossAllowed && _crossSnowRemaining > 0.012f && maxCrossMotion > 0.16f;
        var baseWake = enabled && cover > 0.005f && amount > 0.001f && visibility > 0.001f && (plateWake || gondolaWake || crossWake);
        var manualPulse = now < _manualUntil;
        if (_forceManualPulse)
        {
            _forceManualPulse = false;
            manualPulse = true;
        }
        _pulseRunning = baseWake || manualPulse;
        // On a rising edge, emission is due at once and the cloud count resets. The new sequence
        // number shifts the slot rotation, so successive pulses start at different parts.
        if (_pulseRunning && !_previousWake)
        {
            _pulseSequence++;
            _nextPulseEmit = now;
            _pulseUsed = 0;
        }
        _previousWake = _pulseRunning;
        var emittedThisFrame = 0f;
        if (_pulseRunning && _powder != null && now >= _nextPulseEmit)
        {
            // Example: amount 0.5 gives 0.94 s. At full motion that becomes about 0.80 s, and at
            // rest about 1.18 s.
            var baseInterval = Mathf.Lerp(1.75f, 0.13f, amount);
            baseInterval *= Mathf.Lerp(1.25f, 0.85f, CurrentMotion);
            // The next time is set before the target is checked, so a missing target still costs a
            // full interval.
            _nextPulseEmit = now + baseInterval;
            int slot;
            // && binds tighter than ||. When plate and gondolas both wake, every third puff goes
            // to the plate, and arms take every second remaining one. PuffEvents only advances on
            // a successful emit, so a failing slot keeps being chosen.
            var usePlateOnly = manualPulse || plateWake && (!gondolaWake || (PuffEvents % 3 == 0));
            var useCrossOnly = !usePlateOnly && crossWake && (!gondolaWake || (PuffEvents % 2 == 0));
            // Plate puffs use the arm slots, since the plate has no emitter of its own. Example:
            // PuffEvents 4 and sequence 2 give arm slot 0, or gondola slot 6 + 30 % 24 = 12.
            // Math.Max prevents a modulo by zero.
            if (usePlateOnly || useCrossOnly)
                slot = (PuffEvents + _pulseSequence) % 6;
            else
                slot = 6 + ((PuffEvents * 7 + _pulseSequence) % Math.Max(1, _gondolaPoses.Count));
            // A missing arm or destroyed gondola gives no target, and that interval passes without
            // a puff.
            Transform? target = slot < 6 ? _crosses[slot] : (slot - 6 < _gondolaPoses.Count ? _gondolaPoses[slot - 6].Tracked : null);
            if (target != null && slot < _emitters.Count && slot < _emitterRoots.Count)
            {
                try
                {
                    // The caller's top height is capped 2.5 above the plate origin. Without one,
                    // the puff sits 0.45 above the origin.
                    var topY = plateTopY > 0.01f
                        ? Mathf.Min(plateTopY, _plate.position.y + 2.5f)
                        : _plate.position.y + 0.45f;
                    var outside = target.position - _plate.position;
                    outside.y = 0f;
                    // The direction is flattened so puffs blow outward from the plate's centre. A
                    // target at the centre uses forward, which avoids normalizing a zero vector.
                    var outDir = outside.sqrMagnitude > 0.001f ? outside.normalized : Vector3.forward;
                    var root = _emitterRoots[slot];
                    root.transform.position = new Vector3(target.position.x, topY + 0.045f, target.position.z);
                    root.transform.rotation = Quaternion.LookRotation((outDir + Vector3.up * 0.04f).normalized, Vector3.up);
                    var emitter = _emitters[slot];
                    var main = emitter.main;
                    // Example: duration 50% gives a lifetime of 0.52 s. Size 50% gives 2.04,
                    // scaled to about 2.41 on arms and 1.73 on gondolas.
                    var partLife = Mathf.Lerp(0.19f, 0.85f, sustaining);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(partLife);
                    main.startSize = new ParticleSystem.MinMaxCurve(Mathf.Lerp(0.48f, 3.6f, size) * (slot < 6 ? 1.18f : 0.85f));
                    main.startSpeed = new ParticleSystem.MinMaxCurve(Mathf.Lerp(0.11f, 0.55f, spread));
                    // Opacity follows the snow left on the chosen source, and the 0.2 bonus keeps
                    // a faint puff on nearly bare parts. Example: visibility 1 and amount 0.5 give
                    // a floor of 0.415, so 30% snow gives an alpha of about 0.21.
                    var sourceSnow = useCrossOnly ? _crossSnowRemaining : usePlateOnly ? _plateSnowRemaining : _gondolaSnowRemaining;
                    var pulseFloor = Mathf.Clamp(0.13f + 0.22f * visibility + 0.13f * amount, 0f, 0.88f);
                    var alpha = pulseFloor * Mathf.Clamp01(sourceSnow + 0.2f);
                    main.startColor = new Color(0.91f, 0.96f, 1f, alpha);
                    // Kleiner Durchmesser, aber deutlich breitere Aktivitaetszone.
                    var shape = emitter.shape;
                    shape.radius = Mathf.Lerp(0.18f, 1.35f, spread);
                    if (!emitter.isPlaying) emitter.Play();
                    // Example: visibility 1 and amount 0.5 give round(2.15) = 2 particles, clamped
                    // to 1–4.
                    var emitted = Mathf.Clamp(Mathf.RoundToInt(1f + visibility * 0.8f + amount * 0.7f), 1, 4);
                    emitter.Emit(emitted);
                    emittedThisFrame += emitted;
                    _pulseUsed += emitted;
                    PuffEvents++;
                }
                catch (Exception ex)
                {
                    // Only the first eight failures are logged, but the counter keeps rising for
                    // EmitErrors.
                    if (_emitErrors++ < 8)
                        MelonLogger.Warning("[DynamicSnow] Pulver-Wirbel: " + ex.Message);
                }
            }
        }
        // The indicator jumps to this frame's rate and otherwise halves roughly every 0.12 s. The
        // 0.03 s floor caps 2 particles at about 67 per second.
        _powderIndicator = Mathf.Max(emittedThisFrame / Mathf.Max(0.03f, dt), _powderIndicator * Mathf.Exp(-dt * 6f));
        PowderRate = _powderIndicator;
    }

    /// <summary>
    /// Returns 0–1 motion since the previous call and stores the current pose as the next baseline.
    /// Tracked must be non-null.
    /// </summary>
    private static float Measure(Pose pose, float dt, float degScale, float moveScale)
    {
        var angular = Quaternion.Angle(pose.Rotation, pose.Tracked!.rotation) / dt;
        var velocity = Vector3.Distance(pose.Position, pose.Tracked.position) / dt;
        pose.Rotation = pose.Tracked.rotation;
        pose.Position = pose.Tracked.position;
        return Mathf.Clamp01(angular / degScale + velocity / moveScale);
    }

    /// <summary>
    /// The plate and arms are reassigned on every scan, while gondolas and emitters are built only
    /// while their lists are empty. The missing-plate warning appears once until Dispose.
    /// </summary>
    private void FindParts()
    {
        var plateObject = GameObject.Find(PlatePath);
        if (plateObject == null)
        {
            if (!_warningShown)
            {
                MelonLogger.Warning("[DynamicSnow] Warte auf Platte: " + PlatePath);
                _warningShown = true;
            }
            return;
        }
        _plate = plateObject.transform;
        var found = 0;
        for (var i = 0; i < 6; i++)
        {
            var wanted = "Kreuz." + i.ToString("000") + "_LOD0";
            // Tries a direct child first, then searches the whole subtree, inactive objects
            // included.
            var t = _plate.Find(wanted) ?? FindRecursive(_plate, wanted);
            _crosses[i] = t;
            if (t != null)
            {
                _crossPoses[i] = new Pose { Tracked = t, Rotation = t.rotation, Position = t.position };
                found++;
            }
        }
        FoundCrosses = found;
        if (_gondolas.Count == 0)
        {
            // The key pairs the arm instance with the name, so same-named gondolas under different
            // arms are all kept while repeats under one arm are dropped.
            var seenGondolas = new HashSet<string>();
            foreach (var cross in _crosses)
            {
                if (cross == null)
                    continue;
                foreach (var t in cross.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null)
                        continue;
                    var name = t.name;
                    if (!name.StartsWith("Gondel.", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith("Gondola.", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("Gondel", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("Gondola", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Nur echte Haupt-LOD-Modelle messen; falls der Pfad ohne LOD-Suffix ist, genuegt er ebenfalls.
                    if (name.IndexOf("_LOD", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("_LOD0", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    var key = cross.GetInstanceID() + ":" + name;
                    if (!seenGondolas.Add(key))
                        continue;
                    _gondolas.Add(t);
                    _gondolaPoses.Add(new Pose { Tracked = t, Rotation = t.rotation, Position = t.position });
                }
            }
            MelonLogger.Msg("[DynamicSnow] Platte, " + found + "/6 Kreuze, " + _gondolas.Count + " Gondola-Transforms entdeckt (LOD0 bevorzugt).");
            // The count of 24 is only checked here, and tracking proceeds with however many were
            // found.
            if (_gondolas.Count != 24)
                MelonLogger.Warning("[DynamicSnow] Gondola-Anzahl != 24: Namen/LOD-Hierarchie im Spiel pruefen.");
        }
        if (_emitters.Count == 0 && _gondolas.Count > 0)
        {
            // Plate baselines reset here, so the first measured delta and dt start from the
            // current pose.
            for (var i = 0; i < 6 + _gondolas.Count; i++)
                CreateEmitter(i);
            _lastPlateRotation = _plate.rotation;
            _lastPlatePosition = _plate.position;
            _lastUpdateTime = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Returns the first exact-name match, the root and inactive objects included, or null.
    /// </summary>
    private static Transform? FindRecursive(Transform root, string name)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            if (t != null && t.name == name)
                return t;
        return null;
    }

    /// <summary>
    /// The emission rate is zero, so particles appear only through Emit calls. World space leaves
    /// them behind as the ride turns. Update overwrites lifetime, size, speed, colour and radius on
    /// every puff.
    /// </summary>
    private void CreateEmitter(int index)
    {
        var isCross = index < 6;
        var obj = new GameObject("[DynamicSnow] PowderWake_" + index);
        var ps = obj.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(isCross ? 0.27f : 0.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(isCross ? 1.3f : 0.8f);
        // Sehr offene Schneewolke: starke Aufhellung, aber nicht voll undurchsichtig.
        main.startColor = new Color(0.93f, 0.96f, 1f, 0.24f);
        main.maxParticles = isCross ? 90 : 65;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = isCross ? 0.33f : 0.19f;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        var renderer = obj.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        if (_powder != null)
        {
            renderer.sharedMaterial = _powder;
        }
        else
        {
            // Der Emitter bleibt fuer Diagnose vorhanden, sichtbar ist er
            // aber erst mit einem passenden transparenten Partikelmaterial.
            renderer.enabled = false;
        }
        ps.Play();
        _emitterRoots.Add(obj);
        _emitters.Add(ps);
    }

    /// <summary>
    /// Clearing _scanAt and the warning flag lets the next Update rescan immediately.
    /// </summary>
    internal void Dispose()
    {
        foreach (var root in _emitterRoots)
            if (root != null)
                UnityEngine.Object.Destroy(root);
        _emitterRoots.Clear();
        _emitters.Clear();
        _gondolas.Clear();
        _gondolaPoses.Clear();
        for (var i = 0; i < 6; i++)
        {
            _crosses[i] = null;
            _crossPoses[i] = null;
        }
        _plate = null;
        _powder = null;
        _warningShown = false;
        _scanAt = 0f;
        FoundCrosses = 0;
        PlateMotion = 0f;
        CurrentMotion = 0f;
        PowderRate = 0f;
        PuffEvents = 0;
        _emitErrors = 0;
        _powderIndicator = 0f;
        _pulseRunning = false;
        _forceManualPulse = false;
        _pulseUsed = 0;
        _pulseSequence = 0;
        _plateSnowRemaining = 0f;
        _gondolaSnowRemaining = 0f;
        _crossSnowRemaining = 0f;
        _manualUntil = 0f;
        _previousWake = false;
    }
}
