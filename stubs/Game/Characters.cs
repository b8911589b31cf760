// Stand-in for the game's characters (a plain stand-in, not the game): a body of seventeen parts
// that stands, walks from its input or its AI, falls limp, and wears a player's look. Methods the
// plug-in patches are kept out of inlining and are called by the game loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum BodypartType { Hip, Torso, Arm_L, Arm_R, Head, Leg_L, Leg_R, Elbow_L, Elbow_R, Knee_L, Knee_R, Hand_L, Hand_R, Feet_L, Feet_R, Jaw, Tail }

public enum StatusType { Injury, Hunger, Cold, Poison }

public class CharacterRefs
{
    public CharacterCustomization customization;
    public CharacterRagdoll ragdoll;
    public Animator animator;
    public CharacterAnimations animations;
    public CharacterAfflictions afflictions;
    public Transform rigCreator;
}

public class CharacterData
{
    /// <summary>Yaw and pitch in degrees; a positive pitch looks up.</summary>
    public Vector2 lookValues;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public float fallSeconds;
    public bool passedOut;
    /// <summary>How many zombies are hunting this character.</summary>
    public int hunters;
}

public class Character : MonoBehaviour
{
    /// <summary>The hip stands this high over the ground.</summary>
    public const float HipHeight = 0.9f;

    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data = new CharacterData();
    public bool isBot;
    public bool isZombie;

    public Vector3 Center => GetBodypart(BodypartType.Hip).transform.position;

    private void Awake()
    {
        AllCharacters.Add(this);
        PhotonView view = GetComponent<PhotonView>();
        if (!isBot && view && view.IsMine) localCharacter = this;
        RecalculateLookDirections();
    }

    private void OnDestroy() => AllCharacters.Remove(this);

    public Bodypart GetBodypart(BodypartType type) => refs.ragdoll.partList.First(p => p.partType == type);

    public void RecalculateLookDirections()
    {
        data.lookDirection = Quaternion.Euler(-data.lookValues.y, data.lookValues.x, 0f) * Vector3.forward;
        data.lookDirection_Flat = Quaternion.Euler(0f, data.lookValues.x, 0f) * Vector3.forward;
    }

    /// <summary>The body goes limp for that long.</summary>
    public void Fall(float seconds, float screenShake)
    {
        data.fallSeconds = Mathf.Max(data.fallSeconds, seconds);
    }

    /// <summary>Turns toward the point and walks there, stopping a little short.</summary>
    public void WalkToward(Vector3 target, float speed)
    {
        Vector3 d = target - Center;
        d.y = 0f;
        if (d.magnitude < 1.5f || data.fallSeconds > 0f) return;
        data.lookValues.x = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        RecalculateLookDirections();
        refs.ragdoll.MoveAllRigsInDirection(d.normalized * speed * Time.deltaTime);
    }

    private void FixedUpdate()
    {
        if (data.fallSeconds > 0f)
        {
            data.fallSeconds = Mathf.Max(0f, data.fallSeconds - Time.deltaTime);
            // Getting up ends whatever the fall left moving.
            if (data.fallSeconds <= 0f) refs.ragdoll.HaltBodyVelocity(true);
            return;
        }
        CharacterInput input = GetComponent<CharacterInput>();
        if (input && input.movementInput.magnitude > 0.01f)
        {
            Vector3 move = new Vector3(input.movementInput.x, 0f, input.movementInput.y).normalized;
            refs.ragdoll.MoveAllRigsInDirection(Quaternion.Euler(0f, data.lookValues.x, 0f) * move * 3f * Time.deltaTime);
        }
        SetRotation();
    }

    /// <summary>
    /// The rig turns to the look direction where the body stands; its parts keep their places
    /// and the next layout lays them out facing that way.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetRotation()
    {
        List<Bodypart> parts = refs.ragdoll.partList;
        Vector3[] at = parts.Select(p => p.transform.position).ToArray();
        refs.rigCreator.SetPositionAndRotation(Center, Quaternion.LookRotation(data.lookDirection_Flat));
        for (int i = 0; i < parts.Count; i++) parts[i].transform.position = at[i];
    }

    /// <summary>The height of the ground under a point, not counting the body itself.</summary>
    public float GroundBelow(Vector3 p)
    {
        foreach (RaycastHit h in Physics.RaycastAll(new Ray(p + Vector3.up * 2f, Vector3.down), 100f))
            if (!h.transform.IsChildOf(transform)) return h.point.y;
        return 0f;
    }
}

public class Bodypart : MonoBehaviour
{
    public Character character;
    public Bodypart jointParent;
    public Joint joint;
    public BodypartType partType;
    public Rigidbody Rig;

    /// <summary>
    /// Holds the part to the standing layout: the hip over the ground, every other part where
    /// its joint meets its parent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Animate()
    {
        if (!jointParent || !joint)
        {
            Vector3 p = transform.position;
            transform.position = new Vector3(p.x, character.GroundBelow(p) + Character.HipHeight, p.z);
            return;
        }
        Transform t = jointParent.transform;
        transform.position = t.position + t.rotation * Vector3.Scale(joint.connectedAnchor, t.lossyScale)
            - transform.rotation * Vector3.Scale(joint.anchor, transform.lossyScale);
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public Character character;
    public List<Bodypart> partList = new List<Bodypart>();
    public List<Rigidbody> rigidbodies = new List<Rigidbody>();

    private static int Depth(Bodypart p) => p.jointParent ? Depth(p.jointParent) + 1 : 0;

    public void ToggleKinematic(bool kinematic)
    {
        foreach (Rigidbody rb in rigidbodies) rb.isKinematic = kinematic;
    }

    public void HaltBodyVelocity(bool includeAngular)
    {
        foreach (Rigidbody rb in rigidbodies)
        {
            rb.linearVelocity = Vector3.zero;
            if (includeAngular) rb.angularVelocity = Vector3.zero;
        }
    }

    public void MoveAllRigsInDirection(Vector3 delta)
    {
        foreach (Bodypart p in partList) p.transform.position += delta;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (character.data.fallSeconds <= 0f)
        {
            // Parents first, so each part meets where its parent now is.
            foreach (Bodypart p in partList.OrderBy(Depth)) p.Animate();
            return;
        }
        // Limp: loose parts fly with their velocity under gravity until the ground stops them.
        float dt = Time.deltaTime;
        foreach (Rigidbody rb in rigidbodies)
        {
            if (rb.isKinematic) continue;
            Vector3 v = rb.linearVelocity + Vector3.down * 9.81f * dt;
            Vector3 p = rb.position + v * dt;
            float ground = character.GroundBelow(p) + 0.1f;
            if (p.y < ground) { p.y = ground; v = Vector3.zero; }
            rb.linearVelocity = v;
            rb.position = p;
        }
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public Character character;
    private float? _forcedSpeed;

    public void ForceSpeed(float speed) => _forcedSpeed = speed;
    public void ResetForceSpeed() => _forcedSpeed = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Animator a = character.refs.animator;
        // The animator drives a live body; a held (kinematic) one only while its speed is forced.
        a.enabled = !character.refs.ragdoll.rigidbodies[0].isKinematic || _forcedSpeed.HasValue;
        a.speed = _forcedSpeed ?? 1f;
        CharacterInput input = character.GetComponent<CharacterInput>();
        a.SetBool("Is Grounded", character.data.fallSeconds <= 0f);
        a.SetFloat("Input X", input ? input.movementInput.x : 0f);
        a.SetFloat("Input Y", input ? input.movementInput.y : 0f);
        ConfigureIK();
    }

    /// <summary>The game's hook after each animation update; foot IK itself is not rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ConfigureIK() { }
}

public class InputAction
{
    private readonly KeyCode _key;

    public InputAction(KeyCode key) { _key = key; }

    public bool WasPressedThisFrame() => Input.GetKeyDown(_key);
}

public class CharacterInput : MonoBehaviour
{
    public static InputAction action_pause = new InputAction(KeyCode.Escape);

    public Vector2 movementInput;
    public bool pauseWasPressed;

    public void ResetInput()
    {
        movementInput = default;
        pauseWasPressed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Sample()
    {
        float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
        movementInput = new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S));
        pauseWasPressed = action_pause.WasPressedThisFrame();
    }

    private void Update()
    {
        Sample();
        if (pauseWasPressed && GameUtils.instance) GameUtils.instance.TogglePause();
    }
}

public class CustomizationRefs
{
    public Renderer[] EyeRenderers = new Renderer[0];
}

public class PlayerData
{
    public string nickName;
    public int hat;
}

public class CharacterCustomization : MonoBehaviour
{
    public static readonly int MainTex = Shader.PropertyToID("_MainTex");

    public CustomizationRefs refs = new CustomizationRefs();
    public Texture passedOutEyes;
    public Texture deadEyes;
    public Photon.Realtime.Player overridePhotonPlayer;
    public bool _allRenderersHidden;
    /// <summary>Whose saved look the body wears.</summary>
    public string playerName = "";
    public int hat = -1;

    public void HideAllRenderers()
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        _allRenderersHidden = true;
    }

    public void ShowAllRenderers()
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        _allRenderersHidden = false;
    }

    public void OnPlayerDataChange(PlayerData data)
    {
        playerName = data.nickName;
        hat = data.hat;
    }

    private void Start()
    {
        // A body wears its owner's look, or that of the player it was told to copy.
        Photon.Realtime.Player p = overridePhotonPlayer ?? GetComponent<PhotonView>()?.Owner;
        if (p != null) OnPlayerDataChange(GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(p));
    }
}

public class AnimatedMouth : MonoBehaviour
{
    public Texture[] mouthTextures = new Texture[0];
    public Renderer mouthRenderer;
}

public class CharacterAfflictions : MonoBehaviour
{
    public Character character;
    public float[] statuses = new float[Enum.GetValues(typeof(StatusType)).Length];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(StatusType type, float amount)
    {
        statuses[(int)type] += amount;
        return true;
    }
}

public class MushroomZombie : MonoBehaviour
{
    public Character character;
    public Texture zombieEyeTexture;
    public RuntimeAnimatorController animatorMushroomMan;
    public List<GameObject> mushroomVisuals = new List<GameObject>();
    public GameObject biteColliderObject;
    public bool asleep = true;
    private Character _prey;

    private void Awake() => character = GetComponent<Character>();

    public void WakeUpFromSleep()
    {
        if (!asleep) return;
        asleep = false;
        _prey = Character.localCharacter;
        _prey.data.hunters++;
    }

    /// <summary>A zombie far from the player is put away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReadyToDisable() =>
        Character.localCharacter && Vector3.Distance(character.Center, Character.localCharacter.Center) > 80f;

    private void Update()
    {
        if (ReadyToDisable()) { gameObject.SetActive(false); return; }
        if (asleep || !_prey) return;
        if (biteColliderObject) biteColliderObject.SetActive(true);
        character.WalkToward(_prey.Center, 2.5f);
    }

    /// <summary>Lets its prey go; the game doesn't check for a zombie that never woke, which has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() => _prey.data.hunters--;
}

/// <summary>Where a bot wants to go.</summary>
public class Bot : MonoBehaviour
{
    public Vector3 targetPosition;
    public bool hasTarget;
}

/// <summary>The Scoutmaster's mind: it sends its bot after the player.</summary>
public class Scoutmaster : MonoBehaviour
{
    private void Update()
    {
        Bot bot = GetComponent<Bot>();
        if (!bot || !Character.localCharacter) return;
        bot.targetPosition = Character.localCharacter.Center;
        bot.hasTarget = true;
    }
}

/// <summary>Walks the body where its bot wants to go.</summary>
public class BotToCharacterTranslator : MonoBehaviour
{
    private void Update()
    {
        Bot bot = GetComponent<Bot>();
        if (bot && bot.hasTarget) GetComponent<Character>().WalkToward(bot.targetPosition, 2f);
    }
}

public class Skelleton : MonoBehaviour
{
    /// <summary>The skeleton takes the character's place and each bone the pose of its part.</summary>
    public void SpawnSkelly(Character c)
    {
        transform.SetPositionAndRotation(c.Center, c.refs.rigCreator.rotation);
        foreach (Transform bone in GetComponentsInChildren<Transform>(true))
            if (Enum.TryParse(bone.name, out BodypartType t))
                bone.SetPositionAndRotation(c.GetBodypart(t).transform.position, c.GetBodypart(t).transform.rotation);
    }
}

public class Customization : Zorro.Core.Singleton<Customization>
{
    public EyeOption[] eyes = new EyeOption[0];
}

public class EyeOption
{
    public Texture texture;
}

public class PersistentPlayerDataService
{
    private readonly Dictionary<int, PlayerData> _data = new Dictionary<int, PlayerData>();

    /// <summary>Each player's saved look, made the first time it is asked for.</summary>
    public PlayerData GetPlayerData(Photon.Realtime.Player p)
    {
        if (!_data.TryGetValue(p.ActorNumber, out var d))
            _data[p.ActorNumber] = d = new PlayerData { nickName = p.NickName, hat = p.ActorNumber * 3 % 7 };
        return d;
    }
}

public static class GameHandler
{
    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

    public static void RegisterService<T>(T service) => Services[typeof(T)] = service;

    public static T GetService<T>() => (T)Services[typeof(T)];
}

public class PlayerGhost : MonoBehaviour { }

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        private void Awake() => Instance = (T)this;
    }

    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        public static T Instance { get; set; }
    }

    /// <summary>The game's component on a player's body.</summary>
    public class Player : MonoBehaviour { }
}
