/*
 * Runs the plan-mode camera: Harmony patches on GameCamera, ZInput, Minimap and Menu check
 * PlanModeController.Active and, while it is set, replace or adjust the game's mouse capture,
 * mouse delta, screenshots, free-fly movement, text-input state and pause menu. StartView and
 * SetFreeFlyView aim the camera and clear its free-fly state, and ResetFlySpeed loads the
 * configured speed. s_flySpeed is the base speed that is saved to config, and s_appliedSpeed is
 * the speed for the current frame once Run is applied. The UpdateFreeFly prefix sets
 * s_appliedSpeed before the game's update, and the postfix then compares the game's speed against
 * it.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    internal static class PlanModeMouse
    {
        internal const float DefaultFlySpeed = 20f;
        internal const float MinFlySpeed = 1f;
        internal const float MaxFlySpeed = 1000f;
        private const float FastMultiplier = 3f;
        /// <summary>
        /// Frames with a speed change that did not come from the wheel, counted before one warning
        /// is logged. The count is not consecutive, and only ResetFlySpeed clears it.
        /// </summary>
        private const int PhantomLogFrames = 30;
        private const float StartPitch = 30f;
        private const float StartFocusAhead = 8f;
        private const float StartDistance = 18f;
        private const float StartClearance = 0.3f;
        private const float MaxPitch = 89f;

        private static float s_flySpeed = DefaultFlySpeed;
        private static float s_appliedSpeed = DefaultFlySpeed;
        private static int s_phantomFrames;
        private static bool s_phantomLogged;

        internal static void ResetFlySpeed(GameCamera camera)
        {
            // A config value outside 1..1000 is clamped, so 0 becomes 1 m/s. It is also written to
            // the camera so the first frame already flies at it.
            s_flySpeed = Mathf.Clamp(Plugin.PlanFlySpeed.Value, MinFlySpeed, MaxFlySpeed);
            s_appliedSpeed = s_flySpeed;
            s_phantomFrames = 0;
            s_phantomLogged = false;
            camera.m_freeFlySpeed = s_flySpeed;
        }

        // Places the camera behind and above the player's eye, looking along the player's facing.
        internal static void StartView(GameCamera camera, Player player)
        {
            Transform t = camera.transform;
            // When the camera looks almost straight up or down, its horizontal forward is near
            // zero, so the player's facing is used instead, with yaw 0 as the last fallback.
            Vector3 flat = new Vector3(t.forward.x, 0f, t.forward.z);
            if (flat.sqrMagnitude < 0.0001f && player != null)
            {
                Vector3 pf = player.transform.forward;
                flat = new Vector3(pf.x, 0f, pf.z);
            }
            // Atan2(x, z) measures yaw from +Z toward +X, so a forward of (1, 0, 0) gives 90°.
            float yaw = flat.sqrMagnitude < 0.0001f ? 0f : Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(StartPitch, 0f, 0f);

            Vector3 position = t.position;
            if (player != null && player.m_eye != null)
            {
                Vector3 eye = player.m_eye.position;
                Vector3 focus = eye + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * StartFocusAhead;
                // With pitch 30°, the view direction is about (0, -0.5, 0.866). Stepping 18 m back
                // from a focus 8 m ahead gives an offset from the eye of about (0, 9, -7.6),
                // roughly 11.8 m up and behind.
                Vector3 offset = focus - rotation * Vector3.forward * StartDistance - eye;
                float distance = offset.magnitude;
                Vector3 dir = offset / distance;
                // A 0.3 m sphere cast from the eye along that offset pulls the camera in to the
                // first hit on the camera-blocking mask, so it does not start inside terrain or
                // walls.
                if (Physics.SphereCast(eye, StartClearance, dir, out RaycastHit hit, distance, camera.m_blockCameraMask))
                {
                    distance = hit.distance;
                }
                position = eye + dir * distance;
            }

            SetFreeFlyView(camera, yaw, StartPitch);
            t.SetPositionAndRotation(position, rotation);
        }

        // Yaw/pitch in GameCamera's own conventions; pitch is clamped to ±89°.
        internal static void SetFreeFlyView(GameCamera camera, float yaw, float pitch)
        {
            camera.m_freeFlyYaw = yaw;
            camera.m_freeFlyPitch = Mathf.Clamp(pitch, -MaxPitch, MaxPitch);
            // Velocity and acceleration are cleared so motion from before the view change does not
            // carry over.
            camera.m_freeFlyVel = Vector3.zero;
            camera.m_freeFlyAcc = Vector3.zero;
            camera.m_freeFlyRef = Quaternion.identity;
        }

        /// <summary>Run is held on keyboard or gamepad.</summary>
        internal static bool RunHeld()
        {
            return ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        }

        // Hold the right or middle mouse button to look around; the middle button also orbits.
        private static bool LookHeld()
        {
            return LookAllowed() &&
                   (ZInput.GetKey(KeyCode.Mouse1, true) || ZInput.GetKey(KeyCode.Mouse2, true));
        }

        private static bool OrbitHeld()
        {
            return LookAllowed() && ZInput.GetKey(KeyCode.Mouse2, true);
        }

        private static bool LookAllowed()
        {
            // Looking is refused while build mode suppresses it, the plan UI has captured the
            // pointer, or any game UI listed in UiBlocksLook is open.
            return !BuildMode.CameraLookSuppressed && !PlanUi.PointerCaptured && !UiBlocksLook();
        }

        internal static bool UiBlocksLook()
        {
            Chat chat = Chat.instance;
            return Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible() ||
                   StoreGui.IsVisible() || TextInput.IsVisible() || Console.IsVisible() ||
                   (chat != null && chat.HasFocus());
        }

        /// <summary>
        /// In plan mode the cursor is locked and hidden only while looking around; otherwise
        /// it stays free and visible whenever the mouse is active.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        internal static class GameCameraUpdateMouseCapturePlanModePatch
        {
            private static bool Prefix()
            {
                // Outside plan mode the game's own capture runs. Inside it, returning false below
                // skips the game's capture every frame.
                if (!PlanModeController.Active) return true;
                if (LookHeld())
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
                else
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = ZInput.IsMouseActive();
                }
                return false;
            }
        }

        /// <summary>In plan mode the mouse delta only passes through while looking is held and
        /// no camera move holds the mouse.</summary>
        [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
        internal static class ZInputGetMouseDeltaPlanModePatch
        {
            private static bool Prefix(ref Vector2 __result)
            {
                // Zeroing the delta keeps the free-fly camera from turning while the cursor only
                // moves over the UI or a camera move is using the mouse.
                if (!PlanModeController.Active || (LookHeld() && !PlanCameraMoves.HoldsMouse)) return true;
                __result = Vector2.zero;
                return false;
            }
        }

        /// <summary>In plan mode screenshots are only taken when F11 is pressed.</summary>
        [HarmonyPatch(typeof(GameCamera), "ScreenShot")]
        internal static class GameCameraScreenShotPlanModePatch
        {
            private static bool Prefix()
            {
                return !PlanModeController.Active || ZInput.GetKeyDown(KeyCode.F11, true);
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]
        internal static class GameCameraUpdateFreeFlyPlanModePatch
        {
            /// <summary>
            /// These fields are looked up by name once. If a lookup finds nothing, the ?. calls in
            /// Postfix skip that field.
            /// </summary>
            private static readonly FieldInfo LockonField =
                AccessTools.Field(typeof(GameCamera), "m_freeFlyLockon");
            private static readonly FieldInfo LookAtField =
                AccessTools.Field(typeof(GameCamera), "m_freeFlyTarget");
            private static readonly FieldInfo AutoRunField =
                AccessTools.Field(typeof(GameCamera), "m_freeFlySavedVel");

            private static bool Prefix(GameCamera __instance, float dt)
            {
                if (!PlanModeController.Active) return true;
                // Run multiplies the plan-mode fly speed.
                s_appliedSpeed = RunHeld() ? s_flySpeed * FastMultiplier : s_flySpeed;
                __instance.m_freeFlySpeed = s_appliedSpeed;
                // While a plan field is being typed in, the game's whole free-fly update is
                // skipped, so typed keys do not move the camera.
                if (PlanUi.Typing) return false;
                ZInput.ResetButtonStatus("SecondaryAttack");
                // The middle button passes orbiting on to the camera moves.
                PlanCameraMoves.BeforeFly(__instance, OrbitHeld());
                return true;
            }

            private static void Postfix(GameCamera __instance, float dt)
            {
                if (!PlanModeController.Active) return;
                // Clear lock-on, look-at target and saved velocity.
                LockonField?.SetValue(__instance, null);
                LookAtField?.SetValue(__instance, null);
                AutoRunField?.SetValue(__instance, Vector3.zero);
                // Clamp pitch to ±89°; without smoothing the rotation is applied directly.
                float pitch = Mathf.Clamp(__instance.m_freeFlyPitch, -MaxPitch, MaxPitch);
                // The rotation is only rebuilt when clamping actually changed the pitch, and only
                // without smoothing.
                if (pitch != __instance.m_freeFlyPitch)
                {
                    __instance.m_freeFlyPitch = pitch;
                    if (__instance.GetFreeFlySmoothness() <= 0f)
                    {
                        __instance.transform.rotation =
                            Quaternion.Euler(0f, __instance.m_freeFlyYaw, 0f) *
                            Quaternion.Euler(pitch, 0f, 0f);
                    }
                }
                PlanCameraMoves.AfterFly(__instance, PlanCameraMoves.GlideInput(), s_appliedSpeed, dt);

                // Shift + mouse wheel changes fly speed. Any other speed change requested without
                // the wheel is ignored and, after a number of frames, logged once.
                bool pendingSpeed = __instance.m_freeFlySpeed != s_appliedSpeed;
                float wheel = UnityEngine.Input.mouseScrollDelta.y;
                if (wheel != 0f && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) &&
                    !PlanUi.ContainsPointer(Input.mousePosition) && !PlanUi.ModalOpen)
                {
                    // Wheel down multiplies by 0.8 and wheel up by 1.44, clamped to 1..1000. From
                    // 20, one step up gives 28.8 and one step down gives 16. The steps are not
                    // inverses: up then down from 20 gives 23.04.
                    s_flySpeed = Mathf.Clamp(wheel < 0f ? s_flySpeed * 0.8f : s_flySpeed * 1.44f, MinFlySpeed, MaxFlySpeed);
                    Plugin.PlanFlySpeed.Value = s_flySpeed;
                    PlanUi.Toast($"Fly speed {s_flySpeed:0.#} m/s (Shift + mouse wheel)");
                }
                else if (pendingSpeed && wheel == 0f)
                {
                    // The warning is logged once, on the 30th such frame. It is not logged again
                    // until ResetFlySpeed clears the flag.
                    if (!s_phantomLogged && ++s_phantomFrames >= PhantomLogFrames)
                    {
                        s_phantomLogged = true;
                        Plugin.Log.LogWarning("[RiversAndLakes] plan mode: free-fly speed input without a mouse wheel ignored " +
                                              $"(vanilla asked for {__instance.m_freeFlySpeed:0.##} m/s: gamepad X/Y held, or a stuck scroll value)");
                    }
                }
                // Writing back the base speed discards the game's change. The next prefix applies
                // the Run multiplier again.
                __instance.m_freeFlySpeed = s_flySpeed;
            }
        }

        /// <summary>While a plan-mode field is being typed in, the game reports text input.</summary>
        [HarmonyPatch(typeof(Minimap), "InTextInput")]
        internal static class MinimapInTextInputPlanModePatch
        {
            private static void Postfix(ref bool __result)
            {
                // Only turns false into true and never overrides a true result from the game.
                if (!__result && PlanModeController.Active && PlanUi.Typing) __result = true;
            }
        }

        /// <summary>Keeps the pause menu from opening on an Escape that plan mode has used.</summary>
        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        internal static class MenuUpdatePlanModePatch
        {
            private static bool Prefix(Menu __instance)
            {
                // Escape was already used this frame: don't let it open the pause menu.
                if (BuildMode.EscapeUsedThisFrame &&
                    (__instance.m_root == null || !__instance.m_root.gameObject.activeSelf))
                    return false;
                if (!PlanModeController.Active) return true;
                // While a plan field has text focus the pause menu stays shut.
                if (PlanUi.Typing) return false;
                // The menu still updates when it is already open, so it can close, or when build
                // mode has not claimed Escape.
                return (__instance.m_root != null && __instance.m_root.gameObject.activeSelf) ||
                       !BuildMode.EscapeClaimed();
            }
        }
    }
}
