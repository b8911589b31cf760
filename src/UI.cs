/*
 * Draws the studio's immediate-mode interface on every GUI pass. Draw scales the GUI matrix by the
 * configured UI scale, lays out the tabbed main window and, while a live object is selected, an
 * inspector window, then restores the matrix. Each tab or section reads the current state of the
 * studio, Env, Settings, Capture or PostFX and writes the user's change straight back. Small
 * helpers such as Slider, Choice, FloatField and ColorSliders return the value, changed or not, so
 * callers can assign it back. Styles are built lazily by EnsureStyles, and the scale cached by
 * Draw is reused by MouseOverUi to hit-test in GUI space.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace ThumbnailStudio
{
    /// <summary>
    /// Immediate-mode GUI. Everything is drawn through a GUI matrix scaled by
    /// the configured UI scale.
    /// </summary>
    public class UI
    {
        /// <summary>
        /// Studio whose selection, object list, cameras, effects and coroutines every tab and the
        /// inspector read and change.
        /// </summary>
        private readonly Studio _s;

        /// <summary>
        /// Tab labels. The index of a label is the _tab value, and MainWindow's switch maps cases 0
        /// to 5 onto the tab methods in this same order.
        /// </summary>
        private static readonly string[] Tabs = { "Spawn", "Scene", "Camera", "World", "Look", "Capture" };
        private int _tab;
        /// <summary>
        /// Scroll offsets kept between frames. _scrollList is used by both the Spawn tab's
        /// catalogue list and the Scene tab's object list.
        /// </summary>
        private Vector2 _scrollMain, _scrollInsp, _scrollList, _scrollClips, _scrollProfiles;

        /// <summary>
        /// Index into Catalog.Categories, set by the category buttons in SpawnTab.
        /// </summary>
        private int _category;
        private string _search = "";
        private string _clipSearch = "";
        private string _sceneName = "my scene";
        /// <summary>
        /// Arms the two-click Delete all button in SceneTab. It stays armed until the button is
        /// clicked again.
        /// </summary>
        private bool _confirmDeleteAll;
        /// <summary>
        /// Cached day/night profiles. Null makes WorldTab fetch them again on its next pass.
        /// </summary>
        private List<DayNightProfile> _profiles;
        /// <summary>
        /// Cached saved scene names. Save and Del set it back to null, so the next SceneTab pass
        /// lists the files again.
        /// </summary>
        private string[] _scenes;
        /// <summary>
        /// Selected limb, stored as the int value of a BodypartType. If the value is not among
        /// CharacterActor.PosableParts, ActorSection falls back to the first posable part.
        /// </summary>
        private int _limb = 8;
        private float _launchForce = 12f;
        private float _ragdollSecs = 3f;
        /// <summary>
        /// Step used by the position +/- buttons. TransformSection also passes it to the gizmo as
        /// its move snap, clamped to at least 0.01.
        /// </summary>
        private float _nudge = 0.25f;
        /// <summary>
        /// Text currently typed into each FloatField, keyed by that field's control name, so
        /// partial input such as "1." survives between frames.
        /// </summary>
        private readonly Dictionary<string, string> _edit = new Dictionary<string, string>();
        /// <summary>
        /// Name of the FloatField whose text was already selected when it gained focus. This makes
        /// SelectAll run once per focus, not on every repaint.
        /// </summary>
        private string _focusedField;
        /// <summary>
        /// Message of the last reported error. An identical message is not logged or toasted again
        /// until a different error appears.
        /// </summary>
        private string _lastUiError;

        // layout
        private Rect _main = new Rect(12f, 50f, 410f, 700f);
        /// <summary>
        /// A negative x marks the inspector as not yet placed. Draw replaces it with a position 12
        /// units from the right edge the first time it runs.
        /// </summary>
        private Rect _insp = new Rect(-1f, 50f, 410f, 700f);

        // styles
        private bool _styled;
        /// <summary>
        /// Built by EnsureStyles and null until it has run.
        /// </summary>
        private GUIStyle _window, _button, _buttonOn, _header, _label, _tabStyle, _tabOn, _box, _field;
        /// <summary>
        /// Public label styles, built together with the private ones in EnsureStyles.
        /// </summary>
        public GUIStyle SmallLabel, SelectedLabel, CenterLabel, BigLabel;

        /// <summary>
        /// Orange highlight used for window titles, headers, selected buttons and the placement
        /// banner.
        /// </summary>
        private static readonly Color Accent = new Color(1f, 0.58f, 0.16f);
        /// <summary>
        /// Labels indexed by the int value of ActorMode. ActorSection casts each index back to
        /// ActorMode, so this order must follow the enum.
        /// </summary>
        private static readonly string[] ModeNames = { "Posed", "Frozen", "Physics", "AI" };

        public UI(Studio s) { _s = s; }

        // ---------------- Styles ----------------

        private static Texture2D Tex(Color c)
        {
            // Makes a one-pixel texture used as a flat style background. HideAndDontSave keeps it
            // out of the hierarchy and out of scene saving and unloading.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            // Apply uploads the pixel. Without it the texture would not show the colour that was
            // set.
            t.Apply();
            return t;
        }

        /// <summary>
        /// Creates every GUIStyle once, copying from GUI.skin. Every public draw entry point calls
        /// it first.
        /// </summary>
        public void EnsureStyles()
        {
            if (_styled) return;
            // The flag is set before anything is built, so styles are created only once for each
            // UI instance.
            _styled = true;

            // The top padding of 26 leaves room for the title bar, which is also the 24-unit strip
            // that DragWindow uses to move the window.
            _window = new GUIStyle(GUI.skin.window)
            {
                normal = { background = Tex(new Color(0.07f, 0.08f, 0.10f, 0.95f)), textColor = Accent },
                onNormal = { background = Tex(new Color(0.07f, 0.08f, 0.10f, 0.97f)), textColor = Accent },
                fontStyle = FontStyle.Bold,
                fontSize = 14,
                padding = new RectOffset(8, 8, 26, 8),
                border = new RectOffset(2, 2, 2, 2),
            };

            // Shared flat textures for the normal, hover and on states of the buttons below.
            Texture2D btn = Tex(new Color(0.18f, 0.20f, 0.24f));
            Texture2D btnHover = Tex(new Color(0.26f, 0.29f, 0.35f));
            Texture2D btnOn = Tex(Accent);

            // Base button: dark background, and a slightly darker accent with black text while
            // pressed.
            _button = new GUIStyle(GUI.skin.button)
            {
                normal = { background = btn, textColor = Color.white },
                hover = { background = btnHover, textColor = Color.white },
                active = { background = Tex(Accent * 0.85f), textColor = Color.black },
                fontSize = 12,
                padding = new RectOffset(6, 6, 4, 4),
                margin = new RectOffset(2, 2, 2, 2),
                border = new RectOffset(0, 0, 0, 0),
            };
            // Highlighted variant for selected or enabled buttons. It copies _button and overrides
            // only the normal and hover states and the font weight.
            _buttonOn = new GUIStyle(_button)
            {
                normal = { background = btnOn, textColor = Color.black },
                hover = { background = Tex(Accent * 1.1f), textColor = Color.black },
                fontStyle = FontStyle.Bold,
            };
            // Tab buttons reuse both button looks with a fixed 24-unit height, so the tab row
            // stays even.
            _tabStyle = new GUIStyle(_button) { fontSize = 12, fixedHeight = 24f };
            _tabOn = new GUIStyle(_buttonOn) { fontSize = 12, fixedHeight = 24f };

            _header = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                fontSize = 13,
                normal = { textColor = Accent },
                margin = new RectOffset(2, 2, 8, 2),
            };
            _label = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                normal = { textColor = new Color(0.9f, 0.9f, 0.92f) },
                wordWrap = false,
            };
            SmallLabel = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true,
                normal = { textColor = new Color(0.72f, 0.74f, 0.78f) },
            };
            // Bold accent copy of SmallLabel without wrapping.
            SelectedLabel = new GUIStyle(SmallLabel) { fontStyle = FontStyle.Bold, normal = { textColor = Accent }, wordWrap = false };
            CenterLabel = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 13,
                normal = { textColor = Color.white },
            };
            // Large centred digits, used by DrawCountdown.
            BigLabel = new GUIStyle(CenterLabel) { fontSize = 96, fontStyle = FontStyle.Bold };

            // Almost transparent box that groups each weather zone's controls in WorldTab.
            _box = new GUIStyle(GUI.skin.box)
            {
                normal = { background = Tex(new Color(1f, 1f, 1f, 0.04f)) },
                padding = new RectOffset(6, 6, 4, 6),
                margin = new RectOffset(0, 0, 3, 3),
            };
            // Text field style with a lighter background while focused.
            _field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 12,
                normal = { background = Tex(new Color(0.13f, 0.14f, 0.17f)), textColor = Color.white },
                focused = { background = Tex(new Color(0.17f, 0.18f, 0.22f)), textColor = Color.white },
            };
        }

        // ---------------- Public ----------------

        public bool MouseOverUi()
        {
            // Windows are drawn through a scaled GUI matrix, so test in GUI space.
            Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) / Mathf.Max(0.1f, _scale);
            // Input.mousePosition counts y from the bottom and GUI space counts it from the top,
            // so y is flipped and then divided by the scale. For example, at scale 2 on a
            // 1080-high screen, a mouse at (400, 980) becomes (200, 50).
            if (_main.Contains(m)) return true;
            // The inspector rectangle counts only while something is selected.
            if (_s.Selected != null && _insp.Contains(m)) return true;
            return false;
        }

        /// <summary>
        /// Scale read by the most recent Draw. Before the first Draw it is 1.
        /// </summary>
        private float _scale = 1f;

        /// <summary>
        /// Draws one frame of the studio UI in scaled GUI space. It places both windows, the hint
        /// bar and the placement banner, then restores the previous matrix.
        /// </summary>
        public void Draw()
        {
            EnsureStyles();
            // Read every pass, so a UI scale change made in the Capture tab takes effect from the
            // next frame.
            _scale = Settings.UIScale.Value;
            Matrix4x4 old = GUI.matrix;
            // From here on, every rectangle is in GUI units, which equal screen pixels divided by
            // the scale.
            GUI.matrix = Matrix4x4.Scale(new Vector3(_scale, _scale, 1f));

            // Screen size in GUI units. For example, 1920 wide at scale 1.5 gives 1280.
            float sw = Screen.width / _scale, sh = Screen.height / _scale;

            // The height can only shrink here and is capped to leave 70 units. For example, with
            // sh = 600 the 700-unit window becomes 530, and it stays that size if the screen later
            // grows.
            _main.height = Mathf.Min(_main.height, sh - 70f);
            // First placement at the right edge. For example, with sw = 1280 the x becomes 1280 -
            // 410 - 12 = 858.
            if (_insp.x < 0f) _insp.x = sw - _insp.width - 12f;
            _insp.height = Mathf.Min(_insp.height, sh - 70f);

            // Fixed window IDs keep each window's identity across frames. GUI.Window returns the
            // rectangle after any drag this pass, which is stored for the next frame.
            _main = GUI.Window(481953, _main, MainWindow, "THUMBNAIL STUDIO", _window);
            // The inspector is drawn only for a live selection and takes the object's name in
            // capitals as its title.
            if (_s.Selected != null && _s.Selected.Alive)
                _insp = GUI.Window(481954, _insp, InspectorWindow, _s.Selected.Name.ToUpperInvariant(), _window);

            if (Settings.ShowHints.Value) DrawHints(sw, sh);

            // Banner shown while a catalogue entry waits to be placed by a click in the world.
            if (_s.PendingSpawn != null)
            {
                // A 500-unit strip centred horizontally near the top.
                var r = new Rect(sw * 0.5f - 250f, 14f, 500f, 28f);
                ThumbnailStudio.Draw.GuiRect(r, new Color(Accent.r, Accent.g, Accent.b, 0.9f));
                // The label style is created on the spot with black text, so it reads against the
                // accent bar.
                GUI.Label(r, "Click in the world to place " + _s.PendingSpawn.Name +
                             "   (Shift = place several, Right-click = cancel)",
                    new GUIStyle(CenterLabel) { normal = { textColor = Color.black } });
            }

            // Restores the matrix so later GUI drawing is not scaled by this UI.
            GUI.matrix = old;
        }

        private void DrawHints(float sw, float sh)
        {
            // Builds the hint text from the current key bindings, so rebinding a key changes the
            // text.
            string txt =
                $"{Settings.KeyToggleStudio.Value} close   {Settings.KeyFreecam.Value} freecam   RMB look   WASD/QE fly   Shift fast   Wheel FOV   " +
                $"{Settings.KeyGizmoMove.Value} move   {Settings.KeyGizmoRotate.Value} rotate   Ctrl snap   {Settings.KeyFreezeSelected.Value} freeze   {Settings.KeyFocus.Value} focus   " +
                $"Ctrl+D duplicate   Del delete   {Settings.KeyCleanView.Value} clean view   {Settings.KeyScreenshot.Value} screenshot";
            // A full-width bar 22 units tall along the bottom of the scaled screen.
            var r = new Rect(0f, sh - 22f, sw, 22f);
            ThumbnailStudio.Draw.GuiRect(r, new Color(0f, 0f, 0f, 0.6f));
            GUI.Label(r, txt, CenterLabel);
        }

        /// <summary>
        /// Status strip shown in free-camera mode. It sets no GUI matrix of its own, so it draws in
        /// whatever matrix is current when it is called.
        /// </summary>
        public void DrawFreecamBadge()
        {
            EnsureStyles();
            var r = new Rect(12f, 12f, 330f, 22f);
            ThumbnailStudio.Draw.GuiRect(r, new Color(0f, 0f, 0f, 0.5f));
            // While a path plays, the strip shows progress such as "3.2s / 10.0s". Otherwise it
            // shows the exit keys.
            string txt = _s.Cam.PathPlaying
                ? $"Playing camera path  {_s.Cam.PathTime:0.0}s / {_s.Cam.PathLength:0.0}s"
                : $"Free camera  -  {Settings.KeyFreecam.Value} exit   {Settings.KeyToggleStudio.Value} studio   {Settings.KeyCleanView.Value} hide UI";
            GUI.Label(r, txt, CenterLabel);
        }

        /// <summary>
        /// Full-screen countdown digit. CeilToInt shows 2.3 seconds as 3 and 0.01 as 1, so the
        /// digit never shows 0 while t is above zero.
        /// </summary>
        public void DrawCountdown(float t)
        {
            EnsureStyles();
            GUI.Label(new Rect(0f, 0f, Screen.width, Screen.height), Mathf.CeilToInt(t).ToString(), BigLabel);
        }

        // ---------------- Main window ----------------

        private void MainWindow(int id)
        {
            // Tab row, drawn outside the scroll view so it stays visible while the tab body
            // scrolls.
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Clicking a tab switches _tab at once, and the new tab's body is drawn in this
                // same pass.
                if (GUILayout.Button(Tabs[i], i == _tab ? _tabOn : _tabStyle)) _tab = i;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            // Only the tab body scrolls.
            _scrollMain = GUILayout.BeginScrollView(_scrollMain);
            // The try covers only the tab body, so EndScrollView still runs after an error and
            // Begin/End calls stay paired.
            try
            {
                switch (_tab)
                {
                    case 0: SpawnTab(); break;
                    case 1: SceneTab(); break;
                    case 2: CameraTab(); break;
                    case 3: WorldTab(); break;
                    case 4: LookTab(); break;
                    case 5: CaptureTab(); break;
                }
            }
            catch (Exception e) { ReportError(e); }
            GUILayout.EndScrollView();

            // Dragging works from the top 24 units. The large width covers the whole window
            // however wide it is.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        /// <summary>A thrown exception inside IMGUI kills the whole OnGUI for the
        /// remaining windows; log it instead so the rest of the studio still draws.</summary>
        private void ReportError(Exception e)
        {
            // Unity raises ExitGUIException to end a GUI pass early, so it is rethrown instead of
            // being reported.
            if (e is ExitGUIException) throw e;
            // For example, an error thrown on every frame is logged and toasted once, then stays
            // silent until a different message appears.
            if (_lastUiError == e.Message) return;
            _lastUiError = e.Message;
            Plugin.Log.LogError("UI action failed: " + e);
            // Also shows the message to the user as a toast, not only in the log.
            Studio.Toast("Error: " + e.Message);
        }

        // ---------------- Spawn tab ----------------

        private void SpawnTab()
        {
            // Category buttons, three per row. The returned index becomes the filter for the list
            // below.
            _category = Choice(_category, Catalog.Categories, 3);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", _label, GUILayout.Width(50f));
            _search = GUILayout.TextField(_search, _field);
            // The clear button appears only while there is search text.
            if (_search.Length > 0 && Btn("x", GUILayout.Width(22f))) _search = "";
            GUILayout.EndHorizontal();

            string cat = Catalog.Categories[_category];

            // Actor spawns can copy a player's cosmetics. The buttons pick which player that is.
            if (cat == "Actors")
            {
                Note("Scout Double / Zombified Scout wear the cosmetics of:");
                GUILayout.BeginHorizontal();
                var players = PhotonNetwork.PlayerList;
                // At most the first eight players get a button.
                foreach (var p in players.Take(8))
                {
                    // When no player has been picked yet, the local player is shown as selected.
                    bool on = (Spawner.LookPlayer ?? PhotonNetwork.LocalPlayer) == p;
                    if (BtnOn(p.NickName, on)) Spawner.LookPlayer = p;
                }
                GUILayout.EndHorizontal();
            }

            if (cat == "Scanned")
            {
                Note("Loads every network prefab the game ships so you can place anything (takes a few seconds, " +
                     "uses memory).");
                // The count returned by ScanResources is reported as the number of new prefabs
                // found.
                if (Btn(Catalog.Scanned ? "Rescan game prefabs" : "Scan game prefabs"))
                    Studio.Toast("Found " + Catalog.ScanResources() + " new prefabs");
            }

            _s.SpawnInFront = Toggle("Spawn in front of camera instead of click-to-place", _s.SpawnInFront);

            // Case-insensitive substring match on the name. An empty search keeps every entry.
            var list = Catalog.In(cat)
                .Where(d => _search.Length == 0 || d.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // The list is at least 220 units tall. For example, a 700-unit main window gives 700 -
            // 260 = 440.
            _scrollList = GUILayout.BeginScrollView(_scrollList, GUILayout.Height(Mathf.Max(220f, _main.height - 260f)));
            foreach (var d in list)
            {
                bool avail = d.Available;
                // Entries that are unavailable are drawn but cannot be clicked.
                GUI.enabled = avail;
                bool sel = _s.PendingSpawn == d;
                if (BtnOn(d.Name + (avail ? "" : "  (not in this build)"), sel))
                {
                    // In front mode a click spawns at once. Otherwise it arms the entry for
                    // click-to-place, and clicking the armed entry again disarms it.
                    if (_s.SpawnInFront) _s.SpawnInFrontOfCamera(d);
                    else _s.PendingSpawn = sel ? null : d;
                }
                // Re-enables the GUI so the next entry and later controls are not left disabled.
                GUI.enabled = true;
                // An entry's note is shown only while that entry is armed.
                if (!string.IsNullOrEmpty(d.Note) && _s.PendingSpawn == d) Note(d.Note);
            }
            // Empty-list message. The Items category gets a specific hint instead of the generic
            // one.
            if (list.Count == 0) Note(cat == "Items" ? "Items load once you are in a run." : "Nothing here.");
            GUILayout.EndScrollView();
        }

        // ---------------- Scene tab ----------------

        private void SceneTab()
        {
            GUILayout.BeginHorizontal();
            if (Btn("Freeze all")) _s.PoseAll(true);
            if (Btn("Unfreeze all")) _s.PoseAll(false);
            // The first click only arms this button and changes its label. The second click
            // deletes everything and disarms it.
            if (BtnOn(_confirmDeleteAll ? "Really delete all?" : "Delete all", _confirmDeleteAll))
            {
                if (_confirmDeleteAll) { _s.DeleteAll(); _confirmDeleteAll = false; }
                else _confirmDeleteAll = true;
            }
            GUILayout.EndHorizontal();

            Header("Objects (" + _s.Objects.Count + ")");
            _scrollList = GUILayout.BeginScrollView(_scrollList, GUILayout.Height(Mathf.Max(200f, _main.height - 360f)));
            // Loops over a copy, because the X button removes from _s.Objects during the loop.
            foreach (var o in _s.Objects.ToList())
            {
                // Dead objects are skipped here but stay in the list.
                if (!o.Alive) continue;
                GUILayout.BeginHorizontal();
                if (BtnOn(o.Name + "  ·  " + o.KindLabel, _s.Selected == o, GUILayout.ExpandWidth(true))) _s.Selected = o;
                if (Btn(o.Hidden ? "show" : "hide", GUILayout.Width(42f))) o.SetHidden(!o.Hidden);
                if (o.CanFreeze)
                {
                    if (BtnOn(o.Frozen ? "frozen" : "live", o.Frozen, GUILayout.Width(52f))) o.SetFrozen(!o.Frozen);
                }
                // The X button is disabled for objects that report they cannot be deleted.
                GUI.enabled = o.CanDelete;
                if (Btn("X", GUILayout.Width(24f)))
                {
                    // The selection is cleared before deleting, so the inspector never draws a
                    // removed object.
                    if (_s.Selected == o) _s.Selected = null;
                    o.Delete();
                    _s.Objects.Remove(o);
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            Header("Saved scenes");
            GUILayout.BeginHorizontal();
            _sceneName = GUILayout.TextField(_sceneName, _field);
            // Clearing the cache makes the newly saved file appear in the list on the next pass.
            if (Btn("Save", GUILayout.Width(60f))) { SceneIO.Save(_sceneName, _s); _scenes = null; }
            GUILayout.EndHorizontal();
            // Lists the scene files only when the cache is empty, not on every frame.
            if (_scenes == null) _scenes = SceneIO.List();
            foreach (var name in _scenes)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(name, _label);
                // Loading runs as a coroutine on the studio. clear: true replaces the scene, and
                // clear: false adds the saved objects to it.
                if (Btn("Load", GUILayout.Width(50f))) _s.StartCoroutine(SceneIO.Load(name, _s, clear: true));
                if (Btn("Add", GUILayout.Width(40f))) _s.StartCoroutine(SceneIO.Load(name, _s, clear: false));
                // The loop keeps going over the old array this pass. The list is reloaded on the
                // next pass.
                if (Btn("Del", GUILayout.Width(36f))) { SceneIO.Delete(name); _scenes = null; }
                GUILayout.EndHorizontal();
            }
            Note("Scenes keep objects, poses, camera shots and path. Load them on the same map/seed for matching positions.");
        }

        // ---------------- Camera tab ----------------

        private void CameraTab()
        {
            // Local reference to the studio's free camera, used by every control in this tab.
            var cam = _s.Cam;

            GUILayout.BeginHorizontal();
            // Toggles free-camera mode through the studio, not by setting the camera directly.
            if (BtnOn(cam.Active ? "Free camera ON" : "Free camera OFF", cam.Active, GUILayout.Height(30f)))
                _s.SetFreecam(!cam.Active);
            // Focus first switches the free camera on, then frames the selected object.
            if (_s.Selected != null && Btn("Focus selected", GUILayout.Height(30f)))
            {
                _s.SetFreecam(true);
                cam.Focus(_s.Selected);
            }
            GUILayout.EndHorizontal();

            Note("RMB + mouse to look, WASD to fly, Q/E or Ctrl/Space down/up, Shift faster, Alt slower, " +
                 "wheel = FOV (with RMB = speed), Z/C roll, X reset roll, middle click reset FOV.");

            Header("Lens");
            cam.Fov = Slider("Field of view", cam.Fov, 5f, 120f, "0");
            cam.Roll = Slider("Roll (dutch)", cam.Roll, -45f, 45f, "0");
            // These two sliders write straight into config entries, not into camera fields.
            Settings.CamSpeed.Value = Slider("Fly speed", Settings.CamSpeed.Value, 0.5f, 40f, "0.0");
            Settings.LookSensitivity.Value = Slider("Look sensitivity", Settings.LookSensitivity.Value, 0.2f, 6f, "0.0");
            cam.Smoothing = Slider("Smoothing", cam.Smoothing, 0f, 1f, "0.00");
            GUILayout.BeginHorizontal();
            // Preset field-of-view buttons overwrite the slider value.
            if (Btn("FOV 24 (tele)")) cam.Fov = 24f;
            if (Btn("FOV 40")) cam.Fov = 40f;
            if (Btn("FOV 60")) cam.Fov = 60f;
            if (Btn("FOV 90 (wide)")) cam.Fov = 90f;
            GUILayout.EndHorizontal();

            Header("Turntable orbit");
            GUILayout.BeginHorizontal();
            // Starting an orbit also turns on the free camera. Stopping only clears the Orbiting
            // flag.
            if (BtnOn(cam.Orbiting ? "Stop orbit" : "Orbit selected", cam.Orbiting))
            {
                if (cam.Orbiting) cam.Orbiting = false;
                else { _s.SetFreecam(true); cam.StartOrbit(); }
            }
            GUILayout.EndHorizontal();
            // A negative speed orbits the other way.
            cam.OrbitSpeed = Slider("Orbit speed", cam.OrbitSpeed, -90f, 90f, "0");

            Header("Shot bookmarks");
            if (Btn("Save current shot"))
            {
                _s.SetFreecam(true);
                // New bookmarks are named from the current count. For example, with two bookmarks
                // the new one is "Shot 3".
                cam.Bookmarks.Add(cam.Capture("Shot " + (cam.Bookmarks.Count + 1)));
            }
            // The loop uses an index, because removing an entry inside it needs the i-- below.
            for (int i = 0; i < cam.Bookmarks.Count; i++)
            {
                var b = cam.Bookmarks[i];
                GUILayout.BeginHorizontal();
                b.name = GUILayout.TextField(b.name, _field, GUILayout.Width(150f));
                // Go and Cut both call GoTo and differ only in the cut flag they pass.
                if (Btn("Go")) { _s.SetFreecam(true); cam.GoTo(b, cut: false); }
                if (Btn("Cut")) { _s.SetFreecam(true); cam.GoTo(b, cut: true); }
                // Replaces the bookmark with the current view and keeps its name.
                if (Btn("Set")) cam.Bookmarks[i] = cam.Capture(b.name);
                // Stepping back keeps the entry that moved into slot i from being skipped.
                if (Btn("X", GUILayout.Width(24f))) { cam.Bookmarks.RemoveAt(i); i--; }
                GUILayout.EndHorizontal();
            }

            Header("Camera path (for recording)");
            GUILayout.BeginHorizontal();
            if (Btn("Add key (" + Settings.KeyAddPathKey.Value + ")"))
            {
                _s.SetFreecam(true);
                // Each path key is a capture of the current view, named by its position, for
                // example "Key 4".
                cam.Path.Add(cam.Capture("Key " + (cam.Path.Count + 1)));
            }
            if (BtnOn(cam.PathPlaying ? "Stop" : "Play (" + Settings.KeyPlayPath.Value + ")", cam.PathPlaying))
            {
                // Play also turns on the free camera. Stop only clears PathPlaying.
                if (cam.PathPlaying) cam.PathPlaying = false; else { _s.SetFreecam(true); cam.PlayPath(); }
            }
            // Clearing the keys also stops playback, so it never plays an empty path.
            if (Btn("Clear")) { cam.Path.Clear(); cam.PathPlaying = false; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            cam.PathLoop = Toggle("Loop", cam.PathLoop);
            cam.PathEase = Toggle("Ease in/out", cam.PathEase);
            cam.ShowPath = Toggle("Show path", cam.ShowPath);
            GUILayout.EndHorizontal();

            // Scrubbing is offered only when there are at least two keys.
            if (cam.Path.Count > 1)
            {
                float t = Slider("Scrub", cam.PathTime, 0f, cam.PathLength, "0.0");
                // The camera cuts only when the slider moved by more than 0.001. An untouched
                // slider therefore leaves a playing path alone.
                if (Mathf.Abs(t - cam.PathTime) > 0.001f)
                {
                    cam.PathTime = t;
                    _s.SetFreecam(true);
                    cam.GoTo(cam.SampleShot(t), cut: true);
                }
            }
            // One row per key. Removal inside the loop is handled with i-- as for bookmarks.
            for (int i = 0; i < cam.Path.Count; i++)
            {
                var k = cam.Path[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label((i + 1) + ".", _label, GUILayout.Width(22f));
                if (Btn("Go", GUILayout.Width(32f))) { _s.SetFreecam(true); cam.GoTo(k, cut: true); }
                // Set captures the current view but keeps the old key's name and duration.
                if (Btn("Set", GUILayout.Width(34f))) { var n = cam.Capture(k.name); n.duration = k.duration; cam.Path[i] = n; }
                // Only keys that have a next key get a travel-time slider. The last row fills the
                // gap with flexible space instead.
                if (i < cam.Path.Count - 1)
                {
                    GUILayout.Label("→ next", SmallLabel, GUILayout.Width(44f));
                    // Time to travel to the next key, from 0.2 to 15 seconds.
                    k.duration = GUILayout.HorizontalSlider(k.duration, 0.2f, 15f);
                    GUILayout.Label(k.duration.ToString("0.0") + "s", _label, GUILayout.Width(36f));
                }
                else GUILayout.FlexibleSpace();
                if (Btn("X", GUILayout.Width(24f))) { cam.Path.RemoveAt(i); i--; }
                GUILayout.EndHorizontal();
            }
            // Shows the total path length once there is something to play.
            if (cam.Path.Count > 1) Note($"Total {cam.PathLength:0.0}s. Use Capture > Record helper for a countdown with hidden UI.");
        }

        // ---------------- World tab ----------------

        private static string HourText(float t)
        {
            // For example, 13.75 gives "13:45". The % 24 wraps a full 24 to 00.
            // Counted in whole minutes with a small margin, so float error can't lose one (5.6
            // is 05:36, not 05:35).
            int minutes = Mathf.FloorToInt(t * 60f + 0.001f);
            // The slider's maximum of 23.99 gives 1439 minutes, which shows as 23:59.
            int h = minutes / 60 % 24;
            int m = minutes % 60;
            return $"{h:00}:{m:00}";
        }

        /// <summary>
        /// Time, sky, lighting, fog, weather, world speed and player controls, each written
        /// straight to Env or the player actor.
        /// </summary>
        private void WorldTab()
        {
            // Shown only in the airport, where the game flag marks fixed lighting.
            if (GameUtils.instance != null && GameUtils.instance.m_inAirport)
                Note("You're in the airport: it has fixed indoor lighting, so time of day, sky and weather only show once you're on the island.");

            Header("Time of day");
            // While time is locked, the slider shows and edits the locked value instead of the
            // running clock.
            float cur = Env.LockTime ? Env.LockedTime : Env.CurrentTime;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Time  " + HourText(cur), _label, GUILayout.Width(LabelW));
            // The top of 23.99 keeps the value below 24.
            float target = GUILayout.HorizontalSlider(cur, 0f, 23.99f);
            GUILayout.EndHorizontal();
            // SetTime is called only when the slider actually moved, not on every pass.
            if (Mathf.Abs(target - cur) > 0.001f) Env.SetTime(target, true);

            Env.LockTime = Toggle("Lock time (stop the day cycle)", Env.LockTime);
            // Day speed appears only while the cycle runs.
            if (!Env.LockTime) Env.TimeSpeed = Slider("Day speed", Env.TimeSpeed, 0f, 50f, "0.0x");

            var names = Env.TimePresets.Select(p => p.Key).ToArray();
            // Passing -1 highlights no preset. The call returns -1 unless a preset was clicked
            // this pass.
            int picked = Choice(-1, names, 4);
            if (picked >= 0) Env.SetTime(Env.TimePresets[picked].Value, true);

            Header("Sky look (biome profiles)");
            // The Refresh button is drawn first so every pass lays out the same controls; a null
            // list is filled as well.
            if (Btn("Refresh list") || _profiles == null) _profiles = Env.Profiles();
            _scrollProfiles = GUILayout.BeginScrollView(_scrollProfiles, GUILayout.Height(90f));
            // Draws a button for each cached profile. Clicking one applies it through
            // Env.SetProfile.
            foreach (var p in _profiles)
            {
                // Env.DN is checked as a Unity object first. The profile is marked active when it
                // is the one the cycle is moving to.
                bool active = Env.DN && Env.DN.newProfile == p;
                if (BtnOn(p.name, active)) Env.SetProfile(p);
            }
            GUILayout.EndScrollView();

            Header("Sun & moon");
            Env.SunYaw = Slider("Sun direction", Env.SunYaw, -180f, 180f, "0");
            Env.SunIntensity = Slider("Sun strength", Env.SunIntensity, 0f, 4f, "0.00");
            Env.MoonIntensity = Slider("Moon strength", Env.MoonIntensity, 0f, 6f, "0.00");
            // A negative ShadowStrength means no override. Turning the toggle off writes -1, and
            // turning it on starts the slider at Max(0, value), so -1 becomes 0.
            bool overShadow = Toggle("Override shadow strength", Env.ShadowStrength >= 0f);
            if (overShadow) Env.ShadowStrength = Slider("  Shadows", Mathf.Max(0f, Env.ShadowStrength), 0f, 1f, "0.00");
            else Env.ShadowStrength = -1f;

            Env.OverrideSunColor = Toggle("Override sun colour", Env.OverrideSunColor);
            if (Env.OverrideSunColor) Env.SunColor = ColorSliders("Sun colour", Env.SunColor);
            // While time is locked, the cycle is updated on every pass this tab draws.
            if (Env.DN && Env.LockTime) Env.DN.UpdateCycle();

            Header("Fog");
            // The previous value is kept, so ApplyFogVisibility runs only when the toggle changes.
            bool was = Env.HideRisingFog;
            bool rise = Toggle("Hide the rising fog / gloom wall", Env.HideRisingFog);
            if (rise != was) { Env.HideRisingFog = rise; Env.ApplyFogVisibility(); }
            Env.OverrideFog = Toggle("Override distance fog", Env.OverrideFog);
            if (Env.OverrideFog) Env.ExtraFog = Slider("  Extra fog", Env.ExtraFog, 0f, 1f, "0.00");

            Header("Weather");
            GUILayout.BeginHorizontal();
            if (Btn("Find weather zones")) Env.RefreshZones();
            GUILayout.EndHorizontal();
            Env.NoStormEffects = Toggle("No storm effects on players (cold, wind push)", Env.NoStormEffects);
            Env.StormFollowsCamera = Toggle("Storm particles follow the free camera", Env.StormFollowsCamera);
            if (Env.Zones.Count == 0) Note("No weather zones found on this map yet (rain/snow/wind exist per biome). Press Find after the biome loads.");
            // One boxed group per known weather zone.
            foreach (var z in Env.Zones)
            {
                // Skips zones whose object has been destroyed.
                if (!z.Zone) continue;
                GUILayout.BeginVertical(_box);
                GUILayout.Label(z.Label + (z.Zone.gameObject.activeInHierarchy ? "" : "  [not loaded]"), _label);
                GUILayout.BeginHorizontal();
                // Force is 0 for automatic, 1 to force the storm on and 2 to force it off, as the
                // three buttons set it.
                if (BtnOn("Auto", z.Force == 0)) z.Force = 0;
                if (BtnOn("Storm ON", z.Force == 1)) z.Force = 1;
                if (BtnOn("Storm OFF", z.Force == 2)) z.Force = 2;
                // Bring here is offered only for zones whose object is inactive.
                if (!z.Zone.gameObject.activeInHierarchy && Btn("Bring here")) Env.BringZoneHere(z);
                GUILayout.EndHorizontal();
                // Intensity and scope settings matter only when the storm is forced on. The
                // intensity stays inside 0.02 to 0.98.
                if (z.Force == 1)
                {
                    z.Progress = Slider("  Intensity", z.Progress, 0.02f, 0.98f, "0.00");
                    z.Everywhere = Toggle("Show everywhere (not just in its biome)", z.Everywhere);
                }
                GUILayout.EndVertical();
            }

            Header("World time");
            GUILayout.BeginHorizontal();
            // The new scale is applied only when the slider moved.
            float ws = Slider("Slow motion", Env.WorldTimeScale, 0.02f, 2f, "0.00x");
            if (Math.Abs(ws - Env.WorldTimeScale) > 0.0001f) { Env.WorldTimeScale = ws; Env.ApplyTimeScale(); }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Each button that changes speed or pause calls ApplyTimeScale afterwards so the
            // change takes effect.
            if (BtnOn(Env.WorldPaused ? "Resume world" : "Pause world", Env.WorldPaused)) { Env.WorldPaused = !Env.WorldPaused; Env.ApplyTimeScale(); }
            if (Btn("0.1x")) { Env.WorldTimeScale = 0.1f; Env.ApplyTimeScale(); }
            if (Btn("0.25x")) { Env.WorldTimeScale = 0.25f; Env.ApplyTimeScale(); }
            // 1x goes through ResetTimeScale instead of setting the value directly.
            if (Btn("1x")) { Env.ResetTimeScale(); }
            GUILayout.EndHorizontal();
            Note("Slow motion + Launch/Ragdoll + Freeze (K) = mid-air action shots. Pausing also pauses posing updates.");

            Header("Player");
            Env.GodMode = Toggle("God mode while the studio/free camera is on", Env.GodMode);
            // Player controls appear only while the studio's player actor exists and is alive.
            var pa = _s.PlayerActor;
            if (pa != null && pa.Alive)
            {
                GUILayout.BeginHorizontal();
                if (Btn("Select / pose me")) _s.Selected = pa;
                if (Btn(pa.Hidden ? "Show me" : "Hide me")) pa.SetHidden(!pa.Hidden);
                // Btn is evaluated first, so the button is drawn on every pass. The camera check
                // after && only decides whether the click acts.
                if (Btn("Teleport me to camera") && _s.GameCam)
                {
                    var tr = _s.GameCam.transform;
                    // The target is 2 units ahead of the camera. A ray cast down from 3 units
                    // above it, over 50 units and ignoring the player's own transform, moves the
                    // target to 1 unit above the ground it hits. With no hit, the point ahead is
                    // used.
                    Vector3 p = tr.position + tr.forward * 2f;
                    RaycastHit hit;
                    if (Util.RaycastWorld(new Ray(p + Vector3.up * 3f, Vector3.down), 50f, pa.Go.transform, out hit))
                        p = hit.point + Vector3.up * 1f;
                    pa.MoveTo(p, pa.Rotation);
                }
                GUILayout.EndHorizontal();
                // Offered only while the player is not already in Physics mode.
                if (pa.Mode != ActorMode.Physics && Btn("Give my body back to the game")) pa.Release();
            }

            GUILayout.Space(8f);
            if (Btn("Reset all world settings")) Env.ResetAll();
        }

        // ---------------- Look tab ----------------

        private void LookTab()
        {
            // Post-processing controls. Each slider writes straight into the studio's PostFX.
            var fx = _s.Fx;
            fx.Enabled = Toggle("Enable studio post-processing", fx.Enabled);

            Header("Presets");
            // Preset buttons, four per row, apply a named look through fx.Preset.
            int p = Choice(-1, PostFX.Presets, 4);
            if (p >= 0) fx.Preset(PostFX.Presets[p]);

            // All effect controls below are disabled while post-processing is off, but their
            // values are kept.
            GUI.enabled = fx.Enabled;
            Header("Colour");
            fx.Exposure = Slider("Exposure", fx.Exposure, -3f, 3f, "0.00");
            fx.Contrast = Slider("Contrast", fx.Contrast, -60f, 80f, "0");
            fx.Saturation = Slider("Saturation", fx.Saturation, -100f, 100f, "0");
            fx.Hue = Slider("Hue shift", fx.Hue, -180f, 180f, "0");
            fx.Temperature = Slider("Temperature", fx.Temperature, -100f, 100f, "0");
            fx.Tint = Slider("Tint", fx.Tint, -100f, 100f, "0");
            fx.Filter = ColorSliders("Colour filter", fx.Filter);

            Header("Bloom");
            fx.Bloom = Toggle("Bloom", fx.Bloom);
            if (fx.Bloom)
            {
                fx.BloomIntensity = Slider("Intensity", fx.BloomIntensity, 0f, 10f, "0.00");
                fx.BloomThreshold = Slider("Threshold", fx.BloomThreshold, 0f, 2f, "0.00");
                fx.BloomScatter = Slider("Scatter", fx.BloomScatter, 0f, 1f, "0.00");
            }

            Header("Vignette");
            fx.Vignette = Toggle("Vignette", fx.Vignette);
            if (fx.Vignette)
            {
                fx.VignetteIntensity = Slider("Intensity", fx.VignetteIntensity, 0f, 1f, "0.00");
                fx.VignetteSmooth = Slider("Smoothness", fx.VignetteSmooth, 0.01f, 1f, "0.00");
            }

            Header("Depth of field");
            fx.Dof = Toggle("Depth of field (background blur)", fx.Dof);
            if (fx.Dof)
            {
                fx.DofAutoFocus = Toggle("Auto-focus on the selected object", fx.DofAutoFocus);
                fx.FocusDistance = Slider("Focus distance", fx.FocusDistance, 0.1f, 60f, "0.0");
                fx.Aperture = Slider("Aperture (f-stop)", fx.Aperture, 1f, 22f, "0.0");
                fx.FocalLength = Slider("Focal length", fx.FocalLength, 10f, 300f, "0");
            }

            Header("Lens");
            fx.Grain = Slider("Film grain", fx.Grain, 0f, 1f, "0.00");
            fx.Chromatic = Slider("Chromatic aberr.", fx.Chromatic, 0f, 1f, "0.00");
            fx.Distortion = Slider("Lens distortion", fx.Distortion, -0.8f, 0.8f, "0.00");
            // Re-enabled before Reset look, so that button stays clickable when effects are off.
            GUI.enabled = true;

            if (Btn("Reset look")) fx.Reset();
        }

        // ---------------- Capture tab ----------------

        private void CaptureTab()
        {
            // Drawn with the highlighted style so the main capture action stands out. The capture
            // itself runs as a coroutine.
            if (GUILayout.Button($"Take screenshot ({Settings.KeyScreenshot.Value})", _buttonOn, GUILayout.Height(34f)))
                _s.StartCoroutine(Capture.TakeScreenshot());
            // The slider returns a float and is rounded to a whole multiplier from 1 to 4.
            Settings.SuperSize.Value = Mathf.RoundToInt(Slider("Resolution x", Settings.SuperSize.Value, 1f, 4f, "0"));
            // For example, a 1920x1080 screen at x2 gives 3840 x 2160.
            Note($"Output: {Screen.width * Settings.SuperSize.Value} x {Screen.height * Settings.SuperSize.Value} before cropping.");
            Settings.HideHudInCapture.Value = Toggle("Hide game HUD in screenshots", Settings.HideHudInCapture.Value);
            GUILayout.BeginHorizontal();
            if (Btn("Open screenshot folder")) Capture.OpenFolder();
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(Capture.LastFile)) Note("Last: " + Capture.LastFile);

            Header("Composition guides (" + Settings.KeyGuides.Value + ")");
            Capture.Guides = Toggle("Show guides", Capture.Guides);
            GUILayout.BeginHorizontal();
            Capture.Thirds = Toggle("Thirds", Capture.Thirds);
            Capture.Center = Toggle("Centre", Capture.Center);
            Capture.SafeArea = Toggle("Safe area", Capture.SafeArea);
            GUILayout.EndHorizontal();
            Capture.YouTubeBadge = Toggle("YouTube duration badge zone", Capture.YouTubeBadge);

            Note("Frame / crop aspect:");
            // Aspect buttons, six per row. The index is stored in Capture.Aspect.
            Capture.Aspect = Choice(Capture.Aspect, Capture.AspectNames, 6);
            Capture.CropToAspect = Toggle("Crop screenshots to this aspect", Capture.CropToAspect);

            Header("Recording");
            Capture.Letterbox = Toggle("Cinematic letterbox bars (visible in recordings)", Capture.Letterbox);
            // The bar ratio slider shows only while bars are on and runs from 1.78 to 2.8.
            if (Capture.Letterbox) Capture.LetterboxRatio = Slider("Bar ratio", Capture.LetterboxRatio, 1.78f, 2.8f, "0.00");
            GUILayout.BeginHorizontal();
            if (BtnOn(_s.CleanView ? "Clean view ON" : "Clean view (" + Settings.KeyCleanView.Value + ")", _s.CleanView))
                _s.SetCleanView(!_s.CleanView);
            // Starts the record sequence as a studio coroutine.
            if (Btn("Record helper")) _s.StartCoroutine(_s.RecordRoutine());
            GUILayout.EndHorizontal();
            Note("Record helper: jumps to the first path key, counts down 3s, hides every UI and plays the camera path. Start your recorder (OBS etc.) first.");

            Header("Interface");
            // The new scale is read at the start of the next Draw. This frame keeps the matrix it
            // already set.
            Settings.UIScale.Value = Slider("UI scale", Settings.UIScale.Value, 0.6f, 2f);
            Settings.ShowHints.Value = Toggle("Show hotkey bar", Settings.ShowHints.Value);
        }

        // ---------------- Inspector ----------------

        private void InspectorWindow(int id)
        {
            // Draws the scrollable inspector for the current selection, with the same error guard
            // as the main window.
            var o = _s.Selected;
            _scrollInsp = GUILayout.BeginScrollView(_scrollInsp);
            // The alive check is repeated inside the window, and errors are caught before
            // EndScrollView so scroll calls stay paired.
            try { if (o != null && o.Alive) Inspector(o); } catch (Exception e) { ReportError(e); }
            GUILayout.EndScrollView();
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        /// <summary>
        /// Draws the controls common to every object, then the section for the first type it
        /// matches.
        /// </summary>
        private void Inspector(StudioObject o)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Name", _label, GUILayout.Width(44f));
            // The name is edited in place. The window title follows it on the next frame.
            o.Name = GUILayout.TextField(o.Name, _field);
            if (Btn("Close", GUILayout.Width(50f))) _s.Selected = null;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (Btn("Focus")) { _s.SetFreecam(true); _s.Cam.Focus(o); }
            if (Btn("Drop")) o.DropToGround();
            // Turns the object toward the camera around the vertical axis only, because y is
            // zeroed. It does nothing when the camera is directly above or too close (squared
            // distance up to 0.001), where no horizontal direction exists.
            if (Btn("Face cam") && _s.GameCam)
            {
                Vector3 d = _s.GameCam.transform.position - o.Position; d.y = 0f;
                if (d.sqrMagnitude > 0.001f) o.MoveTo(o.Position, Quaternion.LookRotation(d.normalized));
            }
            if (Btn("To cam") && _s.GameCam)
            {
                var tr = _s.GameCam.transform;
                // Places the object 3 units in front of the camera and then drops it onto the
                // ground.
                o.MoveTo(tr.position + tr.forward * 3f, o.Rotation);
                o.DropToGround();
            }
            // Copy and Delete are disabled together for objects that cannot be deleted.
            GUI.enabled = o.CanDelete;
            if (Btn("Copy")) _s.Duplicate(o);
            if (Btn("Delete")) _s.DeleteSelected();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // Close or Delete can clear the selection above; nothing more is drawn for it then.
            if (_s.Selected == null) return;

            // Every type gets the transform controls before its own section.
            TransformSection(o);

            // Each cast is tried in turn, and the first match draws its section and returns.
            var a = o as CharacterActor;
            if (a != null) { ActorSection(a); return; }
            var p = o as PropObject;
            if (p != null) { PropSection(p); return; }
            var l = o as LightObject;
            if (l != null) { LightSection(l); return; }
            var b = o as BackdropObject;
            if (b != null) { BackdropSection(b); return; }
        }

        private void TransformSection(StudioObject o)
        {
            Header("Transform");

            // mode
            GUILayout.BeginHorizontal();
            // The clicked index is cast straight to GizmoMode, so the two labels follow the enum's
            // first two values.
            _s.Gizmo.Mode = (GizmoMode)Choice((int)_s.Gizmo.Mode, new[] { "Move (G)", "Rotate (R)" }, 2);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            _s.Gizmo.LocalSpace = Toggle("Local axes", _s.Gizmo.LocalSpace);
            _s.Gizmo.Snap = Toggle("Snap", _s.Gizmo.Snap);
            GUILayout.Label("step", SmallLabel, GUILayout.Width(28f));
            // The typed step is kept even when it is below 0.01. Only the gizmo snap is clamped.
            _nudge = FloatField("nudge", _nudge, 44f);
            _s.Gizmo.MoveSnap = Mathf.Max(0.01f, _nudge);
            GUILayout.EndHorizontal();

            // position
            Vector3 pos = o.Position;
            // Edits go into a copy, and the object moves only if the copy ends up different.
            Vector3 np = pos;
            string[] ax = { "X", "Y", "Z" };
            for (int i = 0; i < 3; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Pos " + ax[i], _label, GUILayout.Width(44f));
                // For example, with a step of 0.25 a click on "-" moves that axis down by 0.25.
                if (Btn("-", GUILayout.Width(24f))) np[i] -= _nudge;
                // Each axis has its own control name ("pos0", "pos1", "pos2"), so each has its own
                // edit buffer.
                np[i] = FloatField("pos" + i, np[i], 90f);
                if (Btn("+", GUILayout.Width(24f))) np[i] += _nudge;
                GUILayout.EndHorizontal();
            }
            // The threshold is on the squared length, so changes under 0.0001 units are ignored.
            if ((np - pos).sqrMagnitude > 0.00000001f) o.MoveTo(np, o.Rotation);

            // rotation
            Quaternion rot = o.Rotation;
            // Euler angles of the current rotation. Only y is used, for the yaw slider.
            Vector3 e = rot.eulerAngles;
            float yaw;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Yaw", _label, GUILayout.Width(44f));
            // The yaw is wrapped into -180..180 to match the slider range.
            yaw = GUILayout.HorizontalSlider(Util.WrapAngle(e.y), -180f, 180f);
            GUILayout.Label(Util.WrapAngle(e.y).ToString("0"), _label, GUILayout.Width(36f));
            GUILayout.EndHorizontal();
            // DeltaAngle ignores whole turns, so 179 and -181 count as equal. The yaw change is
            // applied about world up in front of the rotation, which leaves pitch and roll as they
            // were. For example, moving from 30 to 50 turns the object 20 degrees.
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, e.y)) > 0.05f)
                o.MoveTo(o.Position, Quaternion.AngleAxis(yaw - e.y, Vector3.up) * rot);

            // Pitch and roll use step buttons about the object's own axes instead of sliders.
            RotRow(o, "Pitch", Vector3.right);
            RotRow(o, "Roll", Vector3.forward);

            GUILayout.BeginHorizontal();
            // Each pose button keeps only the current yaw, then applies a fixed tilt about the
            // object's axes.
            if (Btn("Upright")) o.MoveTo(o.Position, Quaternion.Euler(0f, o.Rotation.eulerAngles.y, 0f));
            if (Btn("Lie on back")) o.MoveTo(o.Position, Quaternion.Euler(0f, o.Rotation.eulerAngles.y, 0f) * Quaternion.Euler(-90f, 0f, 0f));
            if (Btn("Face down")) o.MoveTo(o.Position, Quaternion.Euler(0f, o.Rotation.eulerAngles.y, 0f) * Quaternion.Euler(90f, 0f, 0f));
            if (Btn("Upside down")) o.MoveTo(o.Position, Quaternion.Euler(0f, o.Rotation.eulerAngles.y, 0f) * Quaternion.Euler(0f, 0f, 180f));
            GUILayout.EndHorizontal();

            // The Scale slider follows the x component and scales all three axes by the same
            // factor.
            if (o.CanScale)
            {
                Vector3 sc = o.Scale;
                // For example, scale (1, 2, 1) with the slider moved to 2 becomes (2, 4, 2).
                float u = Slider("Scale", sc.x, 0.05f, 10f, "0.00");
                if (Mathf.Abs(u - sc.x) > 0.0001f)
                {
                    // The bottom height is measured before scaling. The object is then shifted by
                    // the change, so it stays standing on the same level.
                    float bottom = o.BottomY;
                    o.Scale = sc * (u / Mathf.Max(0.0001f, sc.x));
                    // Backdrops are scaled in place, without the shift to keep their bottom level.
                    if (!(o is BackdropObject)) o.MoveTo(o.Position + Vector3.up * (bottom - o.BottomY), o.Rotation);
                }
                // Backdrops also get one slider per axis, applied after the uniform slider.
                if (o is BackdropObject)
                {
                    sc = o.Scale;
                    sc.x = Slider("  Width", sc.x, 0.1f, 60f, "0.0");
                    sc.y = Slider("  Height", sc.y, 0.05f, 40f, "0.0");
                    sc.z = Slider("  Depth", sc.z, 0.02f, 60f, "0.00");
                    o.Scale = sc;
                }
            }
        }

        /// <summary>
        /// Row of step buttons that turn the object by the clicked number of degrees.
        /// </summary>
        private void RotRow(StudioObject o, string label, Vector3 localAxis)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label, GUILayout.Width(44f));
            float add = 0f;
            if (Btn("-45")) add = -45f;
            if (Btn("-10")) add = -10f;
            if (Btn("-1")) add = -1f;
            if (Btn("+1")) add = 1f;
            if (Btn("+10")) add = 10f;
            if (Btn("+45")) add = 45f;
            GUILayout.EndHorizontal();
            // Multiplying on the right turns the object about its own local axis, not the world
            // axis.
            if (add != 0f) o.MoveTo(o.Position, o.Rotation * Quaternion.AngleAxis(add, localAxis));
        }

        /// <summary>
        /// Actor controls: mode, pose, head, limbs, expression, zombie and player extras, and
        /// physics actions.
        /// </summary>
        private void ActorSection(CharacterActor a)
        {
            Header("Mode");
            int mode = (int)a.Mode;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < ModeNames.Length; i++)
            {
                // The AI button is disabled for actors without AI. The other modes are always
                // clickable.
                GUI.enabled = i != (int)ActorMode.AI || a.HasAI;
                // The button index is cast to ActorMode, using the same order as ModeNames.
                if (BtnOn(ModeNames[i], mode == i)) a.SetMode((ActorMode)i);
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            switch (a.Mode)
            {
                case ActorMode.Posed: Note("Puppet: the body follows the chosen animation frame exactly and stays put."); break;
                case ActorMode.Frozen: Note("Snapshot: keeps exactly what the body looks like (ragdolls, mid-air). Posed snaps back to the animation."); break;
                case ActorMode.Physics: Note("Live PEAK physics, no AI. Use Ragdoll / Launch then press " + Settings.KeyFreezeSelected.Value + " to freeze."); break;
                case ActorMode.AI: Note("The creature's own AI runs (zombies wake up and chase). Great for recording."); break;
            }

            // Animation controls appear only in Posed mode.
            if (a.Mode == ActorMode.Posed) AnimationSection(a);

            Header("Head");
            a.HeadTilt = Slider("Tilt (nod)", a.HeadTilt, -80f, 80f, "0");
            a.HeadTurn = Slider("Turn", a.HeadTurn, -100f, 100f, "0");

            Header("Limbs (body-space rotation)");
            BodypartType[] parts = CharacterActor.PosableParts;
            // Shows underscores before side markers as spaces, for example "X_L" as "X L".
            string[] partNames = parts.Select(p => p.ToString().Replace("_L", " L").Replace("_R", " R")).ToArray();
            // Finds the stored limb among the posable parts, using the first part when it is
            // missing.
            int sel = Array.IndexOf(parts, (BodypartType)_limb);
            if (sel < 0) sel = 0;
            sel = Choice(sel, partNames, 5);
            _limb = (int)parts[sel];
            var limb = (BodypartType)_limb;
            Vector3 off;
            // TryGetValue leaves off at zero when the limb has no entry, so untouched limbs start
            // at zero.
            a.LimbOffsets.TryGetValue(limb, out off);
            off.x = Slider("  Forward/back", off.x, -180f, 180f, "0");
            off.y = Slider("  Twist", off.y, -180f, 180f, "0");
            off.z = Slider("  Side", off.z, -180f, 180f, "0");
            // An all-zero offset is removed, so the dictionary holds only limbs that were actually
            // changed.
            if (off == Vector3.zero) a.LimbOffsets.Remove(limb); else a.LimbOffsets[limb] = off;
            GUILayout.BeginHorizontal();
            if (Btn("Reset " + partNames[sel])) a.LimbOffsets.Remove(limb);
            // Clears every limb offset and also zeroes both head angles.
            if (Btn("Reset all limbs")) { a.LimbOffsets.Clear(); a.HeadTilt = a.HeadTurn = 0f; }
            GUILayout.EndHorizontal();
            if (a.Mode != ActorMode.Posed) Note("Limb and head tweaks apply in Posed mode.");

            Header("Expression");
            var eyes = CharacterActor.EyeOptions(a);
            // "Default" comes first, so the button index is Eyes + 1. For example, Eyes -1
            // highlights Default, and clicking the third button sets Eyes to 1.
            string[] eyeNames = new[] { "Default" }.Concat(eyes.Select(x => x.Key)).ToArray();
            a.Eyes = Choice(a.Eyes + 1, eyeNames, 5) - 1;
            if (a.MouthCount > 0)
            {
                string[] mNames = new[] { "Default" }.Concat(Enumerable.Range(1, a.MouthCount).Select(i => "Mouth " + i)).ToArray();
                // Uses the same offset of one. A result of -1 means Default and goes through
                // ResetMouth instead of storing -1.
                int m = Choice(a.Mouth + 1, mNames, 5) - 1;
                // Writes only when the choice changed, so ResetMouth is not called on every pass.
                if (m != a.Mouth)
                {
                    if (m < 0) a.ResetMouth(); else a.Mouth = m;
                }
            }

            // Zombie controls appear only for zombie actors.
            if (a.Zombie)
            {
                Header("Zombie");
                a.Mushrooms = Toggle("Show mushrooms", a.Mushrooms);
                if (Btn("Wake up and hunt (AI)")) a.WakeZombie();
            }

            // Player-only controls. Walking needs the body released back to the game.
            if (a.IsPlayer)
            {
                Header("Player");
                if (Btn(a.Hidden ? "Show me" : "Hide me")) a.SetHidden(!a.Hidden);
                Note("While you are posed or frozen you can't walk; press 'Give body back' when done.");
                if (Btn("Give my body back to the game")) a.Release();
            }

            Header("Action");
            _ragdollSecs = Slider("Ragdoll time", _ragdollSecs, 0.5f, 10f, "0.0");
            _launchForce = Slider("Launch force", _launchForce, 2f, 40f, "0");
            GUILayout.BeginHorizontal();
            if (Btn("Ragdoll")) a.Ragdoll(_ragdollSecs);
            // The launch direction is the camera's forward plus 0.6 up, normalised and then scaled
            // by the force. For example, forward (0, 0, 1) with force 12 gives roughly (0, 6.2,
            // 10.3).
            if (Btn("Launch away") && _s.GameCam)
                a.Launch((_s.GameCam.transform.forward + Vector3.up * 0.6f).normalized * _launchForce, _ragdollSecs);
            if (Btn("Launch up")) a.Launch(Vector3.up * _launchForce, _ragdollSecs);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (BtnOn("Freeze as is", a.Mode == ActorMode.Frozen)) a.SetMode(ActorMode.Frozen);
            if (Btn("Back to pose")) a.SetMode(ActorMode.Posed);
            // The copy is registered with the studio only when one was actually made.
            if (Btn("Skeleton copy"))
            {
                var copy = a.SpawnSkeletonCopy();
                if (copy != null) _s.Register(copy, true);
            }
            GUILayout.EndHorizontal();
            // Players already have their own release button above, so this one is offered only to
            // other actors.
            if (!a.IsPlayer && Btn("Release to game (normal behaviour)")) a.Release();
        }

        /// <summary>
        /// Clip picker and frame controls for a posed actor.
        /// </summary>
        private void AnimationSection(CharacterActor a)
        {
            Header("Animation / pose");
            GUILayout.BeginHorizontal();
            GUILayout.Label(a.Clip ? a.Clip.name : "(game animator)", _label);
            GUILayout.FlexibleSpace();
            if (BtnOn(a.ClipPlaying ? "Pause" : "Play", a.ClipPlaying, GUILayout.Width(60f))) a.ClipPlaying = !a.ClipPlaying;
            GUILayout.EndHorizontal();
            if (a.Clip)
            {
                // The length is at least 0.01, so the frame slider never has an empty range.
                float len = Mathf.Max(0.01f, a.Clip.length);
                float t = Slider("Frame (s)", a.ClipTime, 0f, len, "0.00");
                // Moving the frame slider pauses playback, so the chosen frame stays.
                if (Mathf.Abs(t - a.ClipTime) > 0.0001f) { a.ClipTime = t; a.ClipPlaying = false; }
                a.ClipSpeed = Slider("Speed", a.ClipSpeed, -2f, 3f, "0.00");
            }

            a.AnimatorMode = Toggle("Animator mode (use if a pose looks wrong)", a.AnimatorMode);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Find", _label, GUILayout.Width(34f));
            _clipSearch = GUILayout.TextField(_clipSearch, _field);
            if (Btn("Emotes", GUILayout.Width(60f))) _clipSearch = "emote";
            if (Btn("All", GUILayout.Width(36f))) _clipSearch = "";
            GUILayout.EndHorizontal();

            _scrollClips = GUILayout.BeginScrollView(_scrollClips, GUILayout.Height(170f));
            // Clearing the clip hands animation back to the game animator.
            if (BtnOn("(none - let the game animate)", a.Clip == null)) a.Clip = null;
            foreach (var c in a.Clips)
            {
                // Case-insensitive match on the raw clip name, not on the prettified label.
                if (_clipSearch.Length > 0 && c.name.IndexOf(_clipSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Choosing a clip restarts it from frame 0 and starts playing.
                if (BtnOn(Pretty(c.name), a.Clip == c)) { a.Clip = c; a.ClipTime = 0f; a.ClipPlaying = true; }
            }
            GUILayout.EndScrollView();
            Note(a.Clips.Count + " animations. Scrub the frame slider to pick the exact moment.");
        }

        /// <summary>
        /// Makes a readable label from a clip name. At most one prefix is stripped, and "A_Scout_"
        /// is tested before "A_" so the longer prefix wins. For example, "A_Scout_Wave_Big" becomes
        /// "Wave Big   ·A_Scout_Wave_Big".
        /// </summary>
        private static string Pretty(string clip)
        {
            string s = clip;
            foreach (var pre in new[] { "A_Scout_", "A_", "Anim_" })
                if (s.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) { s = s.Substring(pre.Length); break; }
            // The raw name is added only when a prefix was stripped. "Idle_Loop" simply becomes
            // "Idle Loop".
            return s.Replace('_', ' ') + (s == clip ? "" : "   ·" + clip);
        }

        /// <summary>
        /// Freeze options and optional animation playback for props.
        /// </summary>
        private void PropSection(PropObject p)
        {
            Header("Physics");
            GUILayout.BeginHorizontal();
            if (BtnOn(p.Frozen ? "Frozen (sits still)" : "Live (physics/AI)", p.Frozen)) p.SetFrozen(!p.Frozen);
            GUILayout.EndHorizontal();
            bool ds = Toggle("Freeze stops its scripts (AI, buzzing...)", p.DisableScripts);
            bool pp = Toggle("Freeze pauses its particles", p.PauseParticles);
            // Either option changing applies both and refreezes, so the new setting takes effect
            // at once.
            if (ds != p.DisableScripts || pp != p.PauseParticles)
            {
                p.DisableScripts = ds; p.PauseParticles = pp; p.Refreeze();
            }

            // The animation block appears only for props that have clips.
            if (p.Clips.Count > 0)
            {
                Header("Animation");
                if (BtnOn("(none)", p.Clip == null)) p.SetClip(null);
                foreach (var c in p.Clips)
                {
                    if (BtnOn(c.Label, p.Clip == c)) p.SetClip(c);
                }
                // Frame controls need both a chosen entry and a loaded clip in it.
                if (p.Clip != null && p.Clip.Clip)
                {
                    GUILayout.BeginHorizontal();
                    if (BtnOn(p.ClipPlaying ? "Pause" : "Play", p.ClipPlaying)) p.ClipPlaying = !p.ClipPlaying;
                    GUILayout.EndHorizontal();
                    // The range is at least 0.01, as in the actor clip slider.
                    float t = Slider("Frame (s)", p.ClipTime, 0f, Mathf.Max(0.01f, p.Clip.Clip.length), "0.00");
                    if (Mathf.Abs(t - p.ClipTime) > 0.0001f) { p.ClipTime = t; p.ClipPlaying = false; }
                    p.ClipSpeed = Slider("Speed", p.ClipSpeed, -2f, 3f, "0.00");
                }
            }
        }

        /// <summary>
        /// Edits the Light component directly, with no undo.
        /// </summary>
        private void LightSection(LightObject l)
        {
            Header("Light");
            var lt = l.Light;
            GUILayout.BeginHorizontal();
            if (BtnOn("Point", lt.type == LightType.Point)) lt.type = LightType.Point;
            if (BtnOn("Spot", lt.type == LightType.Spot)) lt.type = LightType.Spot;
            bool sh = Toggle("Shadows", lt.shadows != LightShadows.None);
            // This line runs on every pass, so a light with hard shadows is switched to soft
            // shadows as soon as its inspector is drawn.
            lt.shadows = sh ? LightShadows.Soft : LightShadows.None;
            GUILayout.EndHorizontal();
            lt.intensity = Slider("Intensity", lt.intensity, 0f, 60f, "0.0");
            lt.range = Slider("Range", lt.range, 0.5f, 60f, "0.0");
            // The cone angle is shown only for spot lights.
            if (lt.type == LightType.Spot) lt.spotAngle = Slider("Cone angle", lt.spotAngle, 5f, 160f, "0");
            lt.color = ColorSliders("Colour", lt.color);
            GUILayout.BeginHorizontal();
            if (Btn("Warm")) lt.color = new Color(1f, 0.7f, 0.45f);
            if (Btn("Daylight")) lt.color = new Color(1f, 0.97f, 0.92f);
            if (Btn("Cool")) lt.color = new Color(0.55f, 0.75f, 1f);
            if (Btn("Red")) lt.color = new Color(1f, 0.15f, 0.1f);
            if (Btn("Green")) lt.color = new Color(0.4f, 1f, 0.45f);
            if (Btn("Purple")) lt.color = new Color(0.7f, 0.35f, 1f);
            GUILayout.EndHorizontal();
            Note("Point the spot with the Rotate gizmo. Put a cool rim light behind your subject for that thumbnail glow.");
        }

        private void BackdropSection(BackdropObject b)
        {
            // SetColor is called only when a slider actually changed the colour.
            var c = ColorSliders("Colour", b.Color);
            if (c != b.Color) b.SetColor(c);
            GUILayout.BeginHorizontal();
            if (Btn("Chroma green")) b.SetColor(new Color(0f, 0.85f, 0.2f));
            if (Btn("Chroma blue")) b.SetColor(new Color(0f, 0.3f, 1f));
            if (Btn("Black")) b.SetColor(Color.black);
            if (Btn("White")) b.SetColor(Color.white);
            GUILayout.EndHorizontal();
            Note("Unlit panel: perfect for keying subjects out in your editor.");
        }

        // ---------------- Helpers ----------------

        private void Header(string t) { GUILayout.Label(t, _header); }
        /// <summary>
        /// Small wrapped grey text for hints.
        /// </summary>
        private void Note(string t) { GUILayout.Label(t, SmallLabel); }

        /// <summary>
        /// Plain button in the studio style.
        /// </summary>
        private bool Btn(string t, params GUILayoutOption[] o) { return GUILayout.Button(t, _button, o); }
        /// <summary>
        /// Button drawn in the highlighted style when on is true. It reports clicks only and does
        /// not toggle anything.
        /// </summary>
        private bool BtnOn(string t, bool on, params GUILayoutOption[] o) { return GUILayout.Button(t, on ? _buttonOn : _button, o); }
        /// <summary>
        /// The leading space separates the label from the check box.
        /// </summary>
        private bool Toggle(string t, bool v) { return GUILayout.Toggle(v, " " + t); }

        /// <summary>Fixed-width labels keep every row's sliders aligned.</summary>
        private const float LabelW = 120f;

        /// <summary>
        /// Label, slider and formatted value in one row. The fixed widths keep every slider lined
        /// up.
        /// </summary>
        private float Slider(string label, float v, float min, float max, string fmt = "0.00")
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _label, GUILayout.Width(LabelW));
            v = GUILayout.HorizontalSlider(v, min, max, GUILayout.ExpandWidth(true));
            GUILayout.Label(v.ToString(fmt), _label, GUILayout.Width(46f));
            GUILayout.EndHorizontal();
            return v;
        }

        /// <summary>
        /// Lays options out in rows of perRow. It returns the clicked index, or current if nothing
        /// was clicked. For example, six options with four per row give rows 0–3 and 4–5. A current
        /// of -1 highlights no button.
        /// </summary>
        private int Choice(int current, string[] options, int perRow)
        {
            int result = current;
            for (int row = 0; row < options.Length; row += perRow)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < Mathf.Min(options.Length, row + perRow); i++)
                {
                    if (BtnOn(options[i], current == i)) result = i;
                }
                GUILayout.EndHorizontal();
            }
            return result;
        }

        /// <summary>Text box that only applies a value while it is being typed, so a
        /// number can be edited freely instead of snapping back every frame.</summary>
        private float FloatField(string key, float v, float width = 64f)
        {
            // The name must be set right before the TextField, so the focus check below refers to
            // this field.
            GUI.SetNextControlName(key);
            bool focused = GUI.GetNameOfFocusedControl() == key;
            // While unfocused, the buffer is refreshed from v on every pass, so moves made
            // elsewhere, such as with the gizmo, show in the box.
            if (!focused || !_edit.ContainsKey(key))
                _edit[key] = v.ToString("0.###", CultureInfo.InvariantCulture);
            _edit[key] = GUILayout.TextField(_edit[key], _field, GUILayout.Width(width));

            // select the whole number when the box gets focus so overtyping works
            if (focused && _focusedField != key && Event.current.type == EventType.Repaint)
            {
                // Runs once per focus, on the repaint event, and selects the text in the focused
                // editor.
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
                editor?.SelectAll();
                _focusedField = key;
            }
            // Forgetting the field on blur lets the next focus select all again.
            if (!focused && _focusedField == key) _focusedField = null;

            float result;
            // Typed text is returned only while the field has focus and parses in invariant
            // culture. For example, "1,000.5" gives 1000.5 because thousands separators are
            // allowed, while "abc" or an empty box keeps v.
            if (focused && float.TryParse(_edit[key],
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out result))
                return result;
            return v;
        }

        /// <summary>
        /// Red, green and blue sliders from 0 to 1, followed by a preview swatch. Alpha is passed
        /// through unchanged.
        /// </summary>
        private Color ColorSliders(string label, Color c)
        {
            Header(label);
            c.r = Slider("  Red", c.r, 0f, 1f);
            c.g = Slider("  Green", c.g, 0f, 1f);
            c.b = Slider("  Blue", c.b, 0f, 1f);
            // The swatch is drawn opaque, whatever the colour's alpha.
            ThumbnailStudio.Draw.GuiRect(GUILayoutUtility.GetRect(10f, 10f, GUILayout.ExpandWidth(true)), new Color(c.r, c.g, c.b, 1f));
            return c;
        }
    }
}
