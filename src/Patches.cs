/*
 * Harmony patches that let the studio take over game systems. While the free camera is active, it
 * places the camera instead of the game. While the studio controls the cursor or blocks input, it
 * sets the cursor state and empties character input. Characters registered in
 * CharacterActor.ByCharacter can be held in a pose, frozen, kept active or made immune to
 * statuses. Env settings override time of day, sun, moon, fog and wind. Most patches read the
 * shared Studio.Instance and Env state on every call and fall through to the game's code when the
 * studio is absent or the matching setting is off.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ThumbnailStudio
{
    // ===================== camera =====================

    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    internal static class Patch_CameraLateUpdate
    {
        /// <summary>
        /// Priority.First runs this prefix before other prefixes on the same method. Returning
        /// false skips the game's own camera update for the frame.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(MainCameraMovement __instance)
        {
            var studio = Studio.Instance;
            if (studio == null || !studio.Cam.Active) return true;
            // Falls back to Camera.main when MainCamera.instance is missing or destroyed.
            var realCamera = MainCamera.instance ? MainCamera.instance.cam : Camera.main;
            studio.Cam.Apply(__instance.transform, realCamera);
            return false; // skip original: free camera owns the transform
        }
    }

    // ===================== cursor =====================

    [HarmonyPatch(typeof(CursorHandler), "Update")]
    internal static class Patch_Cursor
    {
        private static void Postfix()
        {
            var studio = Studio.Instance;
            // This runs after the game's cursor handling, so these values win for the frame. Free
            // means unlocked and visible; otherwise the cursor is locked and hidden.
            if (studio == null || !studio.ControlsCursor) return;
            bool free = studio.WantsFreeCursor;
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = free;
        }
    }

    // ===================== input =====================

    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class Patch_InputSample
    {
        private static bool Prefix(CharacterInput __instance)
        {
            var studio = Studio.Instance;
            if (studio == null || !studio.BlockGameInput) return true;
            // Input is cleared and the game's sampling is skipped. Outside the editor, the pause
            // action is still read so the pause flag can be set. Any exception from reading it is
            // swallowed.
            __instance.ResetInput();
            if (!studio.EditorOpen)
            {
                try
                {
                    __instance.pauseWasPressed = CharacterInput.action_pause != null &&
                        CharacterInput.action_pause.WasPressedThisFrame();
                }
                catch { }
            }
            return false;
        }
    }

    // ===================== target characters =====================

    [HarmonyPatch(typeof(Character), "SetRotation")]
    internal static class Patch_SetRotation
    {
        private static bool Prefix(Character __instance)
        {
            // Posed actors keep their posed rotation instead of the game's.
            if (CharacterActor.ByCharacter.TryGetValue(__instance, out var a) && a.Mode == ActorMode.Posed)
            {
                // The stored pose rotation goes onto the rig transform, and the game's rotation
                // logic is skipped.
                __instance.refs.rigCreator.transform.rotation = a.PoseRot;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK")]
    internal static class Patch_ConfigureIK
    {
        private static void Postfix(CharacterAnimations __instance)
        {
            var c = __instance.character;
            // Applies to every registered actor in any mode, after the game has configured IK.
            if (c != null && CharacterActor.ByCharacter.TryGetValue(c, out var a)) a.ApplyAnimationOverride();
        }
    }

    [HarmonyPatch(typeof(Bodypart), "Animate")]
    internal static class Patch_BodypartAnimate
    {
        private static bool Prefix(Bodypart __instance)
        {
            var c = __instance.character;
            // Returning false skips bodypart animation only for Frozen or Posed actors.
            // Unregistered characters and other modes animate normally.
            return c == null || !CharacterActor.ByCharacter.TryGetValue(c, out var a)
                || (a.Mode != ActorMode.Frozen && a.Mode != ActorMode.Posed);
        }
    }

    [HarmonyPatch(typeof(CharacterRagdoll), "FixedUpdate")]
    internal static class Patch_RagdollFixedUpdate
    {
        private static void Postfix(CharacterRagdoll __instance)
        {
            var c = __instance.character;
            // Re-applies the pose after every ragdoll physics step, so physics cannot drift a
            // posed actor away from it.
            if (c != null && CharacterActor.ByCharacter.TryGetValue(c, out var a) && a.Mode == ActorMode.Posed)
                a.ApplyPuppetPose();
        }
    }

    [HarmonyPatch(typeof(CharacterAnimations), "Update")]
    internal static class Patch_AnimationsUpdate
    {
        private static void Postfix(CharacterAnimations __instance)
        {
            var c = __instance.character;
            if (c == null || !CharacterActor.ByCharacter.TryGetValue(c, out var a)) return;
            // Only posed actors in animator mode are affected. The animator is told the character
            // is grounded with zero input on both axes.
            if (a.Mode != ActorMode.Posed || !a.AnimatorMode) return;
            var animator = c.refs.animator;
            animator.SetBool("Is Grounded", true);
            animator.SetFloat("Input X", 0f);
            animator.SetFloat("Input Y", 0f);
        }
    }

    [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
    internal static class Patch_AddStatus
    {
        private static bool Prefix(CharacterAfflictions __instance, ref bool __result)
        {
            var c = __instance.character;
            if (c == null) return true;
            bool block = false;
            // Non-player actors are immune only while Posed or Frozen. Players are immune only with
            // god mode during an active session.
            if (CharacterActor.ByCharacter.TryGetValue(c, out var a))
                block = !a.IsPlayer
                    ? (a.Mode == ActorMode.Posed || a.Mode == ActorMode.Frozen)
                    : Env.GodMode && Studio.Instance != null && Studio.Instance.SessionActive;
            // __result = false tells the caller the status was not added.
            if (!block) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), "ReadyToDisable")]
    internal static class Patch_ZombieDisable
    {
        private static bool Prefix(MushroomZombie __instance, ref bool __result)
        {
            // Any registered character, in any mode, is reported as not ready to disable.
            if (__instance.character != null && CharacterActor.ByCharacter.ContainsKey(__instance.character))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(MushroomZombie), "OnDestroy")]
    internal static class Patch_ZombieOnDestroy
    {
        /// <summary>
        /// Only a NullReferenceException thrown during OnDestroy is swallowed. Returning any other
        /// exception rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception) => __exception is NullReferenceException ? null : __exception;
    }

    // ===================== environment =====================

    [HarmonyPatch(typeof(DayNightManager), "Update")]
    internal static class Patch_DayNightUpdate
    {
        private static bool Prefix(DayNightManager __instance)
        {
            if (Env.LockTime)
            {
                // Locked time writes the fixed value and runs UpdateCycle directly, skipping the
                // game's Update.
                __instance.timeOfDay = Env.LockedTime;
                __instance.UpdateCycle();
                return false;
            }
            // Adds extra time before the game's own Update runs. For example, TimeSpeed 3 with a
            // 20-minute day adds 2 × 24 / 1200 = 0.04 per second of deltaTime. A TimeSpeed below 1
            // subtracts. The day-length check avoids dividing by zero.
            if (Env.TimeSpeed != 1f && __instance.dayLengthInMinutes > 0f)
                __instance.timeOfDay += (Env.TimeSpeed - 1f) * 24f / (__instance.dayLengthInMinutes * 60f) * Time.deltaTime;
            return true;
        }
    }

    [HarmonyPatch(typeof(DayNightManager), "RPCA_SyncTime")]
    internal static class Patch_SyncTime
    {
        /// <summary>
        /// Time sync calls are ignored while time is locked.
        /// </summary>
        private static bool Prefix() => !Env.LockTime;
    }

    [HarmonyPatch(typeof(DayNightManager), "UpdateCycle")]
    internal static class Patch_UpdateCycle
    {
        private static void Postfix(DayNightManager __instance)
        {
            // Runs after the cycle has set up the earth and lights. The yaw rotates on top of that
            // about world up, and the intensity factors multiply the values left by the original.
            if (Env.SunYaw != 0f && __instance.earth)
                __instance.earth.transform.rotation = Quaternion.AngleAxis(Env.SunYaw, Vector3.up) * __instance.earth.transform.rotation;
            if (__instance.sun)
            {
                if (Env.SunIntensity != 1f) __instance.sun.intensity *= Env.SunIntensity;
                if (Env.OverrideSunColor) __instance.sun.color = Env.SunColor;
                // A negative ShadowStrength leaves the game's value unchanged.
                if (Env.ShadowStrength >= 0f) __instance.sun.shadowStrength = Env.ShadowStrength;
            }
            if (__instance.moon && Env.MoonIntensity != 1f) __instance.moon.intensity *= Env.MoonIntensity;
            if (Env.OverrideFog) Shader.SetGlobalFloat("EXTRAFOG", Env.ExtraFog);
        }
    }

    [HarmonyPatch(typeof(WindChillZone), "HandleTime")]
    internal static class Patch_WindHandleTime
    {
        private static bool Prefix(WindChillZone __instance)
        {
            // Force 0 or no control entry leaves wind to the game. Force 1 forces wind on, and any
            // other value forces it off. Returning false skips the game's timing either way.
            var z = Env.Ctl(__instance);
            if (z == null || z.Force == 0) return true;
            if (z.Force == 1)
            {
                if (!__instance.windActive) { __instance.windActive = true; __instance.hasBeenActiveFor = 5f; }
                // A zero direction is replaced with a random horizontal one.
                if (__instance.currentWindDirection == Vector3.zero)
                    __instance.currentWindDirection = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                if (__instance.timeUntilNextWind <= 0.01f) __instance.timeUntilNextWind = 60f;
                // Progress is clamped to 0.01–0.99 and sets the time left. For example,
                // timeUntilNextWind 60 with Progress 0.25 gives untilSwitch 45.
                __instance.untilSwitch = __instance.timeUntilNextWind * (1f - Mathf.Clamp(z.Progress, 0.01f, 0.99f));
            }
            else
            {
                __instance.windActive = false;
                __instance.untilSwitch = 999f;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(WindChillZone), "ApplyStatus")]
    internal static class Patch_WindStatus
    {
        /// <summary>
        /// Skips status effects from the zone when storm effects are disabled during an active
        /// session.
        /// </summary>
        private static bool Prefix()
            => !(Env.NoStormEffects && Studio.Instance != null && Studio.Instance.SessionActive);
    }

    [HarmonyPatch(typeof(WindChillZone), "AddWindForceToCharacter")]
    internal static class Patch_WindForce
    {
        private static bool Prefix(Character character)
        {
            // Frozen actors never get wind force, even when storm effects are on.
            if (character != null && CharacterActor.ByCharacter.TryGetValue(character, out var a) && a.Frozen) return false;
            return !(Env.NoStormEffects && Studio.Instance != null && Studio.Instance.SessionActive);
        }
    }

    [HarmonyPatch(typeof(StormVisual), "LateUpdate")]
    internal static class Patch_StormFollow
    {
        private static void Postfix(StormVisual __instance)
        {
            var studio = Studio.Instance;
            if (studio == null || !studio.Cam.Active || !Env.StormFollowsCamera || __instance.zone == null) return;
            // Only while the zone sees its observed character inside. The storm visual is then
            // moved to the camera's position.
            if (!__instance.zone.observedCharacterInsideBounds) return;
            var camera = MainCamera.instance ? MainCamera.instance.transform : null;
            if (camera) __instance.transform.position = camera.position;
        }
    }
}
