/*
 * Measures the add-on's own CPU time per frame and the game's overall frame rate in ten-second
 * windows. Callers take a Timestamp before their work and pass it to AddUpdate or AddLate
 * afterwards. Frame runs once per frame and turns the ticks gathered since its last call into that
 * frame's cost. At each window end one CSV row with FPS and mean CPU cost is appended, and windows
 * with long frames or costly add-on frames are queued and flushed to a separate file at most every
 * 30 seconds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BrameRen;

/// <summary>
/// Misst CPU-Zeit der Mod und die gesamten Spiel-FPS.
/// Schreibt sehr wenige Zeilen; Stutter nur bei echten langen Frames.
/// </summary>
internal sealed class SnowPerformanceMeter
{
    private const float WindowSeconds = 10f;
    private readonly string _session = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    private float _windowStart;
    private int _frames;
    private long _cpuTicks;
    /// <summary>
    /// _cpuTicks sums the whole window, while _frameCpuTicks holds only the current frame and is
    /// cleared by each Frame call.
    /// </summary>
    private long _frameCpuTicks;
    private float _fps;
    private float _cpuMs;
    private float _maxFrameMs;
    private float _maxModMs;
    private int _longFrames;
    private float _lastStutterFlush;
    private readonly StringBuilder _pendingStutters = new();

    internal float Fps => _fps;
    internal float CpuMs => _cpuMs;

    internal static long Timestamp() => Stopwatch.GetTimestamp();

    /// <summary>
    /// Elapsed ticks are clamped at zero, so a negative difference can never lower the totals.
    /// </summary>
    internal void AddUpdate(long started)
    {
        var t = Math.Max(0L, Stopwatch.GetTimestamp() - started);
        _cpuTicks += t;
        _frameCpuTicks += t;
    }

    internal void AddLate(long started)
    {
        var t = Math.Max(0L, Stopwatch.GetTimestamp() - started);
        _cpuTicks += t;
        _frameCpuTicks += t;
    }

    internal void Frame(int mode, int skins, int terrainTiles, float snowfallPercent)
    {
        var now = Time.unscaledTime;
        // The first call only opens a window, because _windowStart starts at 0.
        if (_windowStart <= 0f)
        {
            _windowStart = now;
            _frames = 0;
            _cpuTicks = 0L;
            _maxFrameMs = 0f;
            _maxModMs = 0f;
            _longFrames = 0;
        }

        var frameMs = Time.unscaledDeltaTime * 1000f;
        // Ticks become milliseconds through Stopwatch.Frequency: 250,000 ticks at 10,000,000 per
        // second give 25 ms.
        var modMs = (float)(1000.0 * _frameCpuTicks / Stopwatch.Frequency);
        _frameCpuTicks = 0L;
        if (frameMs > _maxFrameMs) _maxFrameMs = frameMs;
        if (modMs > _maxModMs) _maxModMs = modMs;
        if (frameMs >= 85f) _longFrames++;
        _frames++;

        var elapsed = now - _windowStart;
        if (elapsed < WindowSeconds) return;
        // Example: 600 frames in 10 s give 60 FPS, and 30,000,000 ticks at that frequency over 600
        // frames give a mean of 5 ms.
        _fps = _frames / Mathf.Max(0.001f, elapsed);
        _cpuMs = (float)(1000.0 * _cpuTicks / Stopwatch.Frequency / Math.Max(1, _frames));
        try
        {
            Directory.CreateDirectory(SnowSettings.Folder);
            var path = Path.Combine(SnowSettings.Folder, "performance_log.csv");
            if (!File.Exists(path))
                File.WriteAllText(path, "Session;Zeit;Profil;FPS_gesamt;CPU_Mod_ms_pro_Frame;SnowSkins;TerrainKacheln;FlockenProzent\r\n", Encoding.UTF8);
            var line = _session + ";" + DateTime.Now.ToString("HH:mm:ss") + ";" + mode + ";" + _fps.ToString("F1", CultureInfo.InvariantCulture) + ";" + _cpuMs.ToString("F3", CultureInfo.InvariantCulture) + ";" + skins + ";" + terrainTiles + ";" + snowfallPercent.ToString("F0", CultureInfo.InvariantCulture) + "\r\n";
            File.AppendAllText(path, line, Encoding.UTF8);
        }
        catch { }

        // A window is queued when any frame took 85 ms or more, or when the add-on spent 18 ms or
        // more in a single frame.
        if (_longFrames > 0 || _maxModMs >= 18f)
        {
            _pendingStutters.Append(_session).Append(';').Append(DateTime.Now.ToString("HH:mm:ss")).Append(';').Append(mode).Append(';').Append(_longFrames).Append(';').Append(_maxFrameMs.ToString("F1", CultureInfo.InvariantCulture)).Append(';').Append(_maxModMs.ToString("F2", CultureInfo.InvariantCulture)).AppendLine();
        }
        // _lastStutterFlush starts at 0, so the first flush comes at the first window end that
        // falls at least 30 s after start.
        if (now - _lastStutterFlush >= 30f) FlushStutterLog();

        _windowStart = now;
        _frames = 0;
        _cpuTicks = 0L;
        _maxFrameMs = 0f;
        _maxModMs = 0f;
        _longFrames = 0;
    }

    internal void FlushStutterLog()
    {
        _lastStutterFlush = Time.unscaledTime;
        // The flush time updates even when nothing is pending, and the buffer is cleared only
        // after a successful append, so a failed write is retried at the next flush.
        if (_pendingStutters.Length == 0) return;
        try
        {
            Directory.CreateDirectory(SnowSettings.Folder);
            var path = Path.Combine(SnowSettings.Folder, "performance_stutters.csv");
            if (!File.Exists(path)) File.WriteAllText(path, "Session;Zeit;Profil;Frames_ueber_85ms;Laengster_Frame_ms;Max_Mod_CPU_ms\r\n", Encoding.UTF8);
            File.AppendAllText(path, _pendingStutters.ToString(), Encoding.UTF8);
            _pendingStutters.Clear();
        }
        catch { }
    }
}
