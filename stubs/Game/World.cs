// Stand-in for the game's world (a plain stand-in, not the game): the camera that follows the
// player, the cursor, the pause menu, the day-night cycle, fog, wind-chill zones with their storms,
// items and creatures. Methods the plug-in patches are kept out of inlining and are called by the
// game loop.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class MainCameraMovement : Zorro.Core.Singleton<MainCameraMovement>
{
    /// <summary>The camera sits at the player's head, looking where the player looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Character c = Character.localCharacter;
        if (!c) return;
        transform.SetPositionAndRotation(c.GetBodypart(BodypartType.Head).transform.position + Vector3.up * 0.1f,
            Quaternion.LookRotation(c.data.lookDirection));
    }
}

public class CursorHandler : MonoBehaviour
{
    /// <summary>Play locks and hides the cursor; the pause menu frees it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool paused = GameUtils.instance && GameUtils.instance.paused;
        Cursor.lockState = paused ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = paused;
    }
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;
    public bool m_inAirport;
    public GameObject pauseMenu;

    public bool paused => pauseMenu && pauseMenu.activeSelf;

    private void Awake() => instance = this;

    public void TogglePause() => pauseMenu.SetActive(!pauseMenu.activeSelf);
}

public class DayNightProfile : ScriptableObject
{
    public Color sunColor = Color.white;
    public float sunIntensity = 1f;
    public float shadowStrength = 1f;
}

public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;
    /// <summary>Hours, 0 to 24.</summary>
    public float timeOfDay = 9f;
    public float dayLengthInMinutes = 20f;
    public DayNightProfile newProfile;
    public GameObject earth;
    public Light sun;
    public Light moon;

    private void Awake() => instance = this;

    /// <summary>A whole day passes in dayLengthInMinutes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        timeOfDay = Mathf.Repeat(timeOfDay + 24f / (dayLengthInMinutes * 60f) * Time.deltaTime, 24f);
        UpdateCycle();
    }

    /// <summary>
    /// The earth turns once a day with the sun and moon on it: the sun is overhead at noon and
    /// shines with the profile's light while it is up; the moon shines while the sun is down.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCycle()
    {
        float day = timeOfDay / 24f;
        earth.transform.rotation = Quaternion.Euler(day * 360f - 90f, 0f, 0f);
        float height = Mathf.Sin((day - 0.25f) * 2f * Mathf.PI);
        sun.intensity = Mathf.Max(0f, height) * newProfile.sunIntensity;
        sun.color = newProfile.sunColor;
        sun.shadowStrength = newProfile.shadowStrength;
        moon.intensity = Mathf.Max(0f, -height) * 0.4f;
    }

    public void setTimeOfDay(float time) => timeOfDay = time;

    public void BlendProfiles(DayNightProfile profile) => newProfile = profile;

    /// <summary>The room's master keeps every client's clock in step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SyncTime(float time) => timeOfDay = time;
}

public class Fog : MonoBehaviour { }

public class FogSphere : MonoBehaviour { }

public enum StormType { Rain, Snow }

public class WindChillZone : MonoBehaviour
{
    public Bounds windZoneBounds;
    public bool windActive;
    public float hasBeenActiveFor;
    public Vector3 currentWindDirection;
    /// <summary>The length of the present spell of wind or calm.</summary>
    public float timeUntilNextWind;
    /// <summary>Seconds until the wind switches on or off.</summary>
    public float untilSwitch = 30f;
    public bool observedCharacterInsideBounds;
    public float windForce = 4f;

    private void Update()
    {
        HandleTime();
        Character local = Character.localCharacter;
        observedCharacterInsideBounds = local && windZoneBounds.Contains(local.Center);
        if (!windActive) return;
        ApplyStatus();
        foreach (Character c in Character.AllCharacters.ToArray())
            if (c && windZoneBounds.Contains(c.Center)) AddWindForceToCharacter(c, 1f);
    }

    /// <summary>Wind and calm take turns; each wind blows from a new direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleTime()
    {
        untilSwitch -= Time.deltaTime;
        if (windActive) hasBeenActiveFor += Time.deltaTime;
        if (untilSwitch > 0f) return;
        windActive = !windActive;
        hasBeenActiveFor = 0f;
        timeUntilNextWind = untilSwitch = windActive ? 20f : 40f;
        currentWindDirection = windActive ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward : Vector3.zero;
    }

    /// <summary>The wind chills everyone standing in it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyStatus()
    {
        foreach (Character c in Character.AllCharacters.ToArray())
            if (c && windZoneBounds.Contains(c.Center)) c.refs.afflictions.AddStatus(StatusType.Cold, 0.05f * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddWindForceToCharacter(Character character, float multiplier) =>
        character.refs.ragdoll.MoveAllRigsInDirection(currentWindDirection * windForce * multiplier * Time.deltaTime);
}

public class StormVisual : MonoBehaviour
{
    public StormType stormType;
    public WindChillZone zone;

    /// <summary>The storm shows over the middle of its zone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (zone) transform.position = zone.windZoneBounds.center;
    }
}

public class ItemUIData
{
    public string itemName;
}

public class Item : MonoBehaviour
{
    public ItemUIData UIData = new ItemUIData();
}

public class ItemDatabase : Zorro.Core.SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
}

/// <summary>A creature's own logic: it wanders in a slow circle.</summary>
public class Critter : MonoBehaviour
{
    public float speed = 0.5f;
    public float turn = 20f;

    private void Update()
    {
        transform.rotation = Quaternion.AngleAxis(turn * Time.deltaTime, Vector3.up) * transform.rotation;
        transform.position += transform.forward * speed * Time.deltaTime;
    }
}
