/*
 * Scans every particle renderer in the scene, inactive ones included, for a material whose
 * renderer, parent, material and shader names suggest fog, smoke or dust. Keyword hits add to or
 * subtract from a score, and the best match is returned as a tinted copy. A null result tells the
 * caller to keep its own fallback. Each scan writes a text report of candidates and outcome into
 * the settings folder.
 */
using System;
using System.Text;
using UnityEngine;
using MelonLoader;

namespace BrameRen;
/// <summary>
/// Verwendet nach Moeglichkeit das tatsaechliche Nebel-/Rauch-Partikelmaterial aus der aktuellen Szene.
/// Wird kein geeignetes Spielmaterial gefunden, bleibt der eigene Fallback aktiv.
/// </summary>
internal static class GameFogMaterial
{
    internal static Material? TryCreate(out string source)
    {
        source = "eigener HDRP-Softshader";
        var report = new StringBuilder();
        report.AppendLine("DynamicSnow v0.3.5 – Suche nach bestehendem Nebel-/Rauch-Partikelmaterial");
        ParticleSystemRenderer? best = null;
        var bestScore = 0;
        var candidates = 0;
        try
        {
            var renderers = UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>(true);
            foreach (var r in renderers)
            {
                if (r == null || r.transform == null || r.gameObject == null)
                    continue;
                // Skips the add-on's own emitters, which carry this prefix, so a scan never picks
                // up its own powder material.
                if (r.name.StartsWith("[DynamicSnow]", StringComparison.OrdinalIgnoreCase))
                    continue;
                var mat = r.sharedMaterial;
                if (mat == null || mat.shader == null || !mat.shader.isSupported)
                    continue;
                var parent = r.transform.parent != null ? r.transform.parent.name : "";
                // All four names are joined and lowercased once, so each keyword test is a single
                // case-insensitive substring check.
                var context = (r.name + " " + parent + " " + mat.name + " " + mat.shader.name).ToLowerInvariant();
                var score = 0;
                // Example: a renderer under "SmokeFX" with a "Particles/Soft" shader scores 6 + 1
                // = 7. A "SmokeGrenade" also matches "smoke" but loses the 6 again and ends at 0
                // or 1.
                if (HasAny(context, "fog", "nebel", "smoke", "rauch", "mist", "steam", "smokey",
                                    "dust", "staub", "haze"))
                    score += 6;
                if (HasAny(context, "soft", "cloud", "wolke", "puff", "particle"))
                    score += 1;
                if (HasAny(context, "fire", "flame", "flamme", "spark", "funk", "laser", "glow",
                                    "glitter", "led", "rain", "regen", "smokegrenade"))
                    score -= 6;
                if (score > 0)
                {
                    // Only the first 100 positive candidates are listed, which keeps the report
                    // bounded in busy scenes.
                    if (candidates++ < 100)
                        report.AppendLine("Wertung " + score + ": " + r.name + " / " + mat.name + " / " + mat.shader.name);
                }
                if (score > bestScore)
                {
                    best = r; bestScore = score;
                }
            }
            // Needs at least one fog-type keyword that no penalty cancels, because a soft or
            // particle hit alone scores only 1.
            if (best != null && bestScore >= 6)
            {
                // The tint is applied to a copy, not the shared asset, so the scene's own effect
                // keeps its look.
                var copy = new Material(best.sharedMaterial);
                copy.name = "[DynamicSnow] NativeSnowFogCopy";
                // Weniger grelle Weissverfaerbung behalten, aber Opazitaet sehr zurueckhaltend machen.
                if (copy.HasProperty("_BaseColor"))
                    copy.SetColor("_BaseColor", new Color(0.94f, 0.96f, 1f, 0.60f));
                else if (copy.HasProperty("_Color"))
                    copy.SetColor("_Color", new Color(0.94f, 0.96f, 1f, 0.60f));
                source = "Spielnebel: " + best.name + " / " + best.sharedMaterial.name;
                report.AppendLine("VERWENDET: " + source);
                WriteReport(report);
                MelonLogger.Msg("[DynamicSnow] Bestehendes Nebelmaterial wiederverwendet: " + source);
                return copy;
            }
        }
        catch (Exception ex)
        {
            report.AppendLine("Fehler: " + ex);
        }
        report.AppendLine("Kein eindeutig geeignetes Spiel-Nebelmaterial gefunden: eigener Softshader als Fallback.");
        WriteReport(report);
        return null;
    }

    /// <summary>
    /// Folder or write failures are swallowed, so a read-only folder never stops the material
    /// lookup.
    /// </summary>
    private static void WriteReport(StringBuilder report)
    {
        try
        {
            System.IO.Directory.CreateDirectory(SnowSettings.Folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(SnowSettings.Folder, "fog_material_scan.txt"), report.ToString());
        }
        catch { /* Diagnostics are optional. */ }
    }
    /// <summary>
    /// Returns on the first ordinal substring hit, so callers must pass lowercase keys.
    /// </summary>
    private static bool HasAny(string text, params string[] keys)
    {
        foreach (var k in keys)
            if (text.Contains(k))
                return true;
        return false;
    }
}
