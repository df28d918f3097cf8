/*
 * Holds the mod's user options as public properties with defaults, read from and written to
 * config.json as indented JSON through System.Text.Json. Load is the entry point. It returns the
 * deserialized settings after Sanitize has clamped every numeric option into its allowed range. If
 * the file is missing, deserializes to null or cannot be read, it saves and returns a fresh
 * default instance instead. Save can be called at any time to persist the current values, and it
 * recreates the folder if needed.
 */
using System.Text.Json;
using MelonLoader;
using UnityEngine;

namespace BrameRen;

internal sealed class SnowSettings
{
    /// <summary>
    /// Resolved against the process working directory, so the file lives in UserData/DynamicSnow
    /// under the directory the game was started from.
    /// </summary>
    internal static readonly string Folder = Path.Combine(Environment.CurrentDirectory, "UserData", "DynamicSnow");
    internal static readonly string FilePath = Path.Combine(Folder, "config.json");

    /// <summary>
    /// These initializers also supply the value for any key a JSON file omits, because the
    /// deserializer only overwrites properties present in the file.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool Snowing { get; set; } = true;
    public bool Melting { get; set; }
    public float SnowfallIntensity { get; set; } = 0.72f;
    public float SnowflakeAmountPercent { get; set; } = 60f;
    public float AccumulationMinutes { get; set; } = 8f;
    public float MeltingMinutes { get; set; } = 1.25f;
    public float GroundRadiusMeters { get; set; } = 45f;
    public float GroundCellMeters { get; set; } = 1.15f;
    public float RideDriftStrength { get; set; } = 1.6f;
    public float PowderAmountPercent { get; set; } = 18f;
    public float PowderDurationPercent { get; set; } = 20f;
    public float PowderSizePercent { get; set; } = 45f;
    public float PowderWidthPercent { get; set; } = 55f;
    public float PowderVisibilityPercent { get; set; } = 150f;
    public float SnowflakeSizePercent { get; set; } = 40f;
    public float WindStrengthPercent { get; set; } = 25f;
    public float GondolaLossPercent { get; set; } = 40f;
    public float PlateLossPercent { get; set; } = 98.5f;
    public float CrossLossPercent { get; set; } = 55f;
    public float CrossReturnPercent { get; set; } = 40f;
    public bool EnableCrossPowder { get; set; } = true;
    public bool EnableGroundCover { get; set; } = true;
    public bool EnableRideDrift { get; set; } = true;
    public bool EnableFallingSnow { get; set; } = true;
    public bool CloudsWhenSnowing { get; set; } = true;
    public int CloudyWeatherProfileIndex { get; set; } = -1;
    public float CloudCoverPercent { get; set; } = 80f;
    public bool PreferGameFog { get; set; }
    public float InitialCoverage { get; set; }
    public int PerformanceMode { get; set; } = 1;
    public bool EnableGroundCollision { get; set; } = true;
    public bool EnableSpotlightSnow { get; set; } = true;
    public float LightSnowAmountPercent { get; set; } = 70f;

    /// <summary>
    /// Pass-through views of the stored percentages; SnowSpotlights reads the snowflake amount
    /// through this one.
    /// </summary>
    internal float EffectiveSnowflakeAmount => SnowflakeAmountPercent;
    internal float EffectiveWindAmount => WindStrengthPercent;

    internal static SnowSettings Load()
    {
        Directory.CreateDirectory(Folder);
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding the JSON literal null yields null here and falls through to the
                // defaults. Any parse or IO exception is logged and leads to the defaults as well.
                var loaded = JsonSerializer.Deserialize<SnowSettings>(File.ReadAllText(FilePath));
                if (loaded != null) { loaded.Sanitize(); return loaded; }
            }
        }
        catch (Exception ex) { MelonLogger.Warning("[DynamicSnow] config.json: " + ex.Message); }
        // Reached whenever loading did not produce settings, so an unreadable file is overwritten
        // with defaults.
        var defaults = new SnowSettings();
        defaults.Save();
        return defaults;
    }

    /// <summary>
    /// Clamps in place and leaves only the booleans untouched. Most percentages use 0 to 100,
    /// PowderVisibilityPercent allows up to 300, and the minute and meter options have nonzero
    /// floors, so a GroundCellMeters of 0.2 becomes 0.65.
    /// </summary>
    internal void Sanitize()
    {
        CloudCoverPercent = Mathf.Clamp(CloudCoverPercent, 0f, 100f);
        CloudyWeatherProfileIndex = Mathf.Clamp(CloudyWeatherProfileIndex, -1, 32);
        PerformanceMode = Mathf.Clamp(PerformanceMode, 0, 2);
        LightSnowAmountPercent = Mathf.Clamp(LightSnowAmountPercent, 0f, 100f);
        SnowfallIntensity = Mathf.Clamp(SnowfallIntensity, 0f, 1f);
        SnowflakeAmountPercent = Mathf.Clamp(SnowflakeAmountPercent, 0f, 100f);
        // The 0.1 floor keeps both durations positive, so a stored 0 becomes 0.1 minutes.
        AccumulationMinutes = Mathf.Clamp(AccumulationMinutes, 0.1f, 120f);
        MeltingMinutes = Mathf.Clamp(MeltingMinutes, 0.1f, 120f);
        GroundRadiusMeters = Mathf.Clamp(GroundRadiusMeters, 12f, 75f);
        GroundCellMeters = Mathf.Clamp(GroundCellMeters, 0.65f, 3f);
        RideDriftStrength = Mathf.Clamp(RideDriftStrength, 0f, 5f);
        PowderAmountPercent = Mathf.Clamp(PowderAmountPercent, 0f, 100f);
        PowderDurationPercent = Mathf.Clamp(PowderDurationPercent, 0f, 100f);
        PowderSizePercent = Mathf.Clamp(PowderSizePercent, 0f, 100f);
        PowderWidthPercent = Mathf.Clamp(PowderWidthPercent, 0f, 100f);
        PowderVisibilityPercent = Mathf.Clamp(PowderVisibilityPercent, 0f, 300f);
        SnowflakeSizePercent = Mathf.Clamp(SnowflakeSizePercent, 0f, 100f);
        WindStrengthPercent = Mathf.Clamp(WindStrengthPercent, 0f, 100f);
        GondolaLossPercent = Mathf.Clamp(GondolaLossPercent, 0f, 100f);
        PlateLossPercent = Mathf.Clamp(PlateLossPercent, 0f, 100f);
        CrossLossPercent = Mathf.Clamp(CrossLossPercent, 0f, 100f);
        CrossReturnPercent = Mathf.Clamp(CrossReturnPercent, 0f, 100f);
        InitialCoverage = Mathf.Clamp01(InitialCoverage);
    }

    /// <summary>
    /// Failures are logged and swallowed, so an unwritable folder never throws and the in-memory
    /// settings stay in use.
    /// </summary>
    internal void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { MelonLogger.Warning("[DynamicSnow] Config speichern: " + ex.Message); }
    }
}
