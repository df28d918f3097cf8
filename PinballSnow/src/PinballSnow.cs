/*
 * Adds snow coats to a spinning ride's centre plate and its twelve gondolas by reaching into the
 * snow assembly through reflection and hooking three of its surface methods with Harmony. Before
 * each ground scan, the ride's parts are located and given coats. After each surface update, every
 * part's pose change is measured, and each coat's target coverage and rate are set so that a
 * moving or tilted part loses snow. Shedding parts then take turns emitting powder puffs from one
 * shared particle system. All state is static and belongs to one surface instance at a time, and
 * any exception disables the feature for the rest of the session.
 */
using HarmonyLib;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[assembly: MelonInfo(typeof(PinballSnow), "PinballSnow", "1.0.0", "BrameRen")]

public sealed class PinballSnow : MelonMod
{
    private const string PlatePath = "---Ride---/Flipper/Ride/Flipper/HubArm/Platte_LOD0";
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic |
        BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// Setting properties looked up once by name; Percent reads them through this map.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> options = new();
    private static readonly List<Part> parts = new(13);
    private static MethodInfo newCoat, attach, apply, dispose;
    private static FieldInfo snowLevel, assets;
    private static PropertyInfo powderMaterial;
    private static object owner;
    private static float nextSearch, nextPuff, lastSample;
    private static int nextPart;
    private static bool failed;
    private static ParticleSystem powder;
    private static GameObject powderRoot;

    /// <summary>
    /// Resolves every reflected member before patching anything, so a missing member throws here
    /// and no hook is installed; only a missing snow assembly is logged and tolerated.
    /// </summary>
    public override void OnInitializeMelon()
    {
        Assembly snow = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "DynamicSnow");
        if (snow == null) { LoggerInstance.Warning("DynamicSnow fehlt."); return; }
        Type surface = snow.GetType("BrameRen.SnowSurface", true);
        Type settings = snow.GetType("BrameRen.SnowSettings", true);
        newCoat = Method(surface, "NewCoat");
        attach = Method(surface, "Attach");
        apply = Method(surface, "Apply");
        dispose = Method(surface, "DisposeCoat");
        snowLevel = newCoat.ReturnType.GetField("Coverage", Members) ??
                    throw new MissingFieldException("Coat.Coverage");
        assets = surface.GetField("_assets", Members) ??
                 throw new MissingFieldException("SnowSurface._assets");
        powderMaterial = Property(assets.FieldType, "PowderMaterial");
        string[] keys = {
            "EnableRideDrift", "PlateLossPercent", "GondolaLossPercent",
            "PowderAmountPercent", "PowderDurationPercent", "PowderSizePercent",
            "PowderWidthPercent", "PowderVisibilityPercent"
        };
        foreach (string key in keys) options[key] = Property(settings, key);

        HarmonyInstance.Patch(Method(surface, "ScanGround"), prefix: Hook("BeforeGround"));
        HarmonyInstance.Patch(Method(surface, "Update"), postfix: Hook("AfterSurface"));
        HarmonyInstance.Patch(Method(surface, "Dispose"), prefix: Hook("OnDispose"));
    }

    private static MethodInfo Method(Type t, string name) =>
        t.GetMethod(name, Members) ?? throw new MissingMethodException(t.Name, name);

    private static PropertyInfo Property(Type t, string name) =>
        t.GetProperty(name, Members) ?? throw new MissingMemberException(t.Name, name);

    private static HarmonyMethod Hook(string name) =>
        new(Method(typeof(PinballSnow), name));

    /// <summary>
    /// Settings are stored as percentages, so a value of 50 becomes 0.5.
    /// </summary>
    private static float Percent(object settings, string key) =>
        (float)options[key].GetValue(settings) / 100f;

    private static void BeforeGround(object __instance)
    {
        if (failed) return;
        try { Bind(__instance); }
        catch (Exception e) { Disable(e); }
    }

    /// <summary>
    /// Runs at most every six seconds until all thirteen parts are bound with live roots; a new
    /// surface instance first discards everything bound to the previous one.
    /// </summary>
    private static void Bind(object surface)
    {
        if (owner != surface) { Clear(); owner = surface; }
        if (parts.Count == 13 && parts.TrueForAll(p => p.Root != null)) return;
        if (Time.unscaledTime < nextSearch) return;
        nextSearch = Time.unscaledTime + 6f;
        // Parts whose objects were destroyed release their coats and are dropped, so that a fresh
        // search can add them again.
        for (int i = parts.Count - 1; i >= 0; i--)
            if (parts[i].Root == null) { dispose.Invoke(null, new object[] { parts[i].Coat }); parts.RemoveAt(i); }
        GameObject plate = GameObject.Find(PlatePath);
        if (plate == null) return;
        // Remembers the count so the summary is logged only when this search added something.
        int before = parts.Count;
        AddPart(surface, plate.transform, true);
        Transform gondolas = plate.transform.Find("Gondeln");
        if (gondolas != null) for (int i = 0; i < 12; i++)
            AddPart(surface, gondolas.Find("gondel." + i.ToString("000")), false);
        if (parts.Count != before)
            MelonLogger.Msg($"[Pinball-Schnee] Platte={parts.Exists(p => p.Plate)}, Gondeln={parts.Count(p => !p.Plate)}/12");
    }

    /// <summary>
    /// Creates one coat per root and attaches it to the matching meshes; roots that are null or
    /// already bound are skipped.
    /// </summary>
    private static void AddPart(object surface, Transform root, bool plate)
    {
        if (root == null || parts.Exists(p => p.Root == root)) return;
        object coat = newCoat.Invoke(surface, new object[] {
            "Pinball_" + root.name, root, plate ? 0.44f : 0.30f, 0.17f });
        int attached = 0;
        try
        {
            foreach (MeshFilter mesh in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes named with an "_LOD" suffix other than "_LOD0" are skipped, so
                // "Platte_LOD1" is ignored while "Platte_LOD0" and names without a suffix are
                // kept.
                string name = mesh.name; int lod = name.LastIndexOf("_LOD", StringComparison.OrdinalIgnoreCase);
                if (lod >= 0 && !name.Substring(lod).Equals("_LOD0", StringComparison.OrdinalIgnoreCase)) continue;
                bool wanted = plate
                    ? Starts(name, "Platte_LOD") || Starts(name, "Plattenarme") || Starts(name, "KappeMitte")
                    : Starts(name, "gondelSitze") || Starts(name, "KappeGondel");
                if (wanted && (bool)attach.Invoke(surface, new object[] { coat, mesh })) attached++;
            }
        }
        finally { if (attached == 0) dispose.Invoke(null, new object[] { coat }); }
        if (attached > 0) parts.Add(new Part { Root = root, Coat = coat, Plate = plate,
            Position = root.position, Rotation = root.rotation });
    }

    private static bool Starts(string name, string prefix) =>
        name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Harmony fills these parameters by matching the patched method's parameter names.
    /// </summary>
    private static void AfterSurface(object __instance, float coverage, float dt,
        bool enabled, object settings, bool immediate, bool melting)
    {
        if (failed) return;
        try
        {
            // A surface without assets is no longer active.
            if (assets.GetValue(__instance) == null) return;
            if (owner != __instance) return;
            if (Time.unscaledTime >= nextSearch) Bind(__instance);
            // The time since the previous call is used to turn pose changes into a rate; samples
            // of zero or of a second or more give no motion.
            float now = Time.unscaledTime, elapsed = now - lastSample; lastSample = now;
            bool ride = enabled && (bool)options["EnableRideDrift"].GetValue(settings);
            float plateLoss = Percent(settings, "PlateLossPercent");
            float gondolaLoss = Percent(settings, "GondolaLossPercent");
            foreach (Part part in parts)
            {
                if (part.Root == null) continue;
                Vector3 p = part.Root.position; Quaternion r = part.Root.rotation;
                // Rotation is scaled by 145 degrees for the plate and 85 for a gondola, and
                // movement by 20 or 5.5 units. A gondola that moved 0.055 units in 0.02 seconds
                // gives 0.01 / 0.02 = 0.5.
                part.Motion = elapsed > 0f && elapsed < 1f ? Mathf.Clamp01((
                    Quaternion.Angle(r, part.Rotation) / (part.Plate ? 145f : 85f) +
                    Vector3.Distance(p, part.Position) / (part.Plate ? 20f : 5.5f)) / elapsed) : 0f;
                part.Position = p; part.Rotation = r;
                float loss = part.Plate ? plateLoss : gondolaLoss;
                // Only the plate counts tilt: sine of its angle from vertical, so a 30 degree tilt
                // gives 0.5.
                float tilt = part.Plate ? Mathf.Sin(Vector3.Angle(part.Root.up, Vector3.up) * Mathf.Deg2Rad) : 0f;
                float shake = Mathf.Max(part.Motion, Mathf.Clamp01(tilt));
                bool shedding = ride && shake > 0.16f && loss > 0.001f && !immediate;
                // Shedding rates grow with shake and are scaled by the loss setting: a plate with
                // shake 0.5 and loss 0.5 gets (0.045 + 0.1) * 0.5 = 0.0725. Parts that are not
                // shedding use fixed rates instead.
                float fall = shedding ? (part.Plate ? 0.045f + 0.20f * shake : 0.025f + 0.105f * shake) * loss
                    : (part.Plate ? 0.11f : 0.034f);
                // A new part always takes the full coverage on its first update and applies it
                // immediately, so it starts in step with the surface.
                bool first = part.FirstUpdate; part.FirstUpdate = false;
                // While shedding, the target coverage is zero, so snow drains at the fall rate;
                // melting overrides the rate with 2.5.
                apply.Invoke(null, new object[] { part.Coat,
                    enabled && (first || !shedding) ? coverage : 0f,
                    dt, melting ? 2.5f : fall, immediate | first | !enabled });
                // Only parts still carrying visible snow are counted as shedding, so bare parts
                // never puff.
                part.Shedding = shedding && coverage > 0.005f && (float)snowLevel.GetValue(part.Coat) > 0.012f;
            }
            if (ride && now >= nextPuff) Emit(__instance, settings, now);
        }
        catch (Exception e) { Disable(e); }
    }

    /// <summary>
    /// Emits at most one puff per call, scanning the parts round-robin from the one after the last
    /// emitter.
    /// </summary>
    private static void Emit(object surface, object settings, float now)
    {
        float amount = Mathf.Clamp01(Percent(settings, "PowderAmountPercent"));
        float visibility = Percent(settings, "PowderVisibilityPercent");
        if (amount <= 0f || visibility <= 0f) return;
        for (int step = 0; step < parts.Count; step++)
        {
            int index = (nextPart + step) % parts.Count;
            Part part = parts[index];
            if (part.Root == null || !part.Root.gameObject.activeInHierarchy || !part.Shedding) continue;
            // The particle system is created lazily on the first puff and reused. Emission is
            // disabled, so particles appear only through explicit Emit calls.
            if (powder == null)
            {
                Material material = (Material)powderMaterial.GetValue(assets.GetValue(surface));
                // Without the powder material nothing is created, and the next attempt retries.
                if (material == null) return;
                powderRoot = new GameObject("[DynamicSnow] Pinball Pulver");
                powder = powderRoot.AddComponent<ParticleSystem>();
                powder.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = powder.emission;
                emission.enabled = false;
                ParticleSystem.MainModule main = powder.main;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 64;
                ParticleSystem.ShapeModule shape = powder.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                powderRoot.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
                powder.Play();
            }
            Vector3 origin = part.Position, dir = part.Root.forward;
            if (part.Plate)
            {
                // The plate puffs from its downhill edge. When the plate is nearly level (the
                // projection's squared length is at most 0.01, about 5.7 degrees), it falls back
                // to the plate's forward direction.
                Vector3 down = Vector3.ProjectOnPlane(Vector3.down, part.Root.up);
                dir = down.sqrMagnitude > .01f ? down.normalized : dir;
                origin += dir * 7.0f; // edge of the center plate, not the ride axis
            }
            powderRoot.transform.position = origin + part.Root.up * .35f;
            powderRoot.transform.rotation = Quaternion.LookRotation(dir, part.Root.up);
            ParticleSystem.MainModule m = powder.main;
            m.startColor = new Color(.91f, .96f, 1f, Mathf.Clamp01(.45f * visibility));
            m.startSize = Mathf.Lerp(.48f, 3.6f, Percent(settings, "PowderSizePercent"));
            m.startLifetime = Mathf.Lerp(.19f, .85f, Percent(settings, "PowderDurationPercent"));
            m.startSpeed = Mathf.Lerp(.11f, .55f, Percent(settings, "PowderWidthPercent"));
            // Amount 1 emits four particles and sets the next puff 0.13 seconds later; lower
            // amounts emit fewer particles at longer intervals.
            powder.Emit(Mathf.RoundToInt(Mathf.Lerp(1f, 4f, amount)));
            nextPuff = now + Mathf.Lerp(1.75f, .13f, amount); nextPart = index + 1; return;
        }
    }

    /// <summary>
    /// Prefix, so the coats are released while the surface still exists.
    /// </summary>
    private static void OnDispose(object __instance) { if (owner == __instance) Clear(); }
    /// <summary>
    /// The failed flag is never reset, so every hook returns early after the first error.
    /// </summary>
    private static void Disable(Exception e)
    {
        failed = true; MelonLogger.Error("[Pinball-Schnee] " + e.GetBaseException());
        Clear();
    }

    /// <summary>
    /// Releases all coats and the powder object, then zeroes the timers so the next hook call
    /// searches for parts at once.
    /// </summary>
    private static void Clear()
    {
        foreach (Part part in parts) dispose.Invoke(null, new object[] { part.Coat });
        if (powderRoot != null) UnityEngine.Object.Destroy(powderRoot);
        powderRoot = null; powder = null; parts.Clear(); owner = null;
        nextPuff = nextSearch = lastSample = 0f; nextPart = 0;
    }

    public override void OnDeinitializeMelon() => Clear();

    /// <summary>
    /// Per-part state: the last sampled pose, the motion rate derived from it, and whether the part
    /// is currently shedding.
    /// </summary>
    private sealed class Part
    {
        internal Transform Root; internal object Coat;
        internal bool Plate, FirstUpdate = true, Shedding;
        internal Quaternion Rotation; internal Vector3 Position;
        internal float Motion;
    }
}
