/*
 * Builds the list of spawnable things and turns a chosen entry into a studio object. Catalog fills
 * All with fixed actors, creatures, lights and backdrops at type load, then adds game items when
 * the Items tab is first listed and prefabs found by a resource scan. Spawner takes a SpawnDef:
 * lights and backdrops are made locally, while characters and props go through Photon network
 * instantiation, which needs an open room. Characters then get their AI switched off and are
 * finished by a coroutine a few frames later, and props are frozen and dropped to the ground on
 * the next frame.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace ThumbnailStudio
{
    public enum SpawnType { Character, Light, Backdrop, NetProp, Item, ScoutDouble, ZombieScout, LocalProp }

    public class SpawnDef
    {
        public string Name;
        public string Prefab;          // resources path ("0_Items/X" or character prefab)
        public string Category;
        public string Note;
        public SpawnType Type;
        /// <summary>
        /// Lights and backdrops have no prefab and count as available at once; for the rest, the
        /// Resources lookup runs on first read and its result is kept in _available, so a missing
        /// prefab stays unavailable even if it appears later.
        /// </summary>
        public bool Available => Type == SpawnType.Light || Type == SpawnType.Backdrop ||
                                 (_available ??= Resources.Load<GameObject>(Prefab) != null);
        bool? _available;
        // light/backdrop params
        public Color Color = Color.white;
        public float Intensity = 3f, Range = 10f, Angle = 50f;
        public Vector3 Size = new Vector3(10, 6, 0.1f);
        public LightType LightType;
    }

    public static class Catalog
    {
        /// <summary>
        /// Only some categories are filled up front; Items comes from EnsureItems and Scanned from
        /// ScanResources.
        /// </summary>
        public static readonly string[] Categories = { "Actors", "Creatures", "Items", "Lights", "Backdrops", "Scanned" };
        public static readonly List<SpawnDef> All = new();
        /// <summary>
        /// Set only once the item database is actually readable, so calls made before the game has
        /// filled it return early and try again on the next call.
        /// </summary>
        static bool _itemsLoaded;

        // zombie eye texture comes off the MushroomZombie prefab
        static Texture _zombieEyes;
        public static Texture ZombieEyeTexture
        {
            get
            {
                // A null result is not cached, so a failed load is tried again on the next read.
                if (_zombieEyes) return _zombieEyes;
                var z = Resources.Load<GameObject>("MushroomZombie");
                if (z)
                {
                    var mz = z.GetComponent<MushroomZombie>();
                    if (mz) _zombieEyes = mz.zombieEyeTexture;
                }
                return _zombieEyes;
            }
        }

        static Catalog()
        {
            Add("Actors", "Mushroom Zombie", "MushroomZombie", SpawnType.Character, "The zombie that sleeps in the jungle. Posable.");
            Add("Actors", "Zombified Scout", "MushroomZombie_Player", SpawnType.ZombieScout, "A scout turned zombie, wearing a player's cosmetics.");
            Add("Actors", "Scout Double", "MushroomZombie_Player", SpawnType.ScoutDouble, "A clean posable copy of a player (no mushrooms, normal eyes).");
            Add("Actors", "Scoutmaster", "Character_Scoutmaster", SpawnType.Character, "The Scoutmaster. Posable.");

            // Creatures are network props; those with a "0_Items/" path share the item folder,
            // which keeps them out of the Items list later because EnsureItems skips paths already
            // present.
            Add("Creatures", "Beetle", "0_Items/Beetle", SpawnType.NetProp);
            Add("Creatures", "Scorpion", "0_Items/Scorpion", SpawnType.NetProp);
            Add("Creatures", "Frog", "0_Items/Frog", SpawnType.NetProp);
            Add("Creatures", "Bee Swarm", "BeeSwarm", SpawnType.NetProp);
            Add("Creatures", "Gloom Ghost", "GhostBall", SpawnType.NetProp);
            Add("Creatures", "Tornado", "Tornado", SpawnType.NetProp);

            // Lights and backdrops carry no Prefab, so Prefab is null for them and they are built
            // from the colour, intensity, range, angle and size fields instead.
            All.Add(new SpawnDef { Category = "Lights", Name = "Key Light (spot)", Type = SpawnType.Light, LightType = LightType.Spot, Color = new Color(1f, 0.95f, 0.88f), Intensity = 8, Range = 15, Angle = 45 });
            All.Add(new SpawnDef { Category = "Lights", Name = "Rim Light (cool)", Type = SpawnType.Light, LightType = LightType.Spot, Color = new Color(0.55f, 0.75f, 1f), Intensity = 12, Range = 12, Angle = 35 });
            All.Add(new SpawnDef { Category = "Lights", Name = "Warm Fill (point)", Type = SpawnType.Light, LightType = LightType.Point, Color = new Color(1f, 0.65f, 0.35f), Intensity = 4, Range = 8 });
            All.Add(new SpawnDef { Category = "Lights", Name = "Spooky Green (point)", Type = SpawnType.Light, LightType = LightType.Point, Color = new Color(0.4f, 1f, 0.45f), Intensity = 5, Range = 8 });
            All.Add(new SpawnDef { Category = "Lights", Name = "Danger Red (point)", Type = SpawnType.Light, LightType = LightType.Point, Color = new Color(1f, 0.15f, 0.1f), Intensity = 6, Range = 8 });
            All.Add(new SpawnDef { Category = "Lights", Name = "White Point", Type = SpawnType.Light, LightType = LightType.Point, Color = Color.white, Intensity = 4, Range = 10 });

            // Size is width, height, depth in metres; Spawn raises each backdrop by half its
            // height so it stands on the ground, e.g. 7 m walls are centred 3.5 m up.
            All.Add(new SpawnDef { Category = "Backdrops", Name = "Green Screen", Type = SpawnType.Backdrop, Color = new Color(0, 0.85f, 0.2f), Size = new Vector3(12, 7, 0.05f) });
            All.Add(new SpawnDef { Category = "Backdrops", Name = "Blue Screen", Type = SpawnType.Backdrop, Color = new Color(0, 0.3f, 1f), Size = new Vector3(12, 7, 0.05f) });
            All.Add(new SpawnDef { Category = "Backdrops", Name = "Green Floor", Type = SpawnType.Backdrop, Color = new Color(0, 0.85f, 0.2f), Size = new Vector3(12, 0.05f, 12) });
            All.Add(new SpawnDef { Category = "Backdrops", Name = "Black Wall", Type = SpawnType.Backdrop, Color = Color.black, Size = new Vector3(12, 7, 0.05f) });
            All.Add(new SpawnDef { Category = "Backdrops", Name = "White Wall", Type = SpawnType.Backdrop, Color = Color.white, Size = new Vector3(12, 7, 0.05f) });
        }

        static void Add(string cat, string name, string prefab, SpawnType type, string note = null)
        {
            All.Add(new SpawnDef { Category = cat, Name = name, Prefab = prefab, Type = type, Note = note });
        }

        /// <summary>
        /// Asking for "Items" triggers the lazy database read first, so the first listing of that
        /// tab is what fills it.
        /// </summary>
        public static IEnumerable<SpawnDef> In(string category)
        {
            if (category == "Items") EnsureItems();
            return All.Where(d => d.Category == category);
        }

        // Pulled lazily on first open of the Items tab: the item database is
        // filled by the game's own initialization, which isn't guaranteed to
        // have run by the time a mod plugin's Awake executes.
        public static void EnsureItems()
        {
            if (_itemsLoaded) return;
            try
            {
                var db = SingletonAsset<ItemDatabase>.Instance;
                // Both checks return before the flag is set, leaving the load to be retried on a
                // later call.
                if (db == null || db.Objects == null) return;
                _itemsLoaded = true;
                // Seeds the duplicate check with every path already in the catalog, e.g.
                // "0_Items/Beetle" from Creatures, so such items are not listed twice.
                var seen = new HashSet<string>(All.Select(a => a.Prefab));
                foreach (var item in db.Objects.Where(i => i != null).OrderBy(i => DisplayName(i)))
                {
                    // Item prefabs are assumed to sit under the 0_Items resources folder by their
                    // object name, the same path Spawn later loads and network-instantiates.
                    string path = "0_Items/" + item.gameObject.name;
                    if (seen.Contains(path)) continue;
                    seen.Add(path);
                    All.Add(new SpawnDef { Category = "Items", Name = DisplayName(item), Prefab = path, Type = SpawnType.Item });
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Item database not ready: " + e.Message);
            }
        }

        /// <summary>
        /// Prefers the item's UI name and adds the object name when they differ, e.g. "Rope Spool"
        /// on object "RopeSpool" gives "Rope Spool  (RopeSpool)"; Spawn splits on the two-space
        /// parenthesis to get back "Rope Spool" for the prop's label.
        /// </summary>
        static string DisplayName(Item i)
        {
            string n = null;
            // Reading UIData may throw for some items; any exception leaves n null and falls back
            // to the object name.
            try { n = i.UIData?.itemName; } catch { }
            if (string.IsNullOrWhiteSpace(n)) n = i.gameObject.name;
            return n == i.gameObject.name ? n : $"{n}  ({i.gameObject.name})";
        }

        // Every network-spawnable Resources prefab the mod didn't already know:
        // covers the actors, creatures, and anything else in the game's pool.
        // Player bodies and ghosts are kept out.
        public static bool Scanned;
        /// <summary>
        /// Loads every GameObject under Resources and adds those with a PhotonView that pass
        /// IsSafePrefab and are not yet catalogued, returning how many were added; a repeat call
        /// only adds new ones.
        /// </summary>
        public static int ScanResources()
        {
            int added = 0;
            var seen = new HashSet<string>(All.Select(a => a.Prefab));
            foreach (var go in Resources.LoadAll<GameObject>(""))
            {
                if (!go || !go.GetComponent<PhotonView>()) continue;
                if (!Spawner.IsSafePrefab(go)) continue;
                string path = null;
                // A prefab is kept only if loading it back by bare name or by "0_Items/" plus name
                // yields this same object, so the stored path is one that Resources can resolve;
                // other locations are dropped.
                if (Resources.Load<GameObject>(go.name) == go) path = go.name;
                else if (Resources.Load<GameObject>("0_Items/" + go.name) == go) path = "0_Items/" + go.name;
                if (path == null || seen.Contains(path)) continue;
                seen.Add(path);
                // Character wins over Item when both components are present; everything else
                // becomes a network prop.
                var type = go.GetComponent<Character>() ? SpawnType.Character :
                           go.GetComponent<Item>() ? SpawnType.Item : SpawnType.NetProp;
                All.Add(new SpawnDef { Category = "Scanned", Name = go.name, Prefab = path, Type = type,
                    Note = type == SpawnType.Character ? "Character prefab" : null });
                added++;
            }
            Scanned = true;
            return added;
        }
    }

    public static class Spawner
    {
        // When set, new actors adopt this player's look (overridePhotonPlayer),
        // so zombies/doubles can dress as the player you're watching.
        public static Photon.Realtime.Player LookPlayer;

        /// <summary>
        /// Returns null without spawning when not in a Photon room, and turns any instantiate
        /// exception into a toast and a log entry, so callers only need a null check.
        /// </summary>
        static GameObject NetSpawn(string prefab, Vector3 pos, Quaternion rot)
        {
            if (!PhotonNetwork.InRoom)
            {
                Studio.Toast("Start or join a run first (objects are network-spawned).");
                return null;
            }
            try
            {
                return PhotonNetwork.Instantiate(prefab, pos, rot, 0);
            }
            catch (System.Exception e)
            {
                Studio.Toast("Could not spawn " + prefab + ": " + e.Message);
                Plugin.Log.LogError(e);
                return null;
            }
        }

        /// <summary>
        /// Dispatches on the entry's type: lights and backdrops are built locally, the three actor
        /// types go through SpawnCharacter, and all others are network props; a null return means
        /// nothing was spawned.
        /// </summary>
        public static StudioObject Spawn(SpawnDef def, Vector3 groundPos, Quaternion rot, bool drop = true)
        {
            switch (def.Type)
            {
                case SpawnType.Light:
                    var l = new LightObject(def.Name, def.LightType, def.Color, def.Intensity, def.Range, def.Angle);
                    // Lights go 1.6 m above the ground point and are pitched 20 degrees about
                    // their local x axis relative to the given rotation.
                    l.MoveTo(groundPos + Vector3.up * 1.6f, rot * Quaternion.Euler(20, 0, 0));
                    return l;
                case SpawnType.Backdrop:
                    var bd = new BackdropObject(def.Name, def.Color, def.Size);
                    bd.MoveTo(groundPos + Vector3.up * def.Size.y * 0.5f, rot);
                    return bd;
                case SpawnType.Character:
                case SpawnType.ScoutDouble:
                case SpawnType.ZombieScout:
                    // Actors dress as the watched player when one is set, otherwise as the local
                    // player.
                    return SpawnCharacter(def.Prefab, def.Type, def.Name, groundPos, rot, LookPlayer ?? PhotonNetwork.LocalPlayer);
                default:
                    if (!IsSafePrefab(Resources.Load<GameObject>(def.Prefab)))
                    {
                        Studio.Toast(def.Name + " can't be spawned safely.");
                        return null;
                    }
                    // Spawned 0.3 m up and frozen, then (a fresh spawn only) dropped to the ground a frame later.
                    var go = NetSpawn(def.Prefab, groundPos + Vector3.up * 0.3f, rot);
                    if (!go) return null;
                    // Category is checked before type, so a creature with an item path still
                    // counts as a creature, while scanned items become Item kind.
                    var kind = def.Category == "Creatures" ? ObjKind.Creature : def.Type == SpawnType.Item ? ObjKind.Item : ObjKind.Prop;
                    var po = new PropObject(go, kind, def.Prefab, def.Name.Split(new[] { "  (" }, System.StringSplitOptions.None)[0]) { SpawnType = def.Type };
                    // Freezing right after the network spawn keeps the prop hanging at the 0.3 m
                    // offset until DropNextFrame or the user moves it.
                    po.SetFrozen(true);
                    // physics settles over a frame or two before it can stick to the ground
                    if (drop) Studio.Instance.StartCoroutine(DropNextFrame(po));
                    return po;
            }
        }

        /// <summary>
        /// Waits one frame and skips the drop if the object was removed in the meantime.
        /// </summary>
        static System.Collections.IEnumerator DropNextFrame(StudioObject o)
        {
            yield return null;
            if (o.Alive) o.DropToGround();
        }

        // Player bodies (non-bot characters, players and ghosts) are never spawned.
        public static bool IsSafePrefab(GameObject prefab)
        {
            if (!prefab) return false;
            var ch = prefab.GetComponent<Character>();
            // Bot characters pass; any other character is treated as a player body and refused.
            if (ch && !ch.isBot) return false;
            if (prefab.GetComponent<Player>() || prefab.GetComponent<PlayerGhost>()) return false;
            return true;
        }

        /// <summary>
        /// Refuses player bodies, spawns 1.2 m above the ground, disables zombie, Scoutmaster and
        /// bot behaviours, applies the look player for doubles and zombie scouts, and returns a
        /// posed actor while FinishActor completes setup later.
        /// </summary>
        public static CharacterActor SpawnCharacter(string prefab, SpawnType type, string name, Vector3 groundPos, Quaternion rot, Photon.Realtime.Player look)
        {
            if (!IsSafePrefab(Resources.Load<GameObject>(prefab)))
            {
                Studio.Toast(prefab + " is a player body and can't be spawned (use Scout Double instead).");
                return null;
            }
            var go = NetSpawn(prefab, groundPos + Vector3.up * 1.2f, rot);
            if (!go) return null;
            var ch = go.GetComponent<Character>();
            if (!ch) { Studio.Toast(prefab + " is not a character; placed as a prop."); return null; }
            // Actor characters must never self-propel: zombie, Scoutmaster and
            // bot AI gets switched off.
            foreach (var b in go.GetComponents<Behaviour>())
                if (b is MushroomZombie || b is Scoutmaster || b is Bot) b.enabled = false;
            // doubles/zombies adopt a player's cosmetics during Init
            if (type == SpawnType.ScoutDouble || type == SpawnType.ZombieScout)
            {
                // Set before the actor is constructed so the look is in place when the character's
                // customization reads it.
                if (look != null) ch.refs.customization.overridePhotonPlayer = look;
            }
            var a = new CharacterActor(ch, false, type, prefab, name);
            if (look != null)
            {
                if (type == SpawnType.ScoutDouble || type == SpawnType.ZombieScout)
                {
                    a.LookPlayer = look.NickName;
                    // With a look player, e.g. nickname "Ava", a double is named "Ava (double)"
                    // and a zombie scout "Zombie Ava".
                    a.Name = type == SpawnType.ScoutDouble ? look.NickName + " (double)" : "Zombie " + look.NickName;
                }
            }
            if (type == SpawnType.ScoutDouble) a.Mushrooms = false;
            // Only when the actor reports itself a zombie; every such type except Scout Double
            // then gets isZombie set.
            if (a.Zombie) ch.isZombie = type != SpawnType.ScoutDouble;
            // Posed mode with the spawn rotation stored as the pose rotation, so the body holds
            // the facing it was placed with.
            a.SetMode(ActorMode.Posed);
            a.PoseRot = rot;
            // characters take a couple of frames to wire up; re-apply look & state once alive
            Studio.Instance.StartCoroutine(FinishActor(a, type, look));
            return a;
        }

        static System.Collections.IEnumerator FinishActor(CharacterActor a, SpawnType type, Photon.Realtime.Player look)
        {
            // Three frames plus two physics steps give the character time to wire up its
            // references before cosmetics and clips are touched.
            for (int i = 0; i < 3; i++) yield return null;
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            if (!a.Alive) yield break;
            if (type == SpawnType.ScoutDouble && look != null)
            {
                try
                {
                    var data = GameHandler.GetService<PersistentPlayerDataService>();
                    // Doubles have their cosmetics reapplied from the look player's saved data; a
                    // failure only logs a warning and the rest of the setup still runs.
                    a.Ch.refs.customization.OnPlayerDataChange(data.GetPlayerData(look));
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Could not restore cosmetics: " + e.Message); }
                // Cleared again after the cosmetics refresh so the double stays a plain scout.
                a.Ch.isZombie = false;
            }
            a.RefreshClips();
            // Falls back to the default idle clip only when no clip is set and the actor is not
            // driven by its animator.
            if (!a.Clip && !a.AnimatorMode) a.Clip = a.DefaultIdleClip();
            // let the physics objects catch up with the ground first
            yield return new WaitForFixedUpdate();
            // Checked for being alive again, since the actor may have been removed during the
            // extra physics step.
            if (a.Alive) a.DropToGround();
        }
    }
}
