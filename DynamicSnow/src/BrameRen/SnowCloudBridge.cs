/*
 * Switches the game to a cloudy weather profile while snow falls and switches it back afterwards,
 * by invoking the onClick of the game's own weather button rather than setting the weather ID.
 * FindController locates the game's Weather_Controller at most every 4 seconds, counts its
 * profiles and guesses a cloudy one from their labels. Update takes the snowing flag: it applies
 * the target through TryApply at most every 10 seconds and calls Restore once snow stops, while
 * Refresh forces an immediate attempt. Shared fields record whether our profile is applied and
 * which profile came before it, and notable steps rewrite cloud_diagnostics.txt.
 */
using System;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace BrameRen;

/// <summary>
/// Sucht den originalen Spiel-Wetter-Controller.
/// Der Controller wird via FindObjectsOfTypeAll auch in versteckten Szenen gefunden.
/// </summary>
internal sealed partial class SnowCloudBridge
{
    /// <summary>
    /// Cached once found and kept until Reset; the other members treat null as not found.
    /// </summary>
    private Il2Cpp.Weather_Controller? _controller;
    /// <summary>
    /// True from the first button click until Restore; while it is set, _originalId holds the
    /// profile active before that click and _ourId the one we clicked, both -1 otherwise.
    /// </summary>
    private bool _applied;
    private int _count;
    /// <summary>
    /// Deadlines in unscaled time: _nextFindAt limits controller searches and _nextRetryAt limits
    /// apply attempts; 0 means try at once.
    /// </summary>
    private float _nextFindAt;
    private float _nextRetryAt;
    private int _attempts;
    /// <summary>
    /// _nativeButtonInvoked records that a click actually happened; _lastWasConfirmed records
    /// whether the controller's ID matched the target right after it.
    /// </summary>
    private bool _nativeButtonInvoked;
    private bool _lastWasConfirmed;

    private int _originalId = -1;
    private int _ourId = -1;
    /// <summary>
    /// Profile chosen by DetectCloudyProfile or CaptureCurrentAsCloudy, used when no profile is
    /// selected.
    /// </summary>
    private int _suggestedId = -1;
    private string _profiles = "";
    private string _status = "Suche originale Wetter-Auswahl";
    private string _lastButtonInfo = "Noch keine Wettertaste gesucht";

    internal string Status => _status;
    internal int ProfileCount => _count;

    /// <summary>
    /// Reads c_Weather_ID from the controller and yields -1 when there is no controller or the read
    /// throws.
    /// </summary>
    internal int CurrentId
    {
        get
        {
            try
            {
                return _controller == null ? -1 : _controller.c_Weather_ID;
            }
            catch
            {
                return -1;
            }
        }
    }

    /// <summary>
    /// A selectedId below 0 means automatic. Once profiles are known, the choice is clamped into
    /// range: with 5 profiles, selectedId -1 and _suggestedId 2 give 2, and selectedId 7 gives 4.
    /// Without profiles the selection passes through unchanged, or 4 when automatic.
    /// </summary>
    internal int EffectiveProfile(int selectedId)
    {
        if (_count <= 0) return selectedId < 0 ? 4 : selectedId;
        return Mathf.Clamp(selectedId >= 0 ? selectedId : _suggestedId, 0, _count - 1);
    }

    private const float RetryInterval = 10f;

    internal void Update(bool snowing, int selectedId)
    {
        // When snow stops the weather is handed back once; after Restore clears _applied, later
        // calls return at once.
        if (!snowing)
        {
            if (_applied) Restore();
            return;
        }

        if (!FindController()) return;
        if (_count <= 0)
        {
            _status = "Keine Spiel-Wetterprofile vorhanden";
            return;
        }

        var target = EffectiveProfile(selectedId);
        // A click counts as applied even when the ID was not confirmed, so the same target is not
        // clicked again until Restore or a change of target.
        if (_applied && _ourId == target) return;
        if (Time.unscaledTime < _nextRetryAt) return;
        // The deadline is set before the attempt, so a failed attempt waits the full 10 seconds.
        _nextRetryAt = Time.unscaledTime + RetryInterval;
        TryApply(target);
    }

    internal void Refresh(bool snowing, int selectedId)
    {
        // Without snow nothing is applied; only the controller search and the diagnostics run, so
        // the report can be checked.
        if (!snowing)
        {
            FindController();
            _status = "Erst Schneefall STARTEN; dann WOLKEN testen";
            WriteDiagnostics(selectedId);
            return;
        }
        // Restoring first makes the next TryApply record the game's own profile as the original
        // again instead of ours.
        if (_applied) Restore();
        _nextRetryAt = 0f; // Sofort versuchen
        if (FindController()) TryApply(EffectiveProfile(selectedId));
        WriteDiagnostics(selectedId);
    }

    internal int CaptureCurrentAsCloudy()
    {
        if (!FindController())
        {
            _status = "Wetter-Controller nicht gefunden";
            return -1;
        }
        // While our profile is applied the current ID would be our own, so learning is refused
        // until snow stops.
        if (_applied)
        {
            _status = "Zuerst Schnee STOPPEN; im Spiel Bewoelkt waehlen, dann lernen";
            return -1;
        }
        var current = CurrentId;
        if (current < 0 || current >= _count)
        {
            _status = "Aktuelle Spielwetter-ID ist ungueltig";
            return -1;
        }
        // Stored zero-based and shown one-based, so ID 2 appears as profile 3.
        _suggestedId = current;
        _status = "Spielprofil " + (current + 1) + " als Bewoelkt gespeichert";
        WriteDiagnostics(current);
        return current;
    }

    /// <summary>
    /// Hands the weather back, then forgets the controller and its profiles so the next
    /// FindController searches anew; _attempts and _lastButtonInfo are kept.
    /// </summary>
    internal void Reset()
    {
        if (_applied) Restore();
        _controller = null;
        _count = 0;
        _suggestedId = -1;
        _profiles = "";
        _nextFindAt = 0f;
        _nextRetryAt = 0f;
        _nativeButtonInvoked = false;
        _lastWasConfirmed = false;
        _status = "Suche originale Wetter-Auswahl";
    }

    private bool FindController()
    {
        if (_controller != null) return true;
        // Searches are throttled to at most one scan every 4 seconds of unscaled time.
        if (Time.unscaledTime < _nextFindAt) return false;
        _nextFindAt = Time.unscaledTime + 4f;
        try
        {
            // Alle Weather_Controller-Objekte, inkl. inaktiver/versteckter Szenen
            var all = Resources.FindObjectsOfTypeAll<Il2Cpp.Weather_Controller>();
            if (all != null)
            {
                foreach (var c in all)
                {
                    if (c == null || c.gameObject == null) continue;
                    // FindObjectsOfTypeAll also returns objects outside any scene, such as prefab
                    // assets; only a controller in a valid scene is taken, the first one found.
                    if (c.gameObject.scene.IsValid())
                    {
                        _controller = c;
                        break;
                    }
                }
            }
            if (_controller == null)
            {
                _status = "Originaler Weather_Controller fehlt";
                return false;
            }

            // The profile count is read only here, so later changes to Weathers go unseen until
            // Reset.
            _count = _controller.Weathers == null ? 0 : _controller.Weathers.Count;
            DetectCloudyProfile();
            MelonLogger.Msg("[DynamicSnow Wolken] Original-Controller mit " + _count + " Profilen gefunden. Native Wettertaste wird verwendet (NICHT nur Wetter-ID).");
            return true;
        }
        catch (Exception ex)
        {
            _status = "Wetter-Controller: " + ex.GetBaseException().Message;
            return false;
        }
    }

    private void TryApply(int id)
    {
        _attempts++;
        // The counter rises even when this guard returns, so the diagnostics count calls rather
        // than clicks.
        if (_controller == null || id < 0 || id >= _count) return;
        try
        {
            if (!TryGetWeatherButton(id, out var button, out var source))
            {
                _status = "Spiel-Wettertaste nicht gefunden; Original-Wettermenue einmal oeffnen";
                _lastButtonInfo = "Kein sicher zugeordnetes UI-Button fuer Profil " + (id + 1);
                WriteDiagnostics(id);
                return;
            }
            // The ID is read before and after the click; matching the target afterwards is the
            // only confirmation recorded.
            var before = CurrentId;
            button!.onClick.Invoke();
            _nativeButtonInvoked = true;
            _lastWasConfirmed = CurrentId == id;
            _lastButtonInfo = source + " | Button=" + button.gameObject.name + " | vorher=" + before + " | nachher=" + CurrentId;
            // Only the first click of a snow episode records the original, so changing targets
            // while applied still restores the weather from before the snow.
            if (!_applied) _originalId = before;
            _ourId = id;
            _applied = true;
            _status = _lastWasConfirmed ? "Spiel-Wettertaste " + (id + 1) + " ausgeloest; Wolken im Spiel pruefen" : "Wettertaste ausgeloest, Spiel-ID noch nicht bestaetigt";
            MelonLogger.Msg("[DynamicSnow Wolken] " + _lastButtonInfo);
            WriteDiagnostics(id);
        }
        catch (Exception ex)
        {
            _status = "Original-Wettertaste fehlgeschlagen: " + ex.GetBaseException().Message;
            _lastButtonInfo = "Ausnahme: " + ex;
            WriteDiagnostics(id);
        }
    }

    private void Restore()
    {
        try
        {
            // The original button is clicked only while the weather still shows our profile; if
            // the player changed it meanwhile, or the original equals ours, the weather is only
            // released.
            if (_controller != null && _applied && _nativeButtonInvoked && _originalId >= 0 && _originalId < _count && _ourId != _originalId && CurrentId == _ourId)
            {
                if (TryGetWeatherButton(_originalId, out var button, out _))
                {
                    button!.onClick.Invoke();
                    _status = "Original-Wettertaste wiederhergestellt: " + (_originalId + 1);
                }
                else _status = "Wetter freigegeben (Originaltaste nicht verfuegbar)";
            }
            else _status = "Wetter freigegeben";
        }
        catch (Exception ex)
        {
            _status = "Wetter-Rueckstellung: " + ex.GetBaseException().Message;
        }
        finally
        {
            // Runs even after an exception, so the bridge always leaves the applied state and may
            // apply again immediately.
            _applied = false;
            _nativeButtonInvoked = false;
            _ourId = -1;
            _originalId = -1;
            _nextRetryAt = 0f;
        }
    }

    /// <summary>
    /// Reads Count from any list-like object by reflection, through the property or its get_Count
    /// accessor; -1 means null input, no such member, or a failure.
    /// </summary>
    private static int ReadCount(object? list)
    {
        if (list == null) return -1;
        try
        {
            var type = list.GetType();
            var count = type.GetProperty("Count", BindingFlags.Public | BindingFlags.Instance);
            if (count != null) return Convert.ToInt32(count.GetValue(list));
            var getCount = type.GetMethod("get_Count", BindingFlags.Public | BindingFlags.Instance);
            if (getCount != null) return Convert.ToInt32(getCount.Invoke(list, null));
        }
        catch { }
        return -1;
    }

    /// <summary>
    /// Reads one element by reflection through the Item indexer or get_Item(int); returns null for
    /// null input, a missing member or any failure, including an out-of-range index.
    /// </summary>
    private static object? ReadIndex(object? list, int index)
    {
        if (list == null) return null;
        try
        {
            var type = list.GetType();
            var item = type.GetProperty("Item", BindingFlags.Public | BindingFlags.Instance);
            if (item != null) return item.GetValue(list, new object[] { index });
            var getItem = type.GetMethod("get_Item", new[] { typeof(int) });
            if (getItem != null) return getItem.Invoke(list, new object[] { index });
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Resolves an object to a Button in this order: the object itself, then a Button on a
    /// GameObject or Component or on one of its children, inactive ones included. Failing that, it
    /// applies the same tests to a member named button, Button, gameObject or GameObject, trying
    /// the property before the field. Any exception yields null.
    /// </summary>
    private static Button? AsButton(object? item)
    {
        try
        {
            if (item == null) return null;
            if (item is Button direct) return direct;
            if (item is GameObject go) return go.GetComponent<Button>() ?? go.GetComponentInChildren<Button>(true);
            if (item is Component c) return c.GetComponent<Button>() ?? c.GetComponentInChildren<Button>(true);

            var type = item.GetType();
            foreach (var name in new[] { "button", "Button", "gameObject", "GameObject" })
            {
                object? value = null;
                var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (prop != null && prop.GetIndexParameters().Length == 0) value = prop.GetValue(item);
                if (value == null)
                {
                    var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                    if (field != null) value = field.GetValue(item);
                }
                if (value is Button b) return b;
                if (value is GameObject g) return g.GetComponent<Button>() ?? g.GetComponentInChildren<Button>(true);
                if (value is Component cc) return cc.GetComponent<Button>() ?? cc.GetComponentInChildren<Button>(true);
            }
        }
        catch { }
        return null;
    }

    private void DetectCloudyProfile()
    {
        // The default guess is the middle profile, (count - 1) / 2: 5 profiles give index 2 and 4
        // give 1. A label with a cloudy word scores 3, but a rain or storm word resets it to 0;
        // only a strictly higher score moves the guess, so the first cloudy profile wins.
        _suggestedId = _count > 0 ? (_count - 1) / 2 : -1;
        var bestScore = 0;
        var profiles = new System.Text.StringBuilder();
        try
        {
            for (var i = 0; i < _count; i++)
            {
                var label = ReadProfileLabel(_controller!.Weathers[i]);
                profiles.AppendLine("Profil " + (i + 1) + ": " + label);
                var l = label.ToLowerInvariant();
                var score = l.Contains("bewölkt") || l.Contains("bewoelkt") || l.Contains("cloudy") || l.Contains("overcast") ? 3 : 0;
                if (l.Contains("rain") || l.Contains("regen") || l.Contains("storm") || l.Contains("gewitter") || l.Contains("thunder")) score = 0;
                if (score > bestScore)
                {
                    bestScore = score;
                    _suggestedId = i;
                }
            }
        }
        catch (Exception ex) { profiles.AppendLine("Profil-Inspektion: " + ex.Message); }
        _profiles = profiles.ToString();
    }

    /// <summary>
    /// Joins the Unity object name and every matching property and field value with spaces, so one
    /// profile may contribute several names. Falls back to the type name when nothing was read, and
    /// keeps whatever was collected if reflection throws.
    /// </summary>
    private static string ReadProfileLabel(object? profile)
    {
        if (profile == null) return "null";
        var result = new System.Text.StringBuilder();
        try
        {
            if (profile is UnityEngine.Object unityObject && unityObject != null) result.Append(unityObject.name).Append(' ');
            var type = profile.GetType();
            foreach (var name in new[] { "name", "Name", "Weather_Name", "WeatherName", "weatherName", "description" })
            {
                var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (prop != null && prop.GetIndexParameters().Length == 0)
                {
                    var value = prop.GetValue(profile);
                    if (value != null) result.Append(value).Append(' ');
                }
                var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (field != null)
                {
                    var value = field.GetValue(profile);
                    if (value != null) result.Append(value).Append(' ');
                }
            }
        }
        catch { }
        if (result.Length == 0) result.Append(profile.GetType().Name);
        return result.ToString();
    }

    /// <summary>
    /// Overwrites cloud_diagnostics.txt with the current state and the profile list; configuredId
    /// goes through EffectiveProfile, so the report shows the target actually used.
    /// </summary>
    internal void WriteDiagnostics(int configuredId)
    {
        try
        {
            Directory.CreateDirectory(SnowSettings.Folder);
            var report = new System.Text.StringBuilder();
            report.AppendLine("DynamicSnow v0.5.7 - Native Wettertaste statt ID-Setter");
            report.AppendLine("Wirtschaftsmodus nicht erforderlich. Keine unbekannten obfuskierten Methoden werden aufgerufen.");
            report.AppendLine("Wichtig: Wetter-ID allein aktualisiert nicht die sichtbare Wolkendecke.");
            report.AppendLine("Controller: " + (_controller != null));
            report.AppendLine("Profile: " + _count + " | aktuelles: " + CurrentId + " | gewuenschtes: " + EffectiveProfile(configuredId));
            report.AppendLine("Wettertaste aufgerufen: " + _nativeButtonInvoked);
            report.AppendLine("ID nach Klick gleich Ziel: " + _lastWasConfirmed);
            report.AppendLine("Versuche: " + _attempts + " | Quelle: " + _lastButtonInfo);
            report.AppendLine("Status: " + _status);
            report.AppendLine("=== Original Wetterprofile ===");
            report.AppendLine(_profiles);
            File.WriteAllText(System.IO.Path.Combine(SnowSettings.Folder, "cloud_diagnostics.txt"), report.ToString());
        }
        catch (Exception ex) { MelonLogger.Warning("[DynamicSnow Wolken] Diagnose: " + ex.Message); }
    }
}
