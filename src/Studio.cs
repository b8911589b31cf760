/*
 * Runs the studio session: it owns the object list, selection, free camera, gizmo, post effects
 * and UI, and drives them every frame. Update prunes dead objects, keeps an actor for the local
 * player, handles hotkeys and viewport clicks, then ticks the environment and every object.
 * LateUpdate runs each object's late update, and OnGUI draws overlays, the editor UI and toasts.
 * Objects enter through Register (used by spawning, Recreate and Duplicate) and leave through
 * DeleteSelected, DeleteAll or Prune. The static Toast queues short messages that other classes
 * can raise without a reference to the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Util = ThumbnailStudio.Util;

namespace ThumbnailStudio
{
    public class Studio : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the instance that wakes last takes this slot.
        /// </summary>
        public static Studio Instance;

        /// <summary>
        /// EnsurePlayer inserts the local player's actor at index 0, and later objects are appended
        /// after it.
        /// </summary>
        public readonly List<StudioObject> Objects = new List<StudioObject>();
        public StudioObject Selected;
        public readonly FreeCam Cam = new FreeCam();
        public readonly Gizmo Gizmo = new Gizmo();
        public readonly PostFX Fx = new PostFX();
        public UI Ui;

        public bool EditorOpen;
        public bool CleanView;
        public SpawnDef PendingSpawn;
        public bool SpawnInFront;

        private CharacterActor _player;
        private int _frame;
        /// <summary>
        /// Each entry pairs a message with the unscaled time it expires. The list is static so
        /// Toast works from anywhere.
        /// </summary>
        private static readonly List<KeyValuePair<string, float>> _toasts = new List<KeyValuePair<string, float>>();
        private bool _recording;
        /// <summary>
        /// Seconds left in the recording countdown. While it is above zero the countdown is drawn
        /// and toasts stay visible in clean view.
        /// </summary>
        public float CountdownLeft;
        /// <summary>
        /// Message of the last logged exception, which LogOnce uses to drop repeats.
        /// </summary>
        private static string _lastErr;

        /// <summary>
        /// All three are true while the editor is open or the free camera is active.
        /// </summary>
        public bool SessionActive { get { return EditorOpen || Cam.Active; } }
        public bool BlockGameInput { get { return EditorOpen || Cam.Active; } }
        public bool ControlsCursor { get { return EditorOpen || Cam.Active; } }

        /// <summary>
        /// The cursor is freed only while the editor panel is visible, the mouse is not looking
        /// around and no capture is running.
        /// </summary>
        public bool WantsFreeCursor
        {
            get { return EditorOpen && !CleanView && !Cam.Looking && !Capture.Capturing; }
        }

        /// <summary>
        /// Prefers the game's MainCamera and falls back to Camera.main; it can still be null.
        /// </summary>
        public Camera GameCam
        {
            get { return MainCamera.instance != null ? MainCamera.instance.cam : Camera.main; }
        }

        public CharacterActor PlayerActor { get { return _player; } }

        /// <summary>
        /// Each message is logged, then queued to expire four seconds later in unscaled time, so
        /// pause or slow motion does not change it. A sixth message drops the oldest.
        /// </summary>
        public static void Toast(string msg)
        {
            Plugin.Log?.LogInfo("[Studio] " + msg);
            _toasts.Add(new KeyValuePair<string, float>(msg, Time.unscaledTime + 4f));
            if (_toasts.Count > 5) _toasts.RemoveAt(0);
        }

        private void Awake()
        {
            Instance = this;
            Ui = new UI(this);
        }

        // -------- session ------------------------------------------------

        public void SetEditor(bool open)
        {
            // Opening loads the item catalog and zones, and turns on the free camera if the
            // setting asks for it. Closing cancels any pending spawn and clears keyboard focus,
            // because Update treats focus as typing and would otherwise keep blocking hotkeys.
            EditorOpen = open;
            if (open)
            {
                Catalog.EnsureItems();
                Env.RefreshZones();
                if (Settings.FreecamWithStudio.Value)
                    SetFreecam(true);
            }
            else
            {
                PendingSpawn = null;
                GUIUtility.keyboardControl = 0;
            }
        }

        public void SetFreecam(bool on)
        {
            // Does nothing when the state already matches, so Enable and Disable are never called
            // twice in a row.
            if (on == Cam.Active) return;
            if (on)
            {
                // The camera pivot is the MainCameraMovement transform if there is one, else the
                // game camera's transform, else null.
                MainCameraMovement mcm = Zorro.Core.Singleton<MainCameraMovement>.Instance;
                Cam.Enable(mcm != null ? mcm.transform : (GameCam != null ? GameCam.transform : null), GameCam);
            }
            else
            {
                Cam.Disable();
            }
        }

        public void SetCleanView(bool on)
        {
            CleanView = on;
            Capture.SetHudHidden(on);
        }

        // -------- per frame ----------------------------------------------

        private void Update()
        {
            // Frame counter, used for the HUD re-hide every 30 frames.
            _frame++;
            // Prune runs first, so a dead player actor is removed and EnsurePlayer can build a new
            // one in the same frame.
            Prune();
            EnsurePlayer();

            // Typing means some GUI control holds keyboard focus; hotkeys are skipped then.
            bool typing = GUIUtility.keyboardControl != 0;
            bool overUi = EditorOpen && !CleanView && Ui.MouseOverUi();

            if (!typing) HandleHotkeys();

            // The camera is told whether the editor panel is visible, whether the mouse is over
            // the UI and whether the user is typing.
            Cam.Update(EditorOpen && !CleanView, overUi, typing);

            // The right button that looks also cancels a pending spawn, so placing still sees it.
            if (EditorOpen && !CleanView && (!Cam.Looking || PendingSpawn != null) && !Capture.Capturing)
                HandleViewport(overUi);
            else
                Gizmo.HandleInput(null, null, false);

            // A click outside the UI drops keyboard focus so that hotkeys work again.
            if (Input.GetMouseButtonDown(0) && !overUi && GUIUtility.keyboardControl != 0)
                GUIUtility.keyboardControl = 0;

            Env.Tick();
            // A failing object is logged and does not stop the others from updating.
            foreach (StudioObject o in Objects)
            {
                try { o.Update(); }
                catch (Exception e) { LogOnce(e); }
            }
            Fx.Apply(GameCam, Selected);

            // Every 30 frames the hidden HUD is hidden again while clean view is on.
            if (CleanView && _frame % 30 == 0) Capture.KeepHudHidden();

            // Recording ends once the countdown has finished and the path has stopped.
            // RecordRoutine starts the path in the same frame the countdown reaches zero, so this
            // check never fires between the two.
            if (_recording && !Cam.PathPlaying && CountdownLeft <= 0f)
            {
                _recording = false;
                SetCleanView(false);
            }
        }

        private void LateUpdate()
        {
            foreach (StudioObject o in Objects)
            {
                try { o.LateUpdate(); }
                catch (Exception e) { LogOnce(e); }
            }
        }

        /// <summary>
        /// Only the message is compared, so the sequence A, A, B, A logs A, B, A.
        /// </summary>
        private static void LogOnce(Exception e)
        {
            if (_lastErr == e.Message) return;
            _lastErr = e.Message;
            Plugin.Log.LogWarning(e);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip an entry; each removed object gets
        /// OnDeleted, and the selection and player references to it are cleared.
        /// </summary>
        private void Prune()
        {
            for (int i = Objects.Count - 1; i >= 0; i--)
            {
                StudioObject o = Objects[i];
                if (o.Alive) continue;
                o.OnDeleted();
                Objects.RemoveAt(i);
                if (Selected == o) Selected = null;
                if (o == _player) _player = null;
            }
        }

        private void EnsurePlayer()
        {
            // With no local character nothing happens; if the character object changed, a new
            // actor is built, named after the Photon nickname or "Player".
            Character ch = Character.localCharacter;
            if (ch == null) return;
            if (_player != null && _player.Ch == ch) return;
            string nick = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.NickName : "Player";
            _player = new CharacterActor(ch, true, SpawnType.Character, "Character", "You (" + nick + ")");
            Objects.Insert(0, _player);
        }

        // -------- input --------------------------------------------------

        private bool Down(ConfigEntry<KeyCode> k)
        {
            // A key bound to None never fires.
            return k.Value != KeyCode.None && Input.GetKeyDown(k.Value);
        }

        private void HandleHotkeys()
        {
            // These hotkeys work even when no session is active.
            if (Down(Settings.KeyToggleStudio)) SetEditor(!EditorOpen);
            if (Down(Settings.KeyFreecam)) SetFreecam(!Cam.Active);
            if (Down(Settings.KeyCleanView)) SetCleanView(!CleanView);
            if (Down(Settings.KeyScreenshot)) StartCoroutine(Capture.TakeScreenshot());
            if (Down(Settings.KeyGuides)) Capture.Guides = !Capture.Guides;

            if (!SessionActive) return;

            if (Down(Settings.KeyFreezeSelected) && Selected != null && Selected.CanFreeze)
                Selected.SetFrozen(!Selected.Frozen);

            if (Down(Settings.KeyPlayPath))
            {
                // The play key toggles; starting playback turns the free camera on first.
                if (Cam.PathPlaying) Cam.PathPlaying = false;
                else { SetFreecam(true); Cam.PlayPath(); }
            }
            if (Down(Settings.KeyAddPathKey) && Cam.Active)
            {
                // Keys are named by their 1-based position, so the third key added is "Key 3".
                Cam.Path.Add(Cam.Capture("Key " + (Cam.Path.Count + 1)));
                Toast("Path key " + Cam.Path.Count + " added");
            }

            if (Down(Settings.KeyFocus) && Selected != null)
            {
                SetFreecam(true);
                Cam.Focus(Selected);
            }

            if (!EditorOpen) return;

            if (Down(Settings.KeyGizmoMove)) Gizmo.Mode = GizmoMode.Move;
            if (Down(Settings.KeyGizmoRotate)) Gizmo.Mode = GizmoMode.Rotate;
            if (Down(Settings.KeyDelete) && Selected != null && Selected.CanDelete) DeleteSelected();
            // Ctrl+D duplicates the selection; this binding is fixed rather than configurable.
            if (Input.GetKeyDown(KeyCode.D) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                if (Selected != null) Duplicate(Selected);
            // The first Escape cancels a pending spawn, and the next one clears the selection.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (PendingSpawn != null) PendingSpawn = null;
                else Selected = null;
            }
        }

        /// <summary>
        /// Works in one of two modes: placing a pending spawn, or else gizmo dragging followed by
        /// click selection.
        /// </summary>
        private void HandleViewport(bool overUi)
        {
            Camera cam = GameCam;
            if (cam == null) return;

            if (PendingSpawn != null)
            {
                Gizmo.HandleInput(null, null, false);
                if (overUi) return;
                // A right click cancels placement.
                if (Input.GetMouseButtonDown(1)) { PendingSpawn = null; return; }
                if (Input.GetMouseButtonDown(0))
                {
                    SpawnDef def = PendingSpawn;
                    // Holding Shift keeps the spawn pending so more copies can be placed.
                    bool keep = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                    if (!keep) PendingSpawn = null;
                    SpawnAt(def, cam.ScreenPointToRay(Input.mousePosition));
                }
                return;
            }

            // When the gizmo takes the input, or the mouse is over the UI, no picking happens.
            if (Gizmo.HandleInput(cam, Selected, !overUi) || overUi) return;

            if (Input.GetMouseButtonDown(0))
            {
                Ray ray = cam.ScreenPointToRay(Input.mousePosition);
                StudioObject best = null;
                StudioObject bestActor = null;
                float bestDist = float.MaxValue;
                float bestActorDist = float.MaxValue;
                foreach (StudioObject o in Objects)
                {
                    if (!o.Alive) continue;
                    // The player's own actor can be picked only while the free camera is active.
                    if (o is CharacterActor ch && ch.IsPlayer && !Cam.Active) continue;
                    float d;
                    // Hits closer than 0.05 units are ignored.
                    if (!o.Raycast(ray, out d) || d <= 0.05f) continue;
                    if (o is CharacterActor)
                    {
                        if (d < bestActorDist) { bestActorDist = d; bestActor = o; }
                    }
                    else if (d < bestDist) { bestDist = d; best = o; }
                }
                // Characters are preferred when their hit is less than 2 units beyond the nearest
                // other object. For example, a prop at 5 and an actor at 6.5 picks the actor, but
                // an actor at 7.5 picks the prop; a click that hits nothing clears the selection.
                if (bestActor != null && bestActorDist < bestDist + 2f) Selected = bestActor;
                else Selected = best ?? bestActor;
            }
        }

        // -------- public helpers used by the UI --------------------------

        public void Register(StudioObject o, bool select = true)
        {
            if (o == null) return;
            // An object already in the list is not added twice.
            if (!Objects.Contains(o)) Objects.Add(o);
            if (select) Selected = o;
        }

        public void SpawnAt(SpawnDef def, Ray ray)
        {
            Camera cam = GameCam;
            Vector3 point;
            RaycastHit hit;
            // A miss within 3000 units puts the object 6 units along the ray.
            if (Util.RaycastWorld(ray, 3000f, null, out hit)) point = hit.point;
            else point = ray.origin + ray.direction * 6f;

            // Face the camera.
            Vector3 face = cam != null ? cam.transform.position - point : Vector3.back;
            // Only yaw is kept, so spawned objects stand upright. With no camera the facing vector
            // is Vector3.back.
            face.y = 0f;
            // When the camera is almost straight above the point, the flat vector is near zero and
            // the identity rotation is used.
            Quaternion rot = face.sqrMagnitude > 0.001f ? Quaternion.LookRotation(face.normalized) : Quaternion.identity;
            StudioObject o = Spawner.Spawn(def, point, rot);
            Register(o, true);
        }

        public void SpawnInFrontOfCamera(SpawnDef def)
        {
            Camera cam = GameCam;
            if (cam == null) return;
            // The object lands on the first surface ahead of the camera, or 6 units in front of
            // it.
            SpawnAt(def, new Ray(cam.transform.position, cam.transform.forward));
        }

        public void DeleteSelected()
        {
            if (Selected == null || !Selected.CanDelete) return;
            StudioObject o = Selected;
            // The selection is cleared before the object is deleted.
            Selected = null;
            o.Delete();
            Objects.Remove(o);
        }

        public void DeleteAll()
        {
            // Iterates over a copy so that removing entries is allowed; objects that cannot be
            // deleted stay in the list.
            foreach (StudioObject o in Objects.ToList())
            {
                if (!o.CanDelete) continue;
                o.Delete();
                Objects.Remove(o);
            }
            Selected = null;
        }

        /// <summary>Recreate an object from saved data (also used by scene loading and Duplicate).</summary>
        public StudioObject Recreate(ObjData d)
        {
            SpawnType t;
            // An unknown or unparseable type is treated as NetProp and goes to the default branch.
            if (!Enum.TryParse(d.spawnType, out t)) t = SpawnType.NetProp;
            Vector3 pos = Util.V(d.pos);
            Quaternion rot = Util.Q(d.rot);
            StudioObject o = null;

            switch (t)
            {
                case SpawnType.Light:
                    // Lights and backdrops are built with fixed settings and the saved name;
                    // position and rotation are not passed here.
                    o = new LightObject(d.name, LightType.Point, Color.white, 3f, 10f, 45f);
                    break;
                case SpawnType.Backdrop:
                    o = new BackdropObject(d.name, Color.green, Util.V(d.scale));
                    break;
                case SpawnType.Character:
                case SpawnType.ScoutDouble:
                case SpawnType.ZombieScout:
                {
                    // The owner is the first player whose nickname matches the saved one,
                    // otherwise the local player.
                    Player owner = PhotonNetwork.PlayerList.FirstOrDefault(p => p.NickName == d.lookPlayer)
                                   ?? PhotonNetwork.LocalPlayer;
                    o = Spawner.SpawnCharacter(d.prefab, t, d.name, pos, rot, owner);
                    break;
                }
                case SpawnType.LocalProp:
                    // Local props cannot be rebuilt; null makes scene loading skip them and makes
                    // Duplicate show its toast.
                    return null;
                default:
                {
                    SpawnDef def = new SpawnDef { Name = d.name, Prefab = d.prefab, Type = t,
                        Category = d.kind == "Creature" ? "Creatures" : "Items" };
                    // Not dropped: the caller puts it at its saved place.
                    o = Spawner.Spawn(def, pos, rot, false);
                    break;
                }
            }

            // The object is registered without being selected.
            if (o != null) Register(o, false);
            return o;
        }

        public void Duplicate(StudioObject o)
        {
            // Dead objects and objects that cannot be deleted, such as the local player's actor,
            // are not duplicated.
            if (o == null || !o.Alive || !o.CanDelete) return;
            ObjData d = o.Save();
            // Offset sideways a touch so it doesn't overlap.
            Camera cam = GameCam;
            // The copy is placed 0.8 units to the camera's right, or along world +X when there is
            // no camera.
            Vector3 offset = cam != null ? cam.transform.right * 0.8f : Vector3.right * 0.8f;
            d.pos = Util.F(o.Position + offset);
            StudioObject copy = Recreate(d);
            if (copy == null)
            {
                Toast("This object can't be duplicated.");
                return;
            }
            // Characters get their saved data applied a few physics frames later.
            if (copy is CharacterActor)
                StartCoroutine(LoadLater(copy, d));
            else
                copy.Load(d);
            // The copy becomes the selection, and the original stays in place.
            Selected = copy;
        }

        private IEnumerator LoadLater(StudioObject o, ObjData d)
        {
            // Uses the same eight fixed-update delay as SceneIO.ApplyLater.
            for (int i = 0; i < 8; i++) yield return new WaitForFixedUpdate();
            if (o.Alive) o.Load(d);
        }

        /// <summary>
        /// The local player's actor is never frozen or unfrozen here.
        /// </summary>
        public void PoseAll(bool freeze)
        {
            foreach (StudioObject o in Objects)
            {
                if (!o.CanFreeze) continue;
                if (o is CharacterActor ch && ch.IsPlayer) continue;
                o.SetFrozen(freeze);
            }
        }

        // -------- scene capture ------------------------------------------

        public IEnumerator RecordRoutine()
        {
            // A path needs at least two keys.
            if (Cam.Path.Count < 2)
            {
                Toast("Make a camera path first (Camera tab).");
                yield break;
            }
            SetFreecam(true);
            // The camera jumps to the first key before the countdown starts.
            Cam.GoTo(Cam.Path[0], true);
            _recording = true;
            CountdownLeft = 3f;
            // Counts down three seconds in unscaled time, yielding before each decrement.
            while (CountdownLeft > 0f)
            {
                yield return null;
                CountdownLeft -= Time.unscaledDeltaTime;
            }
            // Clamped to zero; clean view and playback then start in this same frame.
            CountdownLeft = 0f;
            SetCleanView(true);
            Cam.PlayPath();
        }

        // -------- rendering ----------------------------------------------

        private void OnGUI()
        {
            // Styles are prepared before anything is drawn.
            Ui.EnsureStyles();

            // While the screenshot is being captured the
            // thumbnail frame and guides must not appear in the picture.
            if (Capture.Capturing)
            {
                Capture.DrawOverlays(false);
                return;
            }

            Capture.DrawOverlays(Capture.Guides);

            bool drawEditorOverlays = EditorOpen && !CleanView;
            // Viewport drawing happens only on Repaint events, not on layout or input events.
            if (drawEditorOverlays && Event.current.type == EventType.Repaint)
                RenderViewport();

            if (drawEditorOverlays)
                Ui.Draw();
            else if (Cam.Active && !CleanView)
                Ui.DrawFreecamBadge();

            if (CountdownLeft > 0f)
                Ui.DrawCountdown(CountdownLeft);

            // In clean view, toasts appear only during the countdown.
            if (!CleanView || CountdownLeft > 0f)
                DrawToasts();
        }

        private void RenderViewport()
        {
            Camera cam = GameCam;
            if (cam == null) return;

            // The finally block makes sure every Begin is matched by an End.
            Draw.Begin();
            try
            {
                foreach (StudioObject o in Objects)
                {
                    // The selected object gets the gizmo instead of a dot; dots are drawn only
                    // within 120 units.
                    if (!o.Alive || o == Selected) continue;
                    if (o is CharacterActor ch && ch.IsPlayer && !Cam.Active) continue;
                    Vector2 sp;
                    if (!Draw.ToScreen(cam, o.Position, out sp)) continue;
                    if (Vector3.Distance(cam.transform.position, o.Position) >= 120f) continue;
                    // Lights are yellow, frozen objects blue and everything else white.
                    Color c = o is LightObject ? new Color(1f, 0.9f, 0.4f, 0.9f)
                        : o.Frozen ? new Color(0.4f, 0.8f, 1f, 0.8f)
                        : new Color(1f, 1f, 1f, 0.6f);
                    Draw.Circle(sp, 6f, 2f, c, 12);
                }

                Cam.RenderPath(cam);

                // The gizmo is hidden while a spawn is pending.
                if (Selected != null && PendingSpawn == null)
                    Gizmo.Render(cam, Selected);
            }
            finally { Draw.End(); }

            // Name tags.
            foreach (StudioObject o in Objects)
            {
                if (!o.Alive) continue;
                if (o is CharacterActor ch && ch.IsPlayer && !Cam.Active) continue;
                Vector2 sp;
                if (!Draw.ToScreen(cam, o.Position, out sp)) continue;
                // Name tags use a tighter range of 60 units than the dots.
                if (Vector3.Distance(cam.transform.position, o.Position) > 60f) continue;
                // The y value is flipped into GUI coordinates, which grow downward.
                Vector2 g = new Vector2(sp.x, Screen.height - sp.y);
                GUI.Label(new Rect(g.x + 9f, g.y - 9f, 220f, 20f), o.Name,
                    o == Selected ? Ui.SelectedLabel : Ui.SmallLabel);
            }
        }

        private void DrawToasts()
        {
            float now = Time.unscaledTime;
            // Expired toasts are removed only when they are drawn.
            _toasts.RemoveAll(t => t.Value < now);
            float y = Screen.height - 60;
            // The newest toast sits lowest, and older ones stack 30 px above it.
            for (int i = _toasts.Count - 1; i >= 0; i--)
            {
                Rect r = new Rect(Screen.width * 0.5f - 260, y, 520, 26);
                Draw.GuiRect(r, new Color(0f, 0f, 0f, 0.7f));
                GUI.Label(r, _toasts[i].Key, Ui.CenterLabel);
                y -= 30f;
            }
        }

        private void OnDestroy()
        {
            // Restores the game's time scale when the studio is destroyed.
            Env.ResetTimeScale();
        }
    }
}
