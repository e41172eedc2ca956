/*
 * Turns local input into radio requests. Use or a left click on a radio's volume edge sends a
 * volume step and sets suppressGrab, and the SkipVolumeGrab patch then clears the grabber's inputs
 * until the button is released. Interact toggles an aimed radio that this player is not holding.
 * Aim raycasts from the camera at most once per frame and caches the nearest hit.
 * HandleVolumeClick can be reached from both Update and the patch, but its frame guard means it
 * acts once per frame.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace IxviZo;

internal static class RadioInput
{
    private static readonly RaycastHit[] Hits = new RaycastHit[32];
    private static RadioPlayback aimedRadio;
    private static RaycastHit aimHit;
    private static Vector3 aimRight;
    private static int lastAimFrame = -1;
    private static int volumeClickFrame = -1;
    private static bool suppressGrab;

    internal static void Update()
    {
        if (!CanInteract()) return;

        if (SemiFunc.InputDown(InputKey.Use) ||
            (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame))
            HandleVolumeClick();

        if (SemiFunc.InputDown(InputKey.Interact))
        {
            Aim();
            if (aimedRadio && !aimedRadio.GrabbedLocally)
                aimedRadio.Request(RadioPlayback.Toggle);
        }
    }

    private static void HandleVolumeClick()
    {
        if (volumeClickFrame == Time.frameCount) return;
        volumeClickFrame = Time.frameCount;
        suppressGrab = false;
        // No volume change happens while the local grabber already holds something.
        if (!CanInteract() || (PhysGrabber.instance && PhysGrabber.instance.grabbed)) return;

        Aim();
        if (!aimedRadio) return;

        var step = aimedRadio.VolumeEdge(aimHit, aimRight);
        // A zero step means the hit point gives no volume change, so the grab goes ahead normally.
        if (step == 0) return;

        suppressGrab = true;
        aimedRadio.Request(step);
    }

    private static bool CanInteract() =>
        GameDirector.instance
        && GameDirector.instance.currentState == GameDirector.gameState.Main
        && GameDirector.instance.MainCamera
        && Cursor.lockState == CursorLockMode.Locked;

    private static void Aim()
    {
        if (lastAimFrame == Time.frameCount) return;
        lastAimFrame = Time.frameCount;
        aimedRadio = null;
        var localPlayer = SemiFunc.PlayerAvatarLocal();
        var camera = localPlayer && localPlayer.localCamera
            ? localPlayer.localCamera.GetOverrideTransform()
            : null;
        // Falls back to the main camera when the player camera has no override transform.
        if (!camera) camera = GameDirector.instance.MainCamera.transform;
        aimRight = camera.right;

        var maxDistance = RadioPlayback.Reach;
        var count = Physics.RaycastNonAlloc(camera.position, camera.forward, Hits,
            maxDistance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        // RaycastNonAlloc returns hits in no set order, so shrinking maxDistance keeps only the
        // nearest one. That nearest hit may be a non-radio, which leaves aimedRadio null, so walls
        // block aiming.
        for (var i = 0; i < count; i++)
        {
            var hit = Hits[i];
            if (hit.distance >= maxDistance) continue;
            if (localPlayer
                && hit.collider.transform.IsChildOf(localPlayer.transform)) continue;

            var radio = hit.collider.GetComponentInParent<RadioPlayback>();
            // Triggers are ignored unless they belong to a mounted radio.
            if (hit.collider.isTrigger
                && !(radio && radio.Mounted)) continue;

            maxDistance = hit.distance;
            aimedRadio = radio;
            aimHit = hit;
        }
    }

    [HarmonyPatch(typeof(ItemToggle), "ToggleItem")]
    internal static class ToggleHeldRadio
    {
        /// <summary>
        /// For radios, the original ToggleItem never runs. __0 is the requested state, and a
        /// request is sent only when the radio is unmounted and that state differs.
        /// </summary>
        private static bool Prefix(ItemToggle __instance, bool __0)
        {
            var radio = __instance.GetComponent<RadioPlayback>();
            if (!radio) return true;
            if (!radio.Mounted && __instance.toggleState != __0)
                radio.Request(RadioPlayback.Toggle);
            return false;
        }
    }

    [HarmonyPatch(typeof(PhysGrabber), "GrabInputActiveGet")]
    internal static class SkipVolumeGrab
    {
        /// <summary>
        /// Only the local grabber is affected. __0 acts as "held" and __1 as "pressed this frame",
        /// merged with the raw mouse state.
        /// </summary>
        private static void Prefix(PhysGrabber __instance, ref bool __0, ref bool __1)
        {
            if (__instance != PhysGrabber.instance) return;

            var mouse = Mouse.current;
            var clickedPrimary = __1 || (mouse != null
                                         && mouse.leftButton.wasPressedThisFrame);
            var primaryIsHeld = __0 || (mouse != null && mouse.leftButton.isPressed);

            // The suppression lasts until the button is released, except in the frame of a volume
            // click.
            if (clickedPrimary) HandleVolumeClick();
            else if (!primaryIsHeld && volumeClickFrame != Time.frameCount)
                suppressGrab = false;

            if (!suppressGrab) return;
            __0 = false;
            __1 = false;
        }
    }
}
