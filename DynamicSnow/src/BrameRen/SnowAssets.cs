/*
 * Loads the snow shaders and materials from the asset bundle in the settings folder and exposes
 * three private material copies for the renderers. Load opens the bundle, checks that it carries
 * three required textures, and looks up the mesh, flake and powder materials by file name. It
 * rebuilds any missing material from its shader, checks that the shaders are supported, and then
 * clones the materials under fixed names. Every step is appended to a trace buffer that the
 * finally block always writes to bundle_diagnostics.txt, whether loading succeeded, failed or
 * found no file. Dispose destroys the clones and unloads the bundle, and it also runs after any
 * failed load.
 */
using System;
using System.IO;
using MelonLoader;
using UnityEngine;
using UnityEngine.Il2CppAssetBundles;

namespace BrameRen;

internal sealed class SnowAssets
{
    /// <summary>
    /// File name of the bundle, resolved against SnowSettings.Folder in Load.
    /// </summary>
    internal const string BundleFile = "dynamicsnow_shaders";

    /// <summary>
    /// Held open from a successful LoadFromFile until Dispose, so FindMaterial and FindShader can
    /// load assets on demand; both assume it is non-null.
    /// </summary>
    private Il2CppAssetBundle? _bundle;
    /// <summary>
    /// Collects the trace lines of one Load call; it is cleared when Load starts and written to
    /// disk in its finally block.
    /// </summary>
    private readonly System.Text.StringBuilder _diagnostic = new();

    internal Material? MeshTemplate { get; private set; }
    internal Material? FlakeMaterial { get; private set; }
    internal Material? PowderMaterial { get; private set; }
    /// <summary>
    /// True only after a load that reached the end of the try block, since the three properties are
    /// assigned together there and cleared together by Dispose.
    /// </summary>
    internal bool Ready => MeshTemplate != null && FlakeMaterial != null && PowderMaterial != null;
    /// <summary>
    /// State holds a short outcome and Detail the reason, which after a failure is the exception
    /// message.
    /// </summary>
    internal string State { get; private set; } = "Nicht geladen";
    internal string Detail { get; private set; } = "";

    internal void Load()
    {
        _diagnostic.Clear();
        var path = Path.Combine(SnowSettings.Folder, BundleFile);
        Trace("DynamicSnow Bundle-Diagnose v0.3.5 | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Trace("Bundle: " + path);
        try
        {
            // A missing file returns early without throwing, so Dispose is not called, but the
            // finally block still writes the diagnostics.
            if (!File.Exists(path))
            {
                State = "Shader-Bundle fehlt";
                Detail = "Datei nicht gefunden";
                Trace("FEHLER: Bundle-Datei nicht gefunden.");
                return;
            }

            Trace("Dateigroesse: " + new FileInfo(path).Length + " Bytes");
            Trace("Loader: UnityEngine.Il2CppAssetBundleManager.LoadFromFile (Unity 6)");

            _bundle = Il2CppAssetBundleManager.LoadFromFile(path);
            if (_bundle == null)
            {
                throw new Exception("Il2CppAssetBundleManager.LoadFromFile hat null zurueckgegeben. Bundle eventuell inkompatibel oder beschaedigt.");
            }

            var names = _bundle.GetAllAssetNames();
            Trace("Assets im Bundle: " + names.Length);
            foreach (var name in names)
            {
                Trace(" - " + name);
            }

            // Textures are detected by path suffix; a bundle lacking any of the three is rejected
            // before any material is loaded.
            var hasSurfaceDetail = false;
            var hasSurfaceNormal = false;
            var hasPowderFog = false;
            foreach (var name in names)
            {
                if (name.EndsWith("/snowdetailalbedo.png", StringComparison.OrdinalIgnoreCase)) hasSurfaceDetail = true;
                if (name.EndsWith("/snowdetailnormal.png", StringComparison.OrdinalIgnoreCase)) hasSurfaceNormal = true;
                if (name.EndsWith("/snowpowderfog.png", StringComparison.OrdinalIgnoreCase)) hasPowderFog = true;
            }
            Trace("v0.3.5 Texturen: Schnee-Albedo=" + hasSurfaceDetail + ", Normal=" + hasSurfaceNormal + ", Pulver-Nebel=" + hasPowderFog);
            if (!hasSurfaceDetail || !hasSurfaceNormal || !hasPowderFog)
            {
                throw new Exception("Altes Shader-Bundle erkannt: bitte v0.3.5 Shader in Unity neu erstellen (8 Assets statt 7).");
            }

            var meshTemplate = FindMaterial("DynamicSnowMesh.mat");
            var flakeMaterial = FindMaterial("DynamicSnowFlakes.mat");
            var powderMaterial = FindMaterial("DynamicSnowPowder.mat");
            Trace("Materialien: Mesh=" + (meshTemplate != null) + ", Flakes=" + (flakeMaterial != null) + ", Powder=" + (powderMaterial != null));

            var meshShader = FindShader("MeshSnow.shader");
            var particleShader = FindShader("SoftParticles.shader");
            Trace("Shader-Assets: Mesh=" + (meshShader != null) + ", Partikel=" + (particleShader != null));

            // When a material asset is absent but its shader exists, a fresh material is built
            // from the shader with fixed property values; flakes and powder share the particle
            // shader and differ only in opacity and feather.
            if (meshTemplate == null && meshShader != null)
            {
                meshTemplate = new Material(meshShader);
                meshTemplate.SetFloat("_SnowCoverage", 0f);
                Trace("Meshmaterial aus Shader wiederhergestellt.");
            }
            if (flakeMaterial == null && particleShader != null)
            {
                flakeMaterial = new Material(particleShader);
                flakeMaterial.SetFloat("_Opacity", 0.95f);
                flakeMaterial.SetFloat("_Feather", 2.1f);
                Trace("Flockenmaterial aus Shader wiederhergestellt.");
            }
            if (powderMaterial == null && particleShader != null)
            {
                powderMaterial = new Material(particleShader);
                powderMaterial.SetFloat("_Opacity", 0.78f);
                powderMaterial.SetFloat("_Feather", 5f);
                Trace("Pulvermaterial aus Shader wiederhergestellt.");
            }
            if (meshTemplate == null || flakeMaterial == null || powderMaterial == null)
            {
                throw new Exception("Materialien fehlen: Mesh=" + (meshTemplate != null) + ", Flakes=" + (flakeMaterial != null) + ", Powder=" + (powderMaterial != null));
            }

            DescribeShader("Mesh", meshTemplate.shader);
            DescribeShader("Flakes", flakeMaterial.shader);
            DescribeShader("Powder", powderMaterial.shader);
            // A material can load while its shader reference is null or unsupported on the current
            // platform, so both cases are checked before the materials are published.
            if (meshTemplate.shader == null || flakeMaterial.shader == null || powderMaterial.shader == null)
            {
                throw new Exception("Mindestens ein Material verweist auf einen NULL-Shader.");
            }
            if (!meshTemplate.shader.isSupported || !flakeMaterial.shader.isSupported || !powderMaterial.shader.isSupported)
            {
                throw new Exception("Shader nicht unterstuetzt: Mesh=" + meshTemplate.shader.isSupported + ", Flakes=" + flakeMaterial.shader.isSupported + ", Powder=" + powderMaterial.shader.isSupported + ". HDRP-/Shader-Varianten und Unity-Build pruefen.");
            }

            // The published materials are copies, so later property changes never touch the bundle
            // assets, and Dispose destroys only these copies.
            MeshTemplate = new Material(meshTemplate) { name = "DynamicSnow_GPU_Surface" };
            FlakeMaterial = new Material(flakeMaterial) { name = "DynamicSnow_Soft_Flakes" };
            PowderMaterial = new Material(powderMaterial) { name = "DynamicSnow_Powder" };
            // Materials rebuilt from a shader above served only as templates for these copies.
            if (FindMaterial("DynamicSnowMesh.mat") == null) UnityEngine.Object.Destroy(meshTemplate);
            if (FindMaterial("DynamicSnowFlakes.mat") == null) UnityEngine.Object.Destroy(flakeMaterial);
            if (FindMaterial("DynamicSnowPowder.mat") == null) UnityEngine.Object.Destroy(powderMaterial);
            // Powder settings go onto the copy whether it came from the bundle or was rebuilt
            // above, replacing the rebuilt opacity and feather; HasProperty skips properties the
            // shader lacks.
            if (PowderMaterial.HasProperty("_Opacity")) PowderMaterial.SetFloat("_Opacity", 0.94f);
            if (PowderMaterial.HasProperty("_Feather")) PowderMaterial.SetFloat("_Feather", 1.45f);
            if (PowderMaterial.HasProperty("_Cloudiness")) PowderMaterial.SetFloat("_Cloudiness", 0.65f);
            State = "GPU-Shader geladen";
            Detail = "OK: 3 Materialien";
            Trace("ERFOLG: Alle Shader und Materialien geladen.");
            MelonLogger.Msg("[DynamicSnow] Shader-Bundle erfolgreich geladen.");
        }
        catch (Exception ex)
        {
            // Every failed check ends here: the status takes the message, and Dispose releases the
            // bundle and any materials published by an earlier load.
            State = "Shader-Bundle unbrauchbar";
            Detail = ex.Message;
            Trace("FEHLER: " + ex);
            MelonLogger.Error("[DynamicSnow] Shader-Bundle laden: " + ex);
            Dispose();
        }
        finally
        {
            // The diagnostics write has its own try, so a file error only logs a warning and never
            // changes the outcome of the load.
            try
            {
                Directory.CreateDirectory(SnowSettings.Folder);
                var diagPath = Path.Combine(SnowSettings.Folder, "bundle_diagnostics.txt");
                File.WriteAllText(diagPath, _diagnostic.ToString(), System.Text.Encoding.UTF8);
                MelonLogger.Msg("[DynamicSnow] Bundle-Diagnose: " + diagPath);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[DynamicSnow] Diagnose konnte nicht geschrieben werden: " + ex.Message);
            }
        }
    }

    private void Trace(string message)
    {
        _diagnostic.AppendLine(message);
    }

    private void DescribeShader(string label, Shader? s)
    {
        Trace(label + " Shader: " + (s == null ? "NULL" : s.name + ", supported=" + s.isSupported));
    }

    /// <summary>
    /// Returns the first asset whose path ends in a slash plus filename, ignoring case, or null;
    /// the slash keeps a longer name ending in the same text from matching.
    /// </summary>
    private Material? FindMaterial(string filename)
    {
        foreach (var name in _bundle!.GetAllAssetNames())
        {
            if (name.EndsWith("/" + filename, StringComparison.OrdinalIgnoreCase))
            {
                return _bundle.LoadAsset<Material>(name);
            }
        }
        return null;
    }

    /// <summary>
    /// Same lookup as FindMaterial, but loads the match as a Shader.
    /// </summary>
    private Shader? FindShader(string filename)
    {
        foreach (var name in _bundle!.GetAllAssetNames())
        {
            if (name.EndsWith("/" + filename, StringComparison.OrdinalIgnoreCase))
            {
                return _bundle.LoadAsset<Shader>(name);
            }
        }
        return null;
    }

    /// <summary>
    /// Can run more than once, because every reference is null-checked and then reset.
    /// Unload(false) frees the bundle but leaves objects already loaded from it in memory.
    /// </summary>
    internal void Dispose()
    {
        if (MeshTemplate != null) UnityEngine.Object.Destroy(MeshTemplate);
        if (FlakeMaterial != null) UnityEngine.Object.Destroy(FlakeMaterial);
        if (PowderMaterial != null) UnityEngine.Object.Destroy(PowderMaterial);
        MeshTemplate = null;
        FlakeMaterial = null;
        PowderMaterial = null;
        if (_bundle != null)
        {
            _bundle.Unload(false);
            _bundle = null;
        }
    }
}
