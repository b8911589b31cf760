// Stand-in for the game's content and the run it starts (a plain stand-in, not the game): the
// prefabs the game keeps in Resources, and the world a run begins with. Art is a blank
// placeholder: unit-cube renderers and blank textures.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

/// <summary>
/// Builds a run's world in a fixed order: MakeArt fills the static textures and animator
/// controllers, RegisterPrefabs maps resource paths to factories that build bodies, zombies,
/// creatures and props out of cubes, and Start then lays out the scene and spawns the local
/// character. MakeArt must run first, since Body falls back to the scout controller. The item
/// database loads each item by its path, so it needs the item factories already registered. Layout
/// lists every parent before its children, so each part can find its parent when it is joined.
/// </summary>
public static class GameRun
{
    private static readonly (BodypartType type, BodypartType? parent, Vector3 pos, Vector3 size)[] Layout =
    {
        (BodypartType.Hip, null, new Vector3(0f, 0.9f, 0f), new Vector3(0.32f, 0.2f, 0.2f)),
        (BodypartType.Torso, BodypartType.Hip, new Vector3(0f, 1.2f, 0f), new Vector3(0.36f, 0.4f, 0.22f)),
        (BodypartType.Head, BodypartType.Torso, new Vector3(0f, 1.6f, 0f), new Vector3(0.3f, 0.3f, 0.3f)),
        (BodypartType.Jaw, BodypartType.Head, new Vector3(0f, 1.47f, 0.05f), new Vector3(0.2f, 0.08f, 0.15f)),
        (BodypartType.Arm_L, BodypartType.Torso, new Vector3(-0.26f, 1.3f, 0f), new Vector3(0.12f, 0.3f, 0.12f)),
        (BodypartType.Elbow_L, BodypartType.Arm_L, new Vector3(-0.26f, 1.02f, 0f), new Vector3(0.1f, 0.26f, 0.1f)),
        (BodypartType.Hand_L, BodypartType.Elbow_L, new Vector3(-0.26f, 0.82f, 0f), new Vector3(0.1f, 0.12f, 0.1f)),
        (BodypartType.Arm_R, BodypartType.Torso, new Vector3(0.26f, 1.3f, 0f), new Vector3(0.12f, 0.3f, 0.12f)),
        (BodypartType.Elbow_R, BodypartType.Arm_R, new Vector3(0.26f, 1.02f, 0f), new Vector3(0.1f, 0.26f, 0.1f)),
        (BodypartType.Hand_R, BodypartType.Elbow_R, new Vector3(0.26f, 0.82f, 0f), new Vector3(0.1f, 0.12f, 0.1f)),
        (BodypartType.Leg_L, BodypartType.Hip, new Vector3(-0.1f, 0.62f, 0f), new Vector3(0.14f, 0.36f, 0.14f)),
        (BodypartType.Knee_L, BodypartType.Leg_L, new Vector3(-0.1f, 0.3f, 0f), new Vector3(0.12f, 0.32f, 0.12f)),
        (BodypartType.Feet_L, BodypartType.Knee_L, new Vector3(-0.1f, 0.06f, 0.05f), new Vector3(0.12f, 0.1f, 0.24f)),
        (BodypartType.Leg_R, BodypartType.Hip, new Vector3(0.1f, 0.62f, 0f), new Vector3(0.14f, 0.36f, 0.14f)),
        (BodypartType.Knee_R, BodypartType.Leg_R, new Vector3(0.1f, 0.3f, 0f), new Vector3(0.12f, 0.32f, 0.12f)),
        (BodypartType.Feet_R, BodypartType.Knee_R, new Vector3(0.1f, 0.06f, 0.05f), new Vector3(0.12f, 0.1f, 0.24f)),
        (BodypartType.Tail, BodypartType.Hip, new Vector3(0f, 0.9f, -0.15f), new Vector3(0.08f, 0.08f, 0.2f)),
    };

    private static readonly (string name, string uiName)[] Items =
        { ("Lantern", "Lantern"), ("Flare", "Signal Flare"), ("RopeSpool", "Rope"), ("Compass", "Compass") };

    private static Texture2D _defaultEyes, _passedOutEyes, _deadEyes, _zombieEyes;
    private static Texture[] _mouths;
    private static RuntimeAnimatorController _scout, _mushroom, _scoutmaster, _frog;

    private static Texture2D Tex(string name) => new Texture2D(4, 4) { name = name };

    private static Material Mat(Color c) => new Material(Shader.Find("Standard")) { color = c };

    private static AnimationClip Clip(string name, float length, params (string part, float t, Vector3 euler)[] keys)
    {
        var clip = new AnimationClip { name = name, length = length };
        foreach (var k in keys) clip.AddKey(k.part, k.t, Quaternion.Euler(k.euler));
        return clip;
    }

    /// <summary>A body clip keys every part; those it doesn't move stay straight on the rig.</summary>
    private static AnimationClip BodyClip(string name, float length, params (string part, float t, Vector3 euler)[] keys) =>
        Clip(name, length, keys.Concat(Layout.Select(l => l.type.ToString()).Where(p => keys.All(k => k.part != p))
            .Select(p => (p, 0f, Vector3.zero))).ToArray());

    private static RuntimeAnimatorController Controller(params AnimationClip[] clips) =>
        new RuntimeAnimatorController { name = "Controller", animationClips = clips };

    private static void MakeArt()
    {
        _defaultEyes = Tex("Eyes_Default");
        _passedOutEyes = Tex("Eyes_PassedOut");
        _deadEyes = Tex("Eyes_Dead");
        _zombieEyes = Tex("Eyes_Zombie");
        _mouths = new Texture[] { Tex("Mouth_A"), Tex("Mouth_O"), Tex("Mouth_E") };
        _scout = Controller(
            BodyClip("A_Scout_Idle", 2f, ("Torso", 0f, Vector3.zero), ("Torso", 1f, new Vector3(3f, 0f, 0f)), ("Torso", 2f, Vector3.zero),
                ("Head", 0f, Vector3.zero), ("Head", 1f, new Vector3(-4f, 0f, 0f)), ("Head", 2f, Vector3.zero)),
            BodyClip("Climb_Idle", 1f, ("Arm_L", 0f, new Vector3(0f, 0f, -160f)), ("Arm_R", 0f, new Vector3(0f, 0f, 160f))),
            BodyClip("A_Scout_Walk", 1f, ("Leg_L", 0f, new Vector3(30f, 0f, 0f)), ("Leg_L", 0.5f, new Vector3(-30f, 0f, 0f)), ("Leg_L", 1f, new Vector3(30f, 0f, 0f)),
                ("Leg_R", 0f, new Vector3(-30f, 0f, 0f)), ("Leg_R", 0.5f, new Vector3(30f, 0f, 0f)), ("Leg_R", 1f, new Vector3(-30f, 0f, 0f))),
            BodyClip("A_Scout_Emote_Wave", 1.5f, ("Arm_R", 0f, new Vector3(0f, 0f, 150f)),
                ("Elbow_R", 0f, new Vector3(0f, 0f, 20f)), ("Elbow_R", 0.75f, new Vector3(0f, 0f, -20f)), ("Elbow_R", 1.5f, new Vector3(0f, 0f, 20f))),
            BodyClip("A_Scout_Emote_Dance", 2f, ("Hip", 0f, new Vector3(0f, -20f, 0f)), ("Hip", 1f, new Vector3(0f, 20f, 0f)), ("Hip", 2f, new Vector3(0f, -20f, 0f)),
                ("Arm_L", 0f, new Vector3(0f, 0f, -90f)), ("Arm_R", 0f, new Vector3(0f, 0f, 90f))));
        _mushroom = Controller(
            BodyClip("A_Mushroom_Shamble", 1.2f, ("Torso", 0f, new Vector3(20f, 0f, 0f)), ("Arm_L", 0f, new Vector3(-80f, 0f, 0f)), ("Arm_R", 0f, new Vector3(-80f, 0f, 0f))),
            BodyClip("A_Mushroom_Idle", 2f, ("Head", 0f, new Vector3(15f, 0f, 10f))));
        _scoutmaster = Controller(
            BodyClip("A_Scoutmaster_Stand", 1f, ("Head", 0f, new Vector3(-5f, 0f, 0f))),
            BodyClip("A_Scoutmaster_Point", 1f, ("Arm_R", 0f, new Vector3(-90f, 0f, 0f))));
        _frog = Controller(
            Clip("Frog_Idle", 1f, ("Body", 0f, Vector3.zero), ("Body", 1f, new Vector3(5f, 0f, 0f))),
            Clip("Frog_Hop", 0.6f, ("Body", 0f, new Vector3(-20f, 0f, 0f)), ("Body", 0.6f, Vector3.zero)));
    }

    /// <summary>A child with a unit-cube renderer of that size.</summary>
    private static GameObject Shape(GameObject parent, string name, Vector3 localPos, Vector3 size, Color c)
    {
        GameObject go = Child(parent, name);
        go.transform.localPosition = localPos;
        go.transform.localScale = size;
        go.AddComponent<MeshRenderer>().sharedMaterial = Mat(c);
        return go;
    }

    /// <summary>A character's body: seventeen parts on a rig, each joined to its parent where the standing layout puts it.</summary>
    private static GameObject Body(string name, bool bot, RuntimeAnimatorController controller = null)
    {
        var root = new GameObject(name);
        root.AddComponent<PhotonView>();
        var ch = root.AddComponent<Character>();
        ch.isBot = bot;
        var animator = root.AddComponent<Animator>();
        animator.runtimeAnimatorController = controller ?? _scout;
        var animations = root.AddComponent<CharacterAnimations>();
        animations.character = ch;
        var ragdoll = root.AddComponent<CharacterRagdoll>();
        ragdoll.character = ch;
        var cust = root.AddComponent<CharacterCustomization>();
        cust.passedOutEyes = _passedOutEyes;
        cust.deadEyes = _deadEyes;
        var afflictions = root.AddComponent<CharacterAfflictions>();
        afflictions.character = ch;
        var rig = new GameObject("Rig");
        rig.transform.SetParent(root.transform, false);
        ch.refs = new CharacterRefs { customization = cust, ragdoll = ragdoll, animator = animator, animations = animations, afflictions = afflictions, rigCreator = rig.transform };

        var parts = new Dictionary<BodypartType, Bodypart>();
        foreach (var (type, parent, pos, size) in Layout)
        {
            GameObject go = Shape(rig, type.ToString(), pos, size, new Color(0.9f, 0.75f, 0.6f));
            go.AddComponent<BoxCollider>();
            var bp = go.AddComponent<Bodypart>();
            bp.character = ch;
            bp.partType = type;
            bp.Rig = go.AddComponent<Rigidbody>();
            if (parent.HasValue)
            {
                Bodypart p = parts[parent.Value];
                bp.jointParent = p;
                bp.joint = go.AddComponent<Joint>();
                bp.joint.connectedBody = p.Rig;
                // The joint sits at the part's centre, given in the parent's own (scaled) frame.
                Vector3 off = pos - p.transform.localPosition, ps = p.transform.localScale;
                bp.joint.connectedAnchor = new Vector3(off.x / ps.x, off.y / ps.y, off.z / ps.z);
            }
            parts[type] = bp;
            ragdoll.partList.Add(bp);
            ragdoll.rigidbodies.Add(bp.Rig);
        }

        GameObject head = parts[BodypartType.Head].gameObject;
        cust.refs.EyeRenderers = new[] { -0.25f, 0.25f }.Select(x =>
        {
            Renderer r = Shape(head, x < 0f ? "Eye_L" : "Eye_R", new Vector3(x, 0.1f, 0.5f), new Vector3(0.2f, 0.2f, 0.05f), Color.white).GetComponent<Renderer>();
            r.sharedMaterial.SetTexture(CharacterCustomization.MainTex, _defaultEyes);
            return r;
        }).ToArray();
        var mouth = root.AddComponent<AnimatedMouth>();
        mouth.mouthTextures = _mouths;
        mouth.mouthRenderer = Shape(parts[BodypartType.Jaw].gameObject, "Mouth", new Vector3(0f, 0f, 0.5f), new Vector3(0.6f, 0.4f, 0.1f), Color.black).GetComponent<Renderer>();
        mouth.mouthRenderer.sharedMaterial.SetInt("_UseTalkSprites", 0);
        return root;
    }

    private static GameObject Zombie(string name)
    {
        GameObject root = Body(name, true);
        var z = root.AddComponent<MushroomZombie>();
        z.zombieEyeTexture = _zombieEyes;
        z.animatorMushroomMan = _mushroom;
        GameObject head = root.GetComponentsInChildren<Bodypart>(true).First(p => p.partType == BodypartType.Head).gameObject;
        z.mushroomVisuals.Add(Shape(head, "Mushroom", new Vector3(0.3f, 0.6f, 0f), Vector3.one, new Color(0.8f, 0.3f, 0.2f)));
        z.mushroomVisuals.Add(Shape(head, "Mushroom", new Vector3(-0.3f, 0.5f, 0.2f), Vector3.one, new Color(0.8f, 0.3f, 0.2f)));
        z.biteColliderObject = new GameObject("BiteCollider");
        z.biteColliderObject.transform.SetParent(head.transform, false);
        z.biteColliderObject.AddComponent<BoxCollider>();
        z.biteColliderObject.SetActive(false);
        return root;
    }

    /// <summary>A network prop: a body of that size standing on its origin.</summary>
    private static GameObject Prop(string name, Vector3 size, Color c)
    {
        var go = new GameObject(name);
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>();
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        box.size = size;
        Shape(go, "Body", box.center, size, c);
        return go;
    }

    private static GameObject Creature(string name, Vector3 size, Color c, float speed)
    {
        GameObject go = Prop(name, size, c);
        go.AddComponent<Critter>().speed = speed;
        return go;
    }

    private static void RegisterPrefabs()
    {
        Resources.Register("Character", () =>
        {
            GameObject go = Body("Character", false);
            go.AddComponent<CharacterInput>();
            go.AddComponent<Zorro.Core.Player>();
            return go;
        });
        Resources.Register("MushroomZombie", () => Zombie("MushroomZombie"));
        Resources.Register("MushroomZombie_Player", () => Zombie("MushroomZombie_Player"));
        Resources.Register("Character_Scoutmaster", () =>
        {
            GameObject go = Body("Character_Scoutmaster", true, _scoutmaster);
            // This rig lists its parts from the extremities in.
            go.GetComponent<CharacterRagdoll>().partList.Reverse();
            go.AddComponent<Scoutmaster>();
            go.AddComponent<Bot>();
            go.AddComponent<BotToCharacterTranslator>();
            return go;
        });
        Resources.Register("PlayerGhost", () =>
        {
            var go = new GameObject("PlayerGhost");
            go.AddComponent<PhotonView>();
            go.AddComponent<PlayerGhost>();
            return go;
        });
        Resources.Register("Skeleton", () =>
        {
            var go = new GameObject("Skeleton");
            go.AddComponent<Skelleton>();
            foreach (var (type, _, pos, size) in Layout) Shape(go, type.ToString(), pos, size * 0.6f, new Color(0.95f, 0.93f, 0.85f));
            return go;
        });
        Resources.Register("0_Items/Beetle", () => Creature("Beetle", new Vector3(0.3f, 0.15f, 0.4f), new Color(0.1f, 0.3f, 0.1f), 0.3f));
        Resources.Register("0_Items/Scorpion", () => Creature("Scorpion", new Vector3(0.4f, 0.15f, 0.5f), new Color(0.5f, 0.3f, 0.1f), 0.4f));
        Resources.Register("0_Items/Frog", () =>
        {
            GameObject go = Creature("Frog", new Vector3(0.25f, 0.2f, 0.3f), new Color(0.2f, 0.7f, 0.2f), 0.2f);
            go.AddComponent<Animator>().runtimeAnimatorController = _frog;
            return go;
        });
        Resources.Register("BeeSwarm", () =>
        {
            GameObject go = Creature("BeeSwarm", new Vector3(1f, 1f, 1f), new Color(0.9f, 0.8f, 0.1f), 0.6f);
            var bees = new GameObject("Bees");
            bees.transform.SetParent(go.transform, false);
            bees.AddComponent<ParticleSystem>();
            bees.AddComponent<ParticleSystemRenderer>();
            return go;
        });
        Resources.Register("GhostBall", () => Creature("GhostBall", new Vector3(0.8f, 0.8f, 0.8f), new Color(0.3f, 0.2f, 0.4f), 0.8f));
        Resources.Register("Tornado", () => Creature("Tornado", new Vector3(3f, 12f, 3f), new Color(0.6f, 0.6f, 0.6f), 2f));
        foreach (var (itemName, uiName) in Items)
            Resources.Register("0_Items/" + itemName, () =>
            {
                GameObject go = Prop(itemName, new Vector3(0.2f, 0.3f, 0.2f), new Color(0.7f, 0.6f, 0.4f));
                go.AddComponent<Item>().UIData.itemName = uiName;
                return go;
            });
        Resources.Register("Campfire", () => Prop("Campfire", new Vector3(1f, 0.4f, 1f), new Color(0.4f, 0.25f, 0.1f)));
    }

    private static DayNightProfile Profile(string name, Color sun, float intensity, float shadows)
    {
        var p = ScriptableObject.CreateInstance<DayNightProfile>();
        p.name = name;
        p.sunColor = sun;
        p.sunIntensity = intensity;
        p.shadowStrength = shadows;
        return p;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static void Zone(GameObject biome, string name, Bounds bounds, StormType storm)
    {
        GameObject go = Child(biome, name);
        go.transform.position = bounds.center;
        var zone = go.AddComponent<WindChillZone>();
        zone.windZoneBounds = bounds;
        var visual = Child(go, "Storm").AddComponent<StormVisual>();
        visual.stormType = storm;
        visual.zone = zone;
    }

    /// <summary>The world a run starts in, with the local player's character standing at the origin.</summary>
    public static void Start(bool inAirport)
    {
        MakeArt();
        RegisterPrefabs();
        SceneManager.activeSceneName = inAirport ? "Airport" : "Island";

        GameObject ground = Shape(null, "Ground", new Vector3(0f, -0.5f, 0f), new Vector3(4000f, 1f, 4000f), new Color(0.4f, 0.5f, 0.3f));
        ground.AddComponent<BoxCollider>();

        GameObject gui = Child(null, "GUI");
        gui.AddComponent<Canvas>();
        Child(gui, "HUD").AddComponent<Canvas>();
        GameObject pause = Child(null, "PauseMenu");
        pause.AddComponent<Canvas>();
        pause.SetActive(false);
        var utils = Child(null, "GameUtils").AddComponent<GameUtils>();
        utils.m_inAirport = inAirport;
        utils.pauseMenu = pause;
        Child(null, "CursorHandler").AddComponent<CursorHandler>();

        GameObject cam = Child(null, "MainCamera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
        // The game's volumes sit on layers 3 and 4, not on the default layer.
        cam.AddComponent<UniversalAdditionalCameraData>().volumeLayerMask = new LayerMask { value = (1 << 3) | (1 << 4) };
        cam.AddComponent<MainCamera>();
        cam.AddComponent<MainCameraMovement>();

        GameObject dayNight = Child(null, "DayNight");
        GameObject earth = Child(dayNight, "Earth");
        var sun = Child(earth, "Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        GameObject moonGo = Child(earth, "Moon");
        moonGo.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
        var moon = moonGo.AddComponent<Light>();
        moon.type = LightType.Directional;
        var manager = dayNight.AddComponent<DayNightManager>();
        manager.earth = earth;
        manager.sun = sun;
        manager.moon = moon;
        manager.newProfile = Profile("Shore", new Color(1f, 0.95f, 0.85f), 1.2f, 0.8f);
        Profile("Jungle", new Color(0.95f, 1f, 0.8f), 1f, 0.6f);
        Profile("Snow", new Color(0.85f, 0.9f, 1f), 1.4f, 0.9f);
        Profile("Desert", new Color(1f, 0.8f, 0.6f), 1.6f, 1f);

        Child(null, "Fog").AddComponent<Fog>();
        Child(null, "FogSphere").AddComponent<FogSphere>();
        GameObject oldFog = Child(null, "FogSphere (old)");
        oldFog.AddComponent<FogSphere>();
        oldFog.SetActive(false);

        Zone(Child(null, "Biome_Shore"), "WindZone", new Bounds(Vector3.zero, new Vector3(200f, 100f, 200f)), StormType.Rain);
        GameObject peak = Child(null, "Biome_Peak");
        Zone(peak, "SnowZone", new Bounds(new Vector3(0f, 0f, 1500f), new Vector3(300f, 200f, 300f)), StormType.Snow);
        peak.SetActive(false);

        var customization = Child(null, "Customization").AddComponent<Customization>();
        customization.eyes = new[] { "Eyes_Round", "Eyes_Sleepy", "Eyes_Star" }.Select(n => new EyeOption { texture = Tex(n) }).ToArray();
        var db = ScriptableObject.CreateInstance<ItemDatabase>();
        db.name = "ItemDatabase";
        db.Objects = Items.Select(i => Resources.Load<GameObject>("0_Items/" + i.name).GetComponent<Item>()).ToList();
        ItemDatabase.Instance = db;
        GameHandler.RegisterService(new PersistentPlayerDataService());

        Character me = PhotonNetwork.Instantiate("Character", Vector3.zero, Quaternion.identity, 0).GetComponent<Character>();
        // The player starts looking a little down the way ahead.
        me.data.lookValues = new Vector2(0f, -15f);
        me.RecalculateLookDirections();
    }
}
