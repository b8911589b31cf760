namespace ThumbnailStudio;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// World / atmosphere controls: time of day, day-night profile blending, lighting,
/// wind-chill zones (storms), and a world time slider.
/// </summary>
public static class Env {
    public static DayNightManager DN => DayNightManager.instance;
    /// <summary>
    /// Wraps the manager's clock into [0, 24). Reads 0 when there is no DayNightManager.
    /// </summary>
    public static float CurrentTime => DN ? DN.timeOfDay % 24f : 0f;

    // ---- time ----
    public static bool LockTime;
    public static float LockedTime = 12f;
    public static float TimeSpeed = 1f;
    public static float SunYaw;
    public static float SunIntensity = 1f;
    public static float MoonIntensity = 1f;
    public static bool OverrideSunColor;
    public static Color SunColor = new(1f, 0.85f, 0.65f);
    public static float ShadowStrength = -1f;  // -1 = leave default
    public static bool OverrideFog;
    public static float ExtraFog;
    public static bool HideRisingFog;
    private static readonly List<GameObject> _hiddenFog = new();

    public static bool GodMode = true;

    public static void SetTime(float t, bool lockIt) {
        // Wraps any hour into the day, so 25 becomes 1 and -1 becomes 23.
        LockedTime = Mathf.Repeat(t, 24f);
        if (lockIt) LockTime = true;
        if (DN) { DN.setTimeOfDay(LockedTime); DN.UpdateCycle(); }
    }

    public static List<DayNightProfile> Profiles() =>
        Resources.FindObjectsOfTypeAll<DayNightProfile>().Where(p => p).OrderBy(p => p.name).ToList();

    public static void SetProfile(DayNightProfile p) {
        if (DN && p) DN.BlendProfiles(p);
    }

    public static void ApplyFogVisibility() {
        // Re-shows everything hidden last time before deciding again, so turning the option off
        // restores the fog. Only objects that were active when hidden are tracked, so fog that was
        // already inactive stays off.
        foreach (var g in _hiddenFog) if (g) g.SetActive(true);
        _hiddenFog.Clear();
        if (!HideRisingFog) return;
        foreach (var fog in UnityEngine.Object.FindObjectsByType<Fog>(FindObjectsSortMode.None)) {
            if (fog && fog.gameObject.activeSelf) { fog.gameObject.SetActive(false); _hiddenFog.Add(fog.gameObject); }
        }
        foreach (var sphere in UnityEngine.Object.FindObjectsByType<FogSphere>(FindObjectsSortMode.None)) {
            if (sphere && sphere.gameObject.activeSelf) { sphere.gameObject.SetActive(false); _hiddenFog.Add(sphere.gameObject); }
        }
    }

    // ---- wind-chill zones (storms / cold) ----
    public static readonly List<ZoneCtl> Zones = new();
    /// <summary>When a wind zone is forced on, hide its visual weather so only the force remains.</summary>
    public static bool NoStormEffects = true;
    /// <summary>Move storm visuals with the camera so rain/sleet/monsoon cover the framing.</summary>
    public static bool StormFollowsCamera = true;

    public static void RefreshZones() {
        // Existing controllers are reused by zone so Force, Everywhere and saved bounds survive a
        // refresh. Entries whose zone was destroyed are dropped.
        var keep = Zones.Where(z => z.Zone).ToDictionary(z => z.Zone);
        Zones.Clear();
        foreach (var wz in UnityEngine.Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            if (!wz) continue;
            if (keep.TryGetValue(wz, out var existing)) { Zones.Add(existing); continue; }
            var types = wz.GetComponentsInChildren<StormVisual>(true).Select(s => s.stormType.ToString()).Distinct().ToArray();
            var parentName = wz.transform.parent ? wz.transform.parent.name : "";
            Zones.Add(new ZoneCtl {
                Zone = wz,
                Label = (types.Length > 0 ? string.Join("+", types) : "Wind") + " - " + wz.name + (parentName.Length > 0 ? $" ({parentName})" : ""),
                OrigBounds = wz.windZoneBounds,
            });
        }
    }

    public static ZoneCtl Ctl(WindChillZone z) {
        for (int i = 0; i < Zones.Count; i++) if (Zones[i].Zone == z) return Zones[i];
        return null;
    }

    /// <summary>Expands or restores zone bounds for zones forced on everywhere.</summary>
    public static void Tick() {
        foreach (var z in Zones) {
            if (!z.Zone) continue;
            bool everywhere = z.Force == 1 && z.Everywhere;
            if (everywhere && !z.Expanded) {
                // Bounds are re-read at expansion time, so edits made since the refresh are what
                // gets restored.
                z.OrigBounds = z.Zone.windZoneBounds;
                // A 200000-unit cube around the original centre, so the zone covers any reachable
                // position.
                z.Zone.windZoneBounds = new Bounds(z.OrigBounds.center, Vector3.one * 200000f);
                z.Expanded = true;
            } else if (!everywhere && z.Expanded) {
                z.Zone.windZoneBounds = z.OrigBounds;
                z.Expanded = false;
            }
        }
    }

    // ---- world time scale (pause / slow / fast the whole game) ----
    public static float WorldTimeScale = 1f;
    public static bool WorldPaused;
    private static float _baseFixedDelta = -1f;

    /// <summary>Call AFTER the game has updated this frame (late in the studio's Update) so the game runs at the scaled rate.</summary>
    public static void ApplyTimeScale() {
        // The unscaled physics step is captured once, on the first call. Later calls scale from
        // it, not from an already-scaled value.
        if (_baseFixedDelta < 0f) _baseFixedDelta = Time.fixedDeltaTime;
        // Pause gives 0. Otherwise the scale stays in 0.01..4.
        float scale = WorldPaused ? 0f : Mathf.Clamp(WorldTimeScale, 0.01f, 4f);
        Time.timeScale = scale;
        // Scale physics with the world so pausing actually freezes rigidbodies.
        Time.fixedDeltaTime = scale > 0f ? Mathf.Max(0.0005f, _baseFixedDelta * Mathf.Min(1f, scale)) : _baseFixedDelta;
    }

    public static void ResetTimeScale() {
        WorldPaused = false;
        WorldTimeScale = 1f;
        // Skipped if ApplyTimeScale never ran, since there is no captured step to restore.
        if (_baseFixedDelta > 0f) Time.fixedDeltaTime = _baseFixedDelta;
        Time.timeScale = 1f;
    }

    /// <summary>Detach a wind zone and force it everywhere so its storm + slowing shows wherever you are.</summary>
    public static void BringZoneHere(ZoneCtl z) {
        if (!z.Zone) return;
        // Unparenting keeps the world position, and stops a disabled or moving parent from
        // affecting the zone.
        z.Zone.transform.SetParent(null, true);
        z.Zone.gameObject.SetActive(true);
        // Activates every descendant too, including storm visuals that were disabled on their own.
        foreach (var t in z.Zone.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
        z.Everywhere = true;
        z.Force = 1;
    }

    public static void ResetAll() {
        LockTime = false; TimeSpeed = 1f; SunYaw = 0f; SunIntensity = MoonIntensity = 1f;
        OverrideSunColor = false; ShadowStrength = -1f;
        // Must run after HideRisingFog is cleared so hidden fog is shown again.
        OverrideFog = false; HideRisingFog = false; ApplyFogVisibility();
        foreach (var z in Zones) z.Force = 0;
        // Runs after Force is cleared so expanded zones get their original bounds back.
        Tick();
        ResetTimeScale();
    }

    // ---- time presets ----
    public static readonly KeyValuePair<string, float>[] TimePresets = {
        new("Dawn", 5.6f), new("Morning", 8f), new("Noon", 12f), new("Afternoon", 15.5f),
        new("Golden", 18.6f), new("Sunset", 19.8f), new("Dusk", 20.6f), new("Night", 0.5f),
    };
}
