/*
 * Runs a snow layer over one scene. After that scene loads, it builds the snow helpers, then each
 * frame moves a 0–1 coverage value up or down from the snowing and melting flags in SnowSettings.
 * It passes that value to the falling-snow, ride-drift, ground-surface, spotlight and cloud
 * helpers. OnUpdate handles input, initialization, coverage and particles; OnLateUpdate then
 * updates ride snow and refreshes the ground surface at a throttled rate. Ctrl+Alt hotkeys and an
 * IMGUI menu edit the shared settings, and a flag plus a short debounce keep one click from acting
 * twice. Coverage and settings are saved on changes, every 20 seconds and before a scene change.
 */
using System;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object=UnityEngine.Object;

[assembly: MelonInfo(typeof(BrameRen.DynamicSnowMod), "DynamicSnow", "0.5.7", "BrameRen")]

namespace BrameRen {
    /// <summary>
    /// The helper objects exist only between a successful InitializeIfNeeded and the next Cleanup;
    /// _ready marks that window, so every use of them is guarded by _ready or a null check.
    /// </summary>
    public sealed class DynamicSnowMod : MelonMod {
        /// <summary>
        /// Compared by exact string equality against the loaded scene name; any other scene leaves
        /// the mod idle.
        /// </summary>
        private const string TargetScene = "Altwalder_Kirmes 2";
        /// <summary>
        /// The performance meter and the cloud bridge are created once and outlive scene changes;
        /// Cleanup only resets the bridge and flushes the meter's log.
        /// </summary>
        private readonly SnowPerformanceMeter _perf = new();
        private readonly SnowCloudBridge _clouds = new();
        private SnowSettings _settings;
        /// <summary>
        /// _surfaceNextAt and _surfaceLastAt schedule the throttled surface refresh in
        /// OnLateUpdate. _lastUiActionAt starts at -10 so the first menu click is never blocked by
        /// the 180 ms debounce.
        /// </summary>
        private float _surfaceNextAt, _surfaceLastAt, _lastUiActionAt=-10f;
        private SnowAssets _assets;
        private SnowSurface _surface;
        private VisualEffects _visual;
        private SnowSpotlights _spotlights;
        /// <summary>
        /// Copies of the settings flags, taken at the top of each OnUpdate. ToggleSnowfall and
        /// ToggleMelting read them as the previous state, so they reflect the last update rather
        /// than a change made earlier in the same frame.
        /// </summary>
        private bool _weatherSnowing,_weatherMelting;
        private float _weatherIntensity;
        private RideSnowDrift _ride;
        private bool _inScene, _ready, _menu;
        /// <summary>
        /// _coverage is the snow amount in [0,1]. _initAt is the earliest unscaled time for the
        /// next initialization attempt. _lastErrorAt rate-limits WarnOnce, and _lastSaveAt paces
        /// the 20-second autosave.
        /// </summary>
        private float _initAt, _coverage, _lastErrorAt, _lastSaveAt, _lastUpdateAt;
        /// <summary>
        /// _forceSurfaceRefresh makes the next OnLateUpdate refresh the surface regardless of its
        /// interval. _cursorStateCaptured ensures the pre-menu cursor state is saved once and
        /// restored once.
        /// </summary>
        private bool _forceSurfaceRefresh, _cursorStateCaptured;
        private CursorLockMode _previousCursorLock;
        private bool _previousCursorVisible;
        /// <summary>
        /// German display strings; they are only shown in the menu and never drive logic.
        /// </summary>
        private string _mode = "Warte auf Start", _status = "Warte auf Szene";
        private int _uiActions;
        /// <summary>
        /// These y positions are shared by the drawing in OnGUI and the hit tests in
        /// HandleMenuMouse; moving a control on one side without the other makes clicks land on the
        /// wrong control.
        /// </summary>
        private const float ButtonY = 262f,TabY = 346f,SliderStartY = 413f;
        /// <summary>
        /// At most one page flag is set at a time, and all false means the winter/ground page.
        /// _pointerHandledPress records that the raw mouse handler already acted on the current
        /// press, so the matching IMGUI button must not repeat it.
        /// </summary>
        private bool _effectsPage,_crossPage,_extrasPage,_cloudPage,_wasDraggingSlider,_pointerHandledPress;
        /// <summary>
        /// _activeSlider uses the same slider indices as StepSlider and SetSliderByPointer; -1
        /// means no drag is in progress.
        /// </summary>
        private int _activeSlider = -1;private string _groundProbeStatus = "Auf einer kahlen Flaeche: STRG+ALT+F4";

        /// <summary>
        /// Settings are loaded once per game session. Coverage starts from the last saved value,
        /// and the mode label gives melting precedence over snowing when both were saved as true.
        /// </summary>
        public override void OnInitializeMelon() {
            _settings = SnowSettings.Load();
            _coverage = _settings.InitialCoverage;
            _mode = _settings.Melting ? "Schmelzen" : _settings.Snowing ? "Schneefall" : "Pause";
            MelonLogger.Msg("[DynamicSnow] v0.5.7 - SCHNEE + BEWOELKT ueber ORIGINAL-WETTERTASTE. Keine Automatik, keine Regen-/Gewitter-Suche.");
            MelonLogger.Msg("[DynamicSnow] STRG+ALT+F12: FPS / Ausgewogen / Qualitaet wechseln.");
            MelonLogger.Msg("[DynamicSnow] STRG+ALT+F8 Schneefall, F7 Schmelzen, F9 Test 100%, F5 Test 0%, F10 Menue.");
        }
        /// <summary>
        /// Coverage from the scene being left is saved before Cleanup discards the helpers; it is
        /// then reloaded from settings, so a return to the target scene continues with the same
        /// snow.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName) {
            if (_ready && _inScene) PersistSnow();
            Cleanup();
            _inScene = sceneName == TargetScene;
            _clouds.Reset();
            // Initialization waits 3 seconds of unscaled time, so a paused game or changed time
            // scale does not stretch the wait.
            _initAt = Time.unscaledTime + 3f;
            _lastUpdateAt = Time.unscaledTime;
            _surfaceLastAt = _lastUpdateAt;
            _surfaceNextAt = 0f;
            _coverage = _settings.InitialCoverage;
            // Forces the first surface update after initialization to run at once instead of
            // waiting for an interval.
            _forceSurfaceRefresh = true;
            _mode = _settings.Melting ? "Schmelzen" : _settings.Snowing ? "Schneefall" : "Pause";
            _status = _inScene ? "Kirmes wird geladen ..." : "Warte auf " + TargetScene;
        }
        /// <summary>
        /// Called every frame from OnUpdate and returns early until the target scene is active,
        /// helpers are not yet built, the delay has passed and a main camera exists; it therefore
        /// retries on its own.
        /// </summary>
        private void InitializeIfNeeded() {
            if (!_inScene || _ready || Time.unscaledTime < _initAt || Camera.main == null) return;
            // Any failure outside spotlight setup tears everything down through Cleanup and moves
            // the next attempt 9 seconds later.
            try {
                // Assets are loaded first because the surface, visual and spotlight helpers are
                // constructed with them.
                _assets = new SnowAssets();_assets.Load();_ride = new RideSnowDrift();_surface = new SnowSurface(_assets);_visual = new VisualEffects(_assets, _settings);_spotlights = new SnowSpotlights(_assets, _settings);
                _surface.Initialize();
                _visual.Initialize();
                // Spotlight snow is optional: if its setup throws, the partial object is disposed
                // and left null, and later calls reach it only through ?. so the rest of the snow
                // keeps working.
                try { _spotlights.Initialize(); }
                catch (Exception e) { MelonLogger.Warning("[DynamicSnow] Spotlight snow disabled: " + e); try { _spotlights.Dispose(); } catch { } _spotlights = null; }
                // Each helper is given the current performance profile only after its own
                // Initialize call.
                _surface.SetPerformanceMode(_settings.PerformanceMode);
                _visual.SetPerformanceMode(_settings.PerformanceMode);
                _spotlights?.SetPerformanceMode(_settings.PerformanceMode);
                _ready = true;
                // The status line tells the player whether the shader assets actually loaded.
                _status = _assets.Ready ? "Winter aktiv (GPU-Shader)" : _assets.State + " - siehe README";
            } catch (Exception e) { MelonLogger.Error("[DynamicSnow] Initialisierung: " + e); Cleanup(); _initAt = Time.unscaledTime + 9f; }
        }
        public override void OnUpdate() {
            // The timestamp is taken before the try block so the finally clause records mod CPU
            // time even on an early return or exception.
            long perfStart = SnowPerformanceMeter.Timestamp();
            try {
                // Input and the weather snapshot come before the scene check, so hotkeys and the menu
                // respond in any scene; only the simulation below is limited to the target scene.
                HandleKeyboard();HandleMenuMouse();InitializeIfNeeded();
                _weatherSnowing = _settings.Snowing;
                _weatherMelting = _settings.Melting;
                _weatherIntensity = _settings.SnowfallIntensity;if(!_inScene)return;
                // Clouds are requested only while snow visibly falls: initialized, enabled,
                // snowing, not melting, falling snow on and the cloud option on. This call runs
                // before the _ready check, so the bridge is told false while initialization is
                // pending.
                try { _clouds.Update(_inScene && _ready && _settings.Enabled && _settings.Snowing && !_settings.Melting && _settings.EnableFallingSnow && _settings.CloudsWhenSnowing, _settings.CloudyWeatherProfileIndex); }
                catch (Exception cloudError) { WarnOnce("Clouds", cloudError); }
                // Everything below uses the helpers, which exist only after initialization.
                if (!_ready) return;
                // Frame time is clamped to 0.25 s, so a 2-second hitch or a load stall advances
                // coverage by only a quarter second.
                float now=Time.unscaledTime,dt=Mathf.Clamp(now-_lastUpdateAt,0f,.25f);_lastUpdateAt=now;
                // With the mod disabled, coverage is frozen at its current value rather than
                // reset.
                if (_settings.Enabled) {
                    // Linear accumulation: with intensity 1 and AccumulationMinutes 10, each
                    // second adds 1/600, so 0% reaches 100% after 600 s of snowfall. Intensity 0.5
                    // doubles that to 20 minutes. If both flags are set, this branch is skipped
                    // and melting wins.
                    if (_weatherSnowing && !_weatherMelting) _coverage = Mathf.Min(1f, _coverage + dt*_weatherIntensity/(_settings.AccumulationMinutes*60f));
                    else if (_weatherMelting) {
                        // Melting is linear and ignores intensity. With MeltingMinutes 2, each
                        // second removes 1/120, so full snow is gone in 120 s. The divisor never
                        // drops below 0.25 minutes, so a full melt takes at least 15 s.
                        _coverage=Mathf.Max(0f,_coverage-dt/(Mathf.Max(.25f,_settings.MeltingMinutes)*60f));
                        // Tiny remainders snap to zero. Melting then switches itself off, leaving
                        // the paused state, and the result is saved at once so a reload does not
                        // resume melting.
                        if(_coverage<=.00001f){_coverage=0f;_settings.Melting=false;_mode="Geschmolzen – 0% Schnee";PersistSnow();}
                    }
                }
                // Autosave every 20 seconds on top of the saves made by user actions.
                if (Time.unscaledTime > _lastSaveAt + 20f) { PersistSnow();_lastSaveAt=Time.unscaledTime; }
                Camera cam=Camera.main;
                // Falling flakes only while enabled, with falling snow on, snowing and not
                // melting. The visual helper is still updated every frame with this flag,
                // including when it is false.
                bool visualSnow=_settings.Enabled&&_settings.EnableFallingSnow&&_weatherSnowing&&!_weatherMelting;
                _visual.Update(cam,visualSnow,_weatherIntensity);
                // Spotlights may be null after a failed setup; their errors get their own WarnOnce
                // label.
                try { _spotlights?.Update(cam,visualSnow); }
                catch (Exception spotlightError) { WarnOnce("Spotlights", spotlightError); }
            }
            catch (Exception e) { WarnOnce("Update", e); }
            finally { _perf.AddUpdate(perfStart); }
        }
        /// <summary>
        /// Runs after all Update calls in the frame and does nothing until initialization has
        /// succeeded.
        /// </summary>
        public override void OnLateUpdate() {
            if(!_inScene||!_ready)return;
            long perfStart=SnowPerformanceMeter.Timestamp();
            try {
                // Ride drift goes first, using the plate, gondola and cross snow left from the
                // surface's previous update and the powder material from the visual helper. It is
                // then bound to the surface, so the surface update below sees the current ride
                // state.
                _ride.Update(_coverage,_surface.PlateRemainingSnow,_surface.GondolaRemainingSnow,_surface.CrossRemainingSnow,_settings.Enabled&&_settings.EnableRideDrift,_settings,_visual.PowderMaterial,_surface.PlateSurfaceY);
                _surface.BindRide(_ride);
                float now=Time.unscaledTime;
                // Refresh interval per profile: FPS 0.1 s (10 Hz), balanced 0.05 s (20 Hz),
                // quality 0.033 s (about 30 Hz). Any value other than 0 or 1 falls into the
                // quality interval.
                float interval=_settings.PerformanceMode==0?.1f:_settings.PerformanceMode==1?.05f:.033f;
                // The surface's time step is measured from its own last update, not the frame, and
                // is clamped to 0.25 s; under the FPS profile it is about 0.1 s. The force flag is
                // cleared after one refresh.
                if(_forceSurfaceRefresh||now>=_surfaceNextAt){float sdt=Mathf.Clamp(now-_surfaceLastAt,0f,.25f);_surface.Update(_coverage,_ride,sdt,_settings.Enabled&&_settings.EnableGroundCover,_settings,_forceSurfaceRefresh,_weatherMelting);_surfaceLastAt=now;_surfaceNextAt=now+interval;_forceSurfaceRefresh=false;}
            } catch(Exception e){WarnOnce("LateUpdate",e);}
            finally {
                // Runs even when the late update throws, so timing and frame statistics stay
                // continuous.
                _perf.AddLate(perfStart);
                // The flake amount is reported as 0 while it is not snowing, so the meter sees the
                // real particle load.
                _perf.Frame(_settings.PerformanceMode,_surface.TotalSkins,_surface.TerrainTiles,_weatherSnowing?_settings.EffectiveSnowflakeAmount:0f);
            }
        }
        /// <summary>
        /// Profile 0 is FPS and 2 is QUALITAET; every other value is shown as AUSGEWOGEN.
        /// </summary>
        private static string ProfileName(int mode) { return mode==2?"QUALITAET":mode==0?"FPS":"AUSGEWOGEN"; }
        /// <summary>
        /// Cycles the profile 0→1→2→0. Live helpers are switched only when initialized; otherwise
        /// InitializeIfNeeded applies the saved profile later. The forced refresh applies the new
        /// surface interval at once.
        /// </summary>
        private void CyclePerformanceMode() {
            _settings.PerformanceMode=(_settings.PerformanceMode+1)%3;
            if(_ready){_surface?.SetPerformanceMode(_settings.PerformanceMode);_visual?.SetPerformanceMode(_settings.PerformanceMode);_spotlights?.SetPerformanceMode(_settings.PerformanceMode);}
            _surfaceNextAt=0f;_forceSurfaceRefresh=true;_mode="Profil: "+ProfileName(_settings.PerformanceMode);PersistSnow();
            MelonLogger.Msg("[DynamicSnow] Performance: "+ProfileName(_settings.PerformanceMode));
        }
        /// <summary>
        /// Flips snowfall relative to last frame's snapshot. It always enables the mod and ends
        /// melting. Stopping keeps the settled coverage and stops the falling particles explicitly.
        /// </summary>
        private void ToggleSnowfall() {
            bool was=_weatherSnowing;
            _settings.Enabled=true;
            _settings.Snowing=!was;
            _settings.Melting=false;
            _forceSurfaceRefresh=true;
            _mode=_settings.Snowing?"Schneefall":"Pause – Schnee bleibt liegen";
            if(!_settings.Snowing) _visual?.StopSnowfall();
            PersistSnow();
        }
        /// <summary>
        /// Flips melting relative to last frame's snapshot and always clears snowfall. Starting
        /// removes 4.5 points of coverage at once (30% becomes 25.5%, clamped at 0), so the change
        /// is visible immediately.
        /// </summary>
        private void ToggleMelting() {
            bool was=_weatherMelting;
            _settings.Enabled=true;
            _settings.Melting=!was;
            _settings.Snowing=false;
            _visual?.StopSnowfall();
            if(_settings.Melting){_coverage=Mathf.Max(0f,_coverage-.045f);_mode="Schmelzen gestartet";}
            else {_mode="Schmelzen gestoppt – Schnee bleibt liegen";}
            _forceSurfaceRefresh=true;
            MelonLogger.Msg("[DynamicSnow] SCHMELZEN: "+_settings.Melting+" | Deckung "+(_coverage*100f).ToString("F1")+"% | Dauer "+_settings.MeltingMinutes.ToString("F1")+" Minuten");
            PersistSnow();
        }
        /// <summary>
        /// Sets coverage directly, clamped to [0,1], and pauses both snowfall and melting so the
        /// test value stays put. It is saved, so a scene reload keeps it.
        /// </summary>
        private void SetTestCoverage(float value){
            _settings.Enabled=true;
            _settings.Snowing=false;_settings.Melting=false;_visual?.StopSnowfall();
            _coverage=Mathf.Clamp01(value);
            _mode="Test "+(_coverage*100f).ToString("F0")+"% (pausiert)";_forceSurfaceRefresh=true;PersistSnow();
            MelonLogger.Msg("[DynamicSnow] Soforttest: "+(_coverage*100f).ToString("F0")+"% Schnee.");
        }
        /// <summary>
        /// Works only with an initialized surface in the target scene. The returned text is shown
        /// on the winter page, and a surface refresh is forced after a successful probe.
        /// </summary>
        private void ProbeGround(){
            if(!_ready||_surface==null||!_inScene){_groundProbeStatus="Bodenpruefung erst in der geladenen Kirmes moeglich";return;}
            try{_groundProbeStatus=_surface.ProbeGroundUnderCamera(Camera.main);_forceSurfaceRefresh=true;}
            catch(Exception e){_groundProbeStatus="Bodenpruefung fehlgeschlagen - Latest.log pruefen";MelonLogger.Warning("[DynamicSnow] Bodenprobe: "+e);}
        }
        /// <summary>
        /// Every hotkey needs Ctrl and Alt held together, in either side's variant.
        /// wasPressedThisFrame fires once per press; several keys pressed in the same frame all
        /// run, in this order.
        /// </summary>
        private void HandleKeyboard() {
            Keyboard keyboard=Keyboard.current;if(keyboard==null)return;
            bool ctrl=keyboard.leftCtrlKey.isPressed||keyboard.rightCtrlKey.isPressed;
            bool alt=keyboard.leftAltKey.isPressed||keyboard.rightAltKey.isPressed;
            if(!ctrl||!alt)return;
            if(keyboard.f8Key.wasPressedThisFrame)ToggleSnowfall();
            if(keyboard.f7Key.wasPressedThisFrame)ToggleMelting();
            if(keyboard.f9Key.wasPressedThisFrame)SetTestCoverage(1f);
            if(keyboard.f5Key.wasPressedThisFrame)SetTestCoverage(0f);
            // Before initialization, _ride is null and this key does nothing.
            if(keyboard.f6Key.wasPressedThisFrame)_ride?.TestFog();
            if(keyboard.f4Key.wasPressedThisFrame)ProbeGround();
            if(keyboard.f10Key.wasPressedThisFrame)ToggleMenu();
            if(keyboard.f11Key.wasPressedThisFrame)CycleMenuPage();
            if(keyboard.f12Key.wasPressedThisFrame)CyclePerformanceMode();
        }
        /// <summary>
        /// Opening frees and shows the cursor, keeping its previous state to restore later. Closing
        /// cancels any slider drag before restoring the cursor.
        /// </summary>
        private void ToggleMenu() {
            _menu=!_menu;
            if(_menu){
                if(!_cursorStateCaptured){
                    _previousCursorLock=Cursor.lockState;
                    _previousCursorVisible=Cursor.visible;
                    _cursorStateCaptured=true;
                }
                Cursor.lockState=CursorLockMode.None;Cursor.visible=true;return;
            }
            _wasDraggingSlider=false;_activeSlider=-1;
            RestoreCursor();
        }
        /// <summary>
        /// Restores only a state that was captured and clears the flag, so repeated calls from
        /// ToggleMenu and Cleanup are harmless.
        /// </summary>
        private void RestoreCursor(){
            if(!_cursorStateCaptured)return;
            Cursor.lockState=_previousCursorLock;Cursor.visible=_previousCursorVisible;_cursorStateCaptured=false;
        }
        /// <summary>
        /// Hit-tests the menu from raw Input System mouse state, mirroring the rectangles that
        /// OnGUI draws. The two paths are linked by _pointerHandledPress and the RunMenuAction
        /// debounce.
        /// </summary>
        private void HandleMenuMouse(){
            if(!_menu)return;
            // Re-asserted every frame while the menu is open, in case other code locks or hides
            // the cursor again.
            if(Cursor.lockState!=CursorLockMode.None)Cursor.lockState=CursorLockMode.None;
            if(!Cursor.visible)Cursor.visible=true;
            Mouse mouse=Mouse.current;if(mouse==null){_pointerHandledPress=false;return;}
            // left matches OnGUI's x, which is the panel edge plus 14. On a 1920-pixel-wide screen
            // that is max(12,1440)+14 = 1454; on a 400-pixel-wide screen it is 12+14 = 26.
            UnityEngine.Vector2 rawPointer=mouse.position.ReadValue();float left=Mathf.Max(12f,Screen.width-480f)+14f;
            // Input System positions start at the bottom-left corner and IMGUI rectangles at the
            // top-left, so y is flipped before testing.
            UnityEngine.Vector2 pointer=new UnityEngine.Vector2(rawPointer.x,Screen.height-rawPointer.y);
            // During a drag, the slider follows pointer x every frame until the button is
            // released. Release ends the drag and saves once, because SetSliderByPointer does not
            // save. Nothing else is hit-tested while dragging.
            if(_wasDraggingSlider){if(mouse.leftButton.isPressed)SetSliderByPointer(_activeSlider,left,pointer.x);else{_wasDraggingSlider=false;_activeSlider=-1;PersistSnow();}return;}
            // Only the frame of a new press goes on to hit testing.
            if(!mouse.leftButton.wasPressedThisFrame)return;
            // Cleared once per press; each branch that consumes the press sets it again, so
            // IMGUI's matching button later in the frame is ignored.
            _pointerHandledPress=false;
            Rect r;
            // Page-specific controls are tested first. Steppers sit at x+338 for minus and x+376
            // for plus on each slider row.
            if(_cloudPage){
                r=new Rect(left,406f,426f,32f);if(r.Contains(pointer)){PointerAction(20);return;}
                r=new Rect(left+338f,469f,32f,22f);if(r.Contains(pointer)){PointerAction(21);return;}
                r=new Rect(left+376f,469f,32f,22f);if(r.Contains(pointer)){PointerAction(22);return;}
                r=new Rect(left,554f,426f,32f);if(r.Contains(pointer)){PointerAction(23);return;}
                r=new Rect(left,601f,426f,30f);if(r.Contains(pointer)){PointerAction(24);return;}
                // The save button is matched here for the cloud page, because the shared save test
                // further down skips that page.
                r=new Rect(left,718f,426f,30f);if(r.Contains(pointer)){PointerAction(5);return;}
            } else if(_extrasPage){
                // Extras page: minus and plus for the light-snow amount (slider 14).
                r=new Rect(left+338f,496f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(14,-1);return;}
                r=new Rect(left+376f,496f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(14,1);return;}
            } else if(_crossPage){
                // Cross page rows 393 and 435 map to sliders 11 and 12; the pairs must match the
                // DrawPercentSlider calls in OnGUI.
                float[] y={393f,435f};int[] idx={11,12};
                for(int k=0;k<y.Length;k++){r=new Rect(left+338f,y[k],32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(idx[k],-1);return;}r=new Rect(left+376f,y[k],32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(idx[k],1);return;}}
            } else if(_effectsPage){
                // Effects page rows map in order to sliders 0,1,2,3,6,7,10, the same pairing OnGUI
                // uses.
                float[] y={393f,435f,477f,519f,561f,603f,645f};int[] idx={0,1,2,3,6,7,10};
                for(int k=0;k<y.Length;k++){r=new Rect(left+338f,y[k],32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(idx[k],-1);return;}r=new Rect(left+376f,y[k],32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(idx[k],1);return;}}
            } else { r=new Rect(left+338f,469f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(5,-1);return;}r=new Rect(left+376f,469f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(5,1);return;}r=new Rect(left+338f,535f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(8,-1);return;}r=new Rect(left+376f,535f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(8,1);return;}r=new Rect(left+338f,601f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(9,-1);return;}r=new Rect(left+376f,601f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(9,1);return;}r=new Rect(left+338f,397f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(4,-1);return;}r=new Rect(left+376f,397f,32f,20f);if(r.Contains(pointer)){_pointerHandledPress=true;StepSlider(4,1);return;}
            }
            // Slider drag
            if(!_cloudPage){
                // Extras page: the drag bar under the light-snow label, then the two toggle
                // buttons.
                if(_extrasPage){
                    r=new Rect(left,512f,415f,27f);if(r.Contains(pointer)){_pointerHandledPress=true;_wasDraggingSlider=true;_activeSlider=14;SetSliderByPointer(14,left,pointer.x);return;}
                    r=new Rect(left,397f,426f,30f);if(r.Contains(pointer)){PointerAction(12);return;}
                    r=new Rect(left,441f,426f,30f);if(r.Contains(pointer)){PointerAction(14);return;}
                } else if(_crossPage){
                    // Either cross bar starts a drag; the slider is chosen by height, so above y
                    // 440 is slider 11 (bar at 413) and below it is slider 12 (bar at 455).
                    r=new Rect(left,409f,415f,28f);if(r.Contains(pointer)||new Rect(left,451f,415f,28f).Contains(pointer)){_pointerHandledPress=true;_wasDraggingSlider=true;_activeSlider=pointer.y<440f?11:12;SetSliderByPointer(_activeSlider,left,pointer.x);return;}
                    r=new Rect(left,507f,426f,30f);if(r.Contains(pointer)){PointerAction(11);return;}
                } else if(_effectsPage){
                    // Each drag area starts 4 px above its bar (bar at label y+20, e.g. 393+20 =
                    // 413) and is 28 px tall, giving a little vertical tolerance.
                    float[] y={SliderStartY,455f,497f,539f,581f,623f,665f};
                    int[] idx={0,1,2,3,6,7,10};
                    for(int k=0;k<y.Length;k++){r=new Rect(left,y[k]-4f,415f,28f);if(r.Contains(pointer)){_pointerHandledPress=true;_wasDraggingSlider=true;_activeSlider=idx[k];SetSliderByPointer(_activeSlider,left,pointer.x);return;}}
                } else {
                    // Winter page drag bars for flake amount, flake size, wind and melting time,
                    // at the heights where OnGUI draws those bars.
                    r=new Rect(left,489f,415f,28f);if(r.Contains(pointer)){_pointerHandledPress=true;_wasDraggingSlider=true;_activeSlider=5;SetSliderByPointer(5,left,pointer.x);return;}
                    r=new Rect(left,554f,415f,28f);if(r.Contains(pointer)){_pointerHandledPress=true;_wasDraggingSlider=true;_activeSlider=8;SetSliderByPointer(8,left,pointer.x);return;}
                    r=new Rect(left,620f,415f,28f);if(r.Contains(pointer)){_pointerHandledPress=true;_wasDraggingSlider=true;_activeSlider=9;SetSliderByPointer(9,left,pointer.x);return;}
                    r=new Rect(left,420f,415f,28f);if(r.Contains(pointer)){_pointerHandledPress=true;_wasDraggingSlider=true;_activeSlider=4;SetSliderByPointer(4,left,pointer.x);return;}
                }
            }
            // The three weather preset buttons exist only on the winter page.
            if(!_effectsPage&&!_crossPage&&!_extrasPage&&!_cloudPage){r=new Rect(left,655f,131f,24f);if(r.Contains(pointer)){PointerAction(8);return;}}
            if(!_effectsPage&&!_crossPage&&!_extrasPage&&!_cloudPage){r=new Rect(left+143f,655f,131f,24f);if(r.Contains(pointer)){PointerAction(9);return;}}
            if(!_effectsPage&&!_crossPage&&!_extrasPage&&!_cloudPage){r=new Rect(left+286f,655f,131f,24f);if(r.Contains(pointer)){PointerAction(10);return;}}
            // The profile button is tested on every page and cycles directly, without the
            // RunMenuAction debounce.
            r=new Rect(left+299f,823f,127f,23f);if(r.Contains(pointer)){_pointerHandledPress=true;CyclePerformanceMode();return;}
            // The four main buttons and the tab row are shared by all pages.
            r=new Rect(left,ButtonY,208f,30f);if(r.Contains(pointer)){PointerAction(1);return;}
            r=new Rect(left+218f,ButtonY,208f,30f);if(r.Contains(pointer)){PointerAction(2);return;}
            r=new Rect(left,303f,208f,30f);if(r.Contains(pointer)){PointerAction(3);return;}
            r=new Rect(left+218f,303f,208f,30f);if(r.Contains(pointer)){PointerAction(4);return;}
            // Tab changes also cancel any drag state inside the Set*Page methods.
            r=new Rect(left,TabY,78f,30f);if(r.Contains(pointer)){_pointerHandledPress=true;SetMenuPage(false);return;}
            r=new Rect(left+87f,TabY,78f,30f);if(r.Contains(pointer)){_pointerHandledPress=true;SetMenuPage(true);return;}
            r=new Rect(left+174f,TabY,78f,30f);if(r.Contains(pointer)){_pointerHandledPress=true;SetCrossPage();return;}
            r=new Rect(left+261f,TabY,78f,30f);if(r.Contains(pointer)){_pointerHandledPress=true;SetExtrasPage();return;}
            r=new Rect(left+348f,TabY,78f,30f);if(r.Contains(pointer)){_pointerHandledPress=true;SetCloudPage();return;}
            // Save on every page except the cloud page, which matched it earlier.
            if(!_cloudPage){r=new Rect(left,718f,426f,30f);if(r.Contains(pointer)){PointerAction(5);return;}}
            // The bottom button tests fog on the powder, cross and extras pages and probes the
            // ground on the winter page, matching the label OnGUI draws.
            if(!_cloudPage){r=new Rect(left,759f,426f,30f);if(r.Contains(pointer)){PointerAction(_effectsPage||_crossPage||_extrasPage?6:7);}}
        }
        /// <summary>
        /// true selects the powder page and false the winter/ground page; all other page flags and
        /// any drag are cleared.
        /// </summary>
        private void SetMenuPage(bool effects){
            _effectsPage=effects;_crossPage=false;_extrasPage=false;_cloudPage=false;
            _wasDraggingSlider=false;_activeSlider=-1;
            MelonLogger.Msg("[DynamicSnow] Menue-Seite: "+(_effectsPage?"PULVER / PROZENTREGLER":"WINTER / BODEN"));
        }
        private void SetCrossPage(){_crossPage=true;_effectsPage=false;_extrasPage=false;_cloudPage=false;_wasDraggingSlider=false;_activeSlider=-1;MelonLogger.Msg("[DynamicSnow] Menue-Seite: KREUZ / SCHNEE");}
        private void SetExtrasPage(){_extrasPage=true;_crossPage=false;_effectsPage=false;_cloudPage=false;_wasDraggingSlider=false;_activeSlider=-1;MelonLogger.Msg("[DynamicSnow] Menue-Seite: EXTRAS / FLOCKEN / LICHT");}
        private void SetCloudPage(){_cloudPage=true;_effectsPage=false;_crossPage=false;_extrasPage=false;_wasDraggingSlider=false;_activeSlider=-1;MelonLogger.Msg("[DynamicSnow] Menue-Seite: WOLKEN beim Schneefall");}
        /// <summary>
        /// F11 order: winter → powder → cross → extras → clouds → winter.
        /// </summary>
        private void CycleMenuPage(){if(_cloudPage)SetMenuPage(false);else if(_extrasPage)SetCloudPage();else if(_crossPage)SetExtrasPage();else if(_effectsPage)SetCrossPage();else SetMenuPage(true);}
        /// <summary>
        /// The raw mouse path claims the press before running the command; the IMGUI path runs only
        /// if the press is still unclaimed. Together with the debounce, a click acts once.
        /// </summary>
        private void PointerAction(int command){_pointerHandledPress=true;RunMenuAction(command);}
        private void GuiAction(int command){if(!_pointerHandledPress)RunMenuAction(command);}
        /// <summary>
        /// Nudges a setting by one step and saves. Percentages move by 5 within 0–100, melting time
        /// by 0.25 min within 0.2–5, and visibility by 20 within 0–300. An unlisted index changes
        /// nothing but still saves.
        /// </summary>
        private void StepSlider(int index,int step){
            switch(index){
                case 0:_settings.PowderAmountPercent=Mathf.Clamp(_settings.PowderAmountPercent+step*5f,0f,100f);break;
                case 1:_settings.PowderDurationPercent=Mathf.Clamp(_settings.PowderDurationPercent+step*5f,0f,100f);break;
                case 2:_settings.GondolaLossPercent=Mathf.Clamp(_settings.GondolaLossPercent+step*5f,0f,100f);break;
                case 3:_settings.PlateLossPercent=Mathf.Clamp(_settings.PlateLossPercent+step*5f,0f,100f);break;
                case 4:_settings.MeltingMinutes=Mathf.Clamp(_settings.MeltingMinutes+step*.25f,.2f,5f);break;
                case 5:_settings.SnowflakeAmountPercent=Mathf.Clamp(_settings.SnowflakeAmountPercent+step*5f,0f,100f);break;
                case 6:_settings.PowderSizePercent=Mathf.Clamp(_settings.PowderSizePercent+step*5f,0f,100f);break;
                case 7:_settings.PowderWidthPercent=Mathf.Clamp(_settings.PowderWidthPercent+step*5f,0f,100f);break;
                case 8:_settings.SnowflakeSizePercent=Mathf.Clamp(_settings.SnowflakeSizePercent+step*5f,0f,100f);break;
                case 9:_settings.WindStrengthPercent=Mathf.Clamp(_settings.WindStrengthPercent+step*5f,0f,100f);break;
                case 10:_settings.PowderVisibilityPercent=Mathf.Clamp(_settings.PowderVisibilityPercent+step*20f,0f,300f);break;
                case 11:_settings.CrossLossPercent=Mathf.Clamp(_settings.CrossLossPercent+step*5f,0f,100f);break;
                case 12:_settings.CrossReturnPercent=Mathf.Clamp(_settings.CrossReturnPercent+step*5f,0f,100f);break;
                case 14:_settings.LightSnowAmountPercent=Mathf.Clamp(_settings.LightSnowAmountPercent+step*5f,0f,100f);break;
            }
            PersistSnow();
        }
        /// <summary>
        /// Maps pointer x across the 415 px bar. For example, 207.5 px right of left gives t 0.5,
        /// which means 50%, 2.6 melting minutes or 150% visibility. Values are rounded to whole
        /// percent and not saved until the drag ends.
        /// </summary>
        private void SetSliderByPointer(int index,float left,float pointerX){
            float t=Mathf.Clamp01((pointerX-left)/415f),v=Mathf.Round(t*100f);
            switch(index){
                case 0:_settings.PowderAmountPercent=v;break;
                case 1:_settings.PowderDurationPercent=v;break;
                case 2:_settings.GondolaLossPercent=v;break;
                case 3:_settings.PlateLossPercent=v;break;
                case 4:_settings.MeltingMinutes=.2f+t*4.8f;break;
                case 5:_settings.SnowflakeAmountPercent=v;break;
                case 6:_settings.PowderSizePercent=v;break;
                case 7:_settings.PowderWidthPercent=v;break;
                case 8:_settings.SnowflakeSizePercent=v;break;
                case 9:_settings.WindStrengthPercent=v;break;
                case 10:_settings.PowderVisibilityPercent=Mathf.Round(t*300f);break;
                case 11:_settings.CrossLossPercent=v;break;
                case 12:_settings.CrossReturnPercent=v;break;
                case 14:_settings.LightSnowAmountPercent=v;break;
            }
        }
        /// <summary>
        /// Starts snowfall with the given flake amount, size and wind, leaving coverage untouched.
        /// Labels: 100 or more is blizzard, 50 or more is snowfall, below that light snow; the
        /// three presets pass 18, 60 and 100.
        /// </summary>
        private void ApplyWeatherPreset(float flakes,float size,float wind){_settings.Enabled=true;_settings.Snowing=true;_settings.Melting=false;_settings.SnowflakeAmountPercent=flakes;_settings.SnowflakeSizePercent=size;_settings.WindStrengthPercent=wind;_mode=flakes>=100f?"Schneesturm":flakes>=50f?"Schneefall":"Leichter Schnee";PersistSnow();}
        private void ChangeCloudyProfile(int delta)
        {
            // The last valid index is ProfileCount−1, or 8 when the bridge reports no profiles;
            // Max keeps it at 0 or above.
            int last=Mathf.Max(0,(_clouds.ProfileCount>0?_clouds.ProfileCount:9)-1);
            // Steps from the profile the bridge actually uses, so a stored index outside its range
            // is corrected before the step.
            int now=_clouds.EffectiveProfile(_settings.CloudyWeatherProfileIndex);
            _settings.CloudyWeatherProfileIndex=Mathf.Clamp(now+delta,0,last);
            // The bridge is reset so the newly chosen profile takes effect on the next cloud
            // update.
            _clouds.Reset();
            PersistSnow();
        }
        private void RunMenuAction(int command) {
            // Prevent one visible click from triggering IMGUI and the low-level
            // event hook. A real second click may still arrive once the GUI
            // button has released; this protection is only 180 ms long.
            if(Time.unscaledTime-_lastUiActionAt<.18f)return;
            // The timestamp and counter change before the action runs, so a blocked duplicate
            // click is neither executed nor counted.
            _lastUiActionAt=Time.unscaledTime;
            _uiActions++;
            switch(command){
                case 1:ToggleSnowfall();break;
                case 2:ToggleMelting();break;
                case 3:SetTestCoverage(0f);break;
                case 4:SetTestCoverage(1f);break;
                case 5:PersistSnow();break;
                case 6:_ride?.TestFog();break;
                case 7:ProbeGround();break;
                case 8:ApplyWeatherPreset(18f,20f,5f);break;
                case 9:ApplyWeatherPreset(60f,40f,25f);break;
                case 10:ApplyWeatherPreset(100f,65f,65f);break;
                case 11:_settings.EnableCrossPowder=!_settings.EnableCrossPowder;PersistSnow();break;
                case 12:_settings.EnableGroundCollision=!_settings.EnableGroundCollision;PersistSnow();break;
                case 14:_settings.EnableSpotlightSnow=!_settings.EnableSpotlightSnow;PersistSnow();break;
                // Turning clouds off resets the bridge at once instead of waiting for the next
                // update.
                case 20:
                {
                    _settings.CloudsWhenSnowing=!_settings.CloudsWhenSnowing;
                    if(!_settings.CloudsWhenSnowing)_clouds.Reset();
                    PersistSnow();
                    break;
                }
                case 21:ChangeCloudyProfile(-1);break;
                case 22:ChangeCloudyProfile(1);break;
                case 23:_clouds.Refresh(_inScene&&_ready&&_settings.Snowing&&!_settings.Melting&&_settings.CloudsWhenSnowing,_settings.CloudyWeatherProfileIndex);break;
                case 24:
                {
                    // The return value is the captured profile index; a negative value means
                    // nothing was captured, and the stored index is left unchanged.
                    int captured=_clouds.CaptureCurrentAsCloudy();
                    if(captured>=0){_settings.CloudyWeatherProfileIndex=captured;PersistSnow();}
                    break;
                }
            }
            MelonLogger.Msg("[DynamicSnow] UI-Klick #"+_uiActions+" Aktion="+command+" Deckung="+(_coverage*100f).ToString("F1")+"%");
        }
        /// <summary>
        /// Draws the menu with immediate-mode GUI; every rectangle here has a counterpart in
        /// HandleMenuMouse that must move with it.
        /// </summary>
        public override void OnGUI() {
            if(!_menu)return;
            try{
                // A lower GUI.depth draws this panel above other immediate-mode GUI.
                GUI.depth=-5000;
                // The panel sits 480 px from the right edge but never closer than 12 px to the
                // left; x is 14 px inside it, the same value HandleMenuMouse computes.
                float left=Mathf.Max(12f,Screen.width-480f);
                GUI.Box(new Rect(left,42f,465f,810f),"DYNAMIC SNOW v0.5.7 – SCHNEE + WOLKEN");
                float x=left+14f,y=70f;
                GUI.Label(new Rect(x,y,440,22),"Status: "+_status);y+=23f;
                GUI.Label(new Rect(x,y,440,22),"Shader: "+(_assets==null?"Nicht geladen":_assets.State));y+=23f;
                GUI.Label(new Rect(x,y,440,22),"Modus: "+_mode+" | Klicks: "+_uiActions);y+=24f;
                GUI.Label(new Rect(x,y,440,22),"Schnee: "+(_coverage*100f).ToString("F1")+"%"+(_weatherMelting?" | Schmelzen AKTIV":""));y+=23f;
                GUI.Label(new Rect(x,y,440,22),"Boden sichtbar: "+(_surface==null?"0":(_surface.GroundCoverage*100f).ToString("F1"))+"%");y+=23f;
                GUI.Label(new Rect(x,y,440,22),"Platte: "+(_surface==null?0:_surface.PlateCount)+" | Gondeln: "+(_surface==null?0:_surface.GondolaCount)+"/"+(_ride==null?0:_ride.FoundGondolas)+" | Kreuze: "+(_surface==null?0:_surface.CrossCount)+"/6");y+=23f;
                GUI.Label(new Rect(x,y,440,22),"Boden: "+(_surface==null?0:_surface.GroundCount)+" | Beete: "+(_surface==null?0:_surface.SoilCount)+" | Laufflaechen: "+(_surface==null?0:_surface.WalkwayCount)+" | Terrain: "+(_surface==null?0:_surface.TerrainCount)+" | Segmente: "+(_surface==null?0:_surface.TerrainTiles));y+=23f;
                GUI.Label(new Rect(x,y,440,22),"Pulver: "+(_ride==null?0:_ride.PowderRate).ToString("F0")+"/s | Wolken/Stoss: "+(_ride==null?0:_ride.PulseClouds)+" | Bewegung: "+(_ride==null?0:_ride.CurrentMotion*100f).ToString("F0")+"% | Emitter: "+(_ride==null?0:_ride.EmitterCount)+" | Fehler: "+(_ride==null?0:_ride.EmitErrors)+" | Puls: "+(_ride==null?"-":_ride.PulseState)+" | Restschnee: "+(_ride==null?0:_ride.PulseRemaining)+"% | Material: "+(_ride==null?"fehlt":_ride.PowderMaterialReady?"OK":"fehlt"));
                // GUI.Button returns true on a click. GuiAction drops it when the raw mouse path
                // already handled the press.
                if(GUI.Button(new Rect(x,ButtonY,208f,30f),_weatherSnowing?"Schneefall STOPPEN":"Schneefall STARTEN"))GuiAction(1);
                if(GUI.Button(new Rect(x+218f,ButtonY,208f,30f),_weatherMelting?"Schmelzen STOPPEN":"Schnee SCHMELZEN"))GuiAction(2);
                if(GUI.Button(new Rect(x,303f,208f,30f),"TEST 0% – sofort aus"))GuiAction(3);
                if(GUI.Button(new Rect(x+218f,303f,208f,30f),"TEST 100% – sofort an"))GuiAction(4);
                // Tab buttons call the page setters directly; a double hit only re-selects the
                // same page and clears drag state.
                if(GUI.Button(new Rect(x,TabY,78f,30f),"WINTER"))SetMenuPage(false);
                if(GUI.Button(new Rect(x+87f,TabY,78f,30f),"PULVER"))SetMenuPage(true);
                if(GUI.Button(new Rect(x+174f,TabY,78f,30f),"KREUZ"))SetCrossPage();
                if(GUI.Button(new Rect(x+261f,TabY,78f,30f),"EXTRAS"))SetExtrasPage();
                if(GUI.Button(new Rect(x+348f,TabY,78f,30f),"WOLKEN"))SetCloudPage();
                GUI.Label(new Rect(x,377f,426f,18f),_cloudPage?"Seite: WOLKEN (STRG+ALT+F11)":_extrasPage?"Seite: EXTRAS (STRG+ALT+F11 wechseln)":_crossPage?"Seite: KREUZ-SCHNEE (STRG+ALT+F11 wechseln)":_effectsPage?"Seite: PULVER (STRG+ALT+F11 wechseln)":"Seite: WINTER / BODEN (STRG+ALT+F11 wechseln)");
                if(_cloudPage)
                {
                    if(GUI.Button(new Rect(x,406f,426f,32f),"Originalwetter BEWOELKT bei Schnee: "+(_settings.CloudsWhenSnowing?"AN":"AUS")))GuiAction(20);
                    // The profile is shown 1-based, and a count of 9 is assumed while the bridge
                    // reports none.
                    GUI.Label(new Rect(x,469f,332f,22f),"Bewoelkt-Profil: "+(_clouds.EffectiveProfile(_settings.CloudyWeatherProfileIndex)+1)+"/"+(_clouds.ProfileCount>0?_clouds.ProfileCount:9));
                    if(GUI.Button(new Rect(x+338f,469f,32f,22f),"-"))GuiAction(21);
                    if(GUI.Button(new Rect(x+376f,469f,32f,22f),"+"))GuiAction(22);
                    // Fill fraction example: effective index 2 of 9 profiles gives 3/9 ≈ 0.33.
                    DrawBar(x,494f,((_clouds.EffectiveProfile(_settings.CloudyWeatherProfileIndex)+1f)/(_clouds.ProfileCount>0?_clouds.ProfileCount:9f)));
                    if(GUI.Button(new Rect(x,554f,426f,32f),"JETZT ORIGINAL-WETTERTASTE TESTEN"))GuiAction(23);
                    if(GUI.Button(new Rect(x,601f,426f,30f),"AKTUELLES SPIELWETTER ALS BEWOELKT MERKEN"))GuiAction(24);
                    GUI.Label(new Rect(x,643f,426f,22f),"Lernen: Schnee AUS, Spielwetter Bewoelkt waehlen, dann klicken.");
                    GUI.Label(new Rect(x,671f,426f,42f),"Status: "+_clouds.Status);
                } else if(_extrasPage){
                    if(GUI.Button(new Rect(x,397f,426f,30f),"Flocken-Bodenanpassung: "+(_settings.EnableGroundCollision?"AN":"AUS")))GuiAction(12);
                    if(GUI.Button(new Rect(x,441f,426f,30f),"Schnee im Scheinwerferlicht: "+(_settings.EnableSpotlightSnow?"AN":"AUS")))GuiAction(14);
                    DrawPercentSlider(x,496f,"Lichtflocken-Staerke",_settings.LightSnowAmountPercent,14);
                    GUI.Label(new Rect(x,555f,426,20),"Flocken erreichen das geschaetzte Boden-Niveau.");
                    GUI.Label(new Rect(x,580f,426,20),"Lichtflocken reagieren auf echte Unity-Lichtquellen.");
                    GUI.Label(new Rect(x,605f,426,20),"Originale Fahrgeschaeft-LEDs werden nicht veraendert.");
                    GUI.Label(new Rect(x,638f,426,20),"Lichtquellen aktiv: "+(_spotlights==null?0:_spotlights.ActiveLights)+" | gefunden: "+(_spotlights==null?0:_spotlights.ScannedLights));
                    GUI.Label(new Rect(x,666f,426,20),"FPS / AUSGEWOGEN / QUALITAET begrenzen Lichtflocken.");
                } else if(_crossPage){
                    DrawPercentSlider(x,393f,"Kreuz-Schneeabtrag bei Fahrt",_settings.CrossLossPercent,11);
                    DrawPercentSlider(x,435f,"Kreuz-Schneeaufbau im Stillstand",_settings.CrossReturnPercent,12);
                    if(GUI.Button(new Rect(x,507f,426f,30f),"Kreuz-Pulverschnee: "+(_settings.EnableCrossPowder?"AN":"AUS")))GuiAction(11);
                    GUI.Label(new Rect(x,556f,426f,22f),"Schnee auf Kreuz.000 bis Kreuz.005 inklusive LOD0/1/2.");
                    GUI.Label(new Rect(x,587f,426f,22f),"Abtrag und Aufbau unabhaengig von Platte/Gondeln.");
                    GUI.Label(new Rect(x,618f,426f,22f),"0% Abtrag = Kreuz-Schnee bleibt bei Fahrt liegen.");
                    GUI.Label(new Rect(x,649f,426f,22f),"0% Aufbau = keine Rueckkehr im Stand.");
                } else if(_effectsPage){
                    DrawPercentSlider(x,393f,"Pulvermenge",_settings.PowderAmountPercent,0);
                    DrawPercentSlider(x,435f,"Wolken-Dauer",_settings.PowderDurationPercent,1);
                    DrawPercentSlider(x,477f,"Gondel-Schneeabtrag bei Fahrt",_settings.GondolaLossPercent,2);
                    DrawPercentSlider(x,519f,"Platten-Abtrag / Geschwindigkeit",_settings.PlateLossPercent,3);
                    DrawPercentSlider(x,561f,"Wirbelgroesse",_settings.PowderSizePercent,6);
                    DrawPercentSlider(x,603f,"Wirbelbreite",_settings.PowderWidthPercent,7);
                    DrawPercentSlider(x,645f,"Pulver SICHTBARKEIT (max. 300%)",_settings.PowderVisibilityPercent,10);
                } else {
                    GUI.Label(new Rect(x,397f,426f,23f),"Schmelzdauer: "+_settings.MeltingMinutes.ToString("F1")+" Minuten");
                    // Maps 0.2–5 minutes onto the bar: 2.6 minutes gives (2.6−0.2)/4.8 = 0.5.
                    DrawBar(x,424f,(_settings.MeltingMinutes-.2f)/4.8f);
                    // The && !_pointerHandledPress guard drops the step when the raw mouse path
                    // already applied it this press.
                    if(GUI.Button(new Rect(x+338f,397f,32f,20f),"-")&&!_pointerHandledPress)StepSlider(4,-1);
                    if(GUI.Button(new Rect(x+376f,397f,32f,20f),"+")&&!_pointerHandledPress)StepSlider(4,1);
                    GUI.Label(new Rect(x,469f,332f,20f),"Schneeflocken-Menge: "+_settings.SnowflakeAmountPercent.ToString("F0")+"%");
                    if(GUI.Button(new Rect(x+338f,469f,32f,20f),"-")&&!_pointerHandledPress)StepSlider(5,-1);
                    if(GUI.Button(new Rect(x+376f,469f,32f,20f),"+")&&!_pointerHandledPress)StepSlider(5,1);
                    DrawBar(x,489f,_settings.SnowflakeAmountPercent/100f);
                    DrawPercentSlider(x,535f,"Flockengroesse",_settings.SnowflakeSizePercent,8);
                    DrawPercentSlider(x,601f,"Windboeen / Schraegfall",_settings.WindStrengthPercent,9);
                    if(GUI.Button(new Rect(x,655f,131f,24f),"WENIG"))GuiAction(8);
                    if(GUI.Button(new Rect(x+143f,655f,131f,24f),"NORMAL"))GuiAction(9);
                    if(GUI.Button(new Rect(x+286f,655f,131f,24f),"SCHNEESTURM"))GuiAction(10);
                    GUI.Label(new Rect(x,683f,426f,22f),"Kahle Flaeche anvisieren, STRG+ALT+F4.");
                    GUI.Label(new Rect(x,702f,426f,17f),_groundProbeStatus);
                }
                // The save button is drawn on every page at the same place.
                y=718f;if(GUI.Button(new Rect(x,y,426f,30f),"EINSTELLUNGEN SPEICHERN"))GuiAction(5);
                if(!_cloudPage)
                {
                    y=759f;if(GUI.Button(new Rect(x,y,426f,30f),_effectsPage||_crossPage||_extrasPage?"Kurze Pulver-Testwolke (F6)":"BODEN UNTER MIR PRUEFEN / AUFNEHMEN (F4)"))GuiAction(_effectsPage||_crossPage||_extrasPage?6:7);
                }
                GUI.Label(new Rect(x,798f,440f,23f),_cloudPage?"Keine ID-Scheinwechsel; benutzt originale Wetter-UI-Tasten.":_extrasPage?"Flocken-Bodenanpassung & Scheinwerferlicht aktivierbar":_crossPage?"Kreuz-Meshes und LODs folgen dem Original-Renderer.":_effectsPage?"Pulver-Sichtbarkeit bis 300%; Platte, Gondeln & Kreuze.":"0% = keine Flocken | 100% = dichter Schneesturm.");
                y=824f;
                GUI.Label(new Rect(x,y,296f,22f),"FPS: "+_perf.Fps.ToString("F1")+"  |  Mod-CPU: "+_perf.CpuMs.ToString("F2")+" ms");
                // Guarded like the steppers, because the raw mouse path already cycles the profile
                // for the same press.
                if(GUI.Button(new Rect(x+299f,823f,127f,23f),ProfileName(_settings.PerformanceMode))&&!_pointerHandledPress)CyclePerformanceMode();
            }catch(Exception e){WarnOnce("GUI",e);}
        }
        /// <summary>
        /// Label with the rounded value, minus and plus steppers, and a bar 20 px below; slider 10
        /// is scaled to 300 instead of 100.
        /// </summary>
        private void DrawPercentSlider(float x,float y,string label,float value,int index){
            GUI.Label(new Rect(x,y,332f,20f),label+": "+value.ToString("F0")+"%");
            if(GUI.Button(new Rect(x+338f,y,32f,20f),"-")&&!_pointerHandledPress)StepSlider(index,-1);
            if(GUI.Button(new Rect(x+376f,y,32f,20f),"+")&&!_pointerHandledPress)StepSlider(index,1);
            DrawBar(x,y+20f,value/(index==10?300f:100f));
        }
        /// <summary>
        /// Fills an inset bar up to 411 px wide; a proportion of 0.5 gives 205.5 px. Values are
        /// clamped to [0,1], and zero draws no fill.
        /// </summary>
        private static void DrawBar(float x,float y,float proportion){GUI.Box(new Rect(x,y,415f,18f),"");float w=Mathf.Max(0f,411f*Mathf.Clamp01(proportion));if(w>0f)GUI.Box(new Rect(x+2f,y+2f,w,14f),"");}
        /// <summary>
        /// Writes the live coverage into InitialCoverage so the next game start or scene load
        /// resumes from it, then saves all settings. Does nothing before settings are loaded.
        /// </summary>
        private void PersistSnow() { if(_settings==null)return;_settings.InitialCoverage=Mathf.Clamp01(_coverage);_settings.Save(); }
        /// <summary>
        /// One timestamp is shared by all sources, so any warning suppresses every other one for 10
        /// seconds.
        /// </summary>
        private void WarnOnce(string where,Exception e) { if(Time.unscaledTime<_lastErrorAt+10f)return;_lastErrorAt=Time.unscaledTime;MelonLogger.Warning("[DynamicSnow] "+where+": "+e); }
        /// <summary>
        /// Each disposal has its own try block, so one failing helper does not stop the others from
        /// being released. References are then cleared, _ready drops, and an open menu is closed
        /// with the cursor restored.
        /// </summary>
        private void Cleanup() {
            try{_perf.FlushStutterLog();}catch{}
            try{_surface?.Dispose();}catch{} try{_ride?.Dispose();}catch{} try{_visual?.Dispose();}catch{} try{_spotlights?.Dispose();}catch{} try{_clouds.Reset();}catch{} try{_assets?.Dispose();}catch{} _surface=null;_ride=null;_visual=null;_assets=null;_spotlights=null;_ready=false;
            // The surface schedule is reset. OnSceneWasLoaded sets the force flag again right
            // after calling Cleanup, while a failed initialization leaves it off until the next
            // scene load.
            _surfaceNextAt=0f;_surfaceLastAt=Time.unscaledTime;_forceSurfaceRefresh=false;
            _wasDraggingSlider=false;_activeSlider=-1;_pointerHandledPress=false;if(_menu){_menu=false;RestoreCursor();}
        }
    }
}
