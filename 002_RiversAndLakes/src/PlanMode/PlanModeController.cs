using System;
using BepInEx.Configuration;
using HarmonyLib;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Plan Mode — the client-side designer view: hide the avatar, enter Valheim's free-fly camera, take over the
    /// local input for a dedicated "Plan Mode" panel. The configured key toggles; so does the console command
    /// "riversandlakes". Exiting restores everything we touched: camera, avatar, HUD, input.
    /// </summary>
    internal static class PlanModeController
    {
        static bool s_active;
        static bool s_freeFlyToggledByUs;
        static float s_flySpeedBefore;        // restored on exit
        static bool s_flySpeedCaptured;
        static bool s_hudCaptured;
        static bool s_hudUserHiddenBefore;
        static bool s_avatarCaptured;
        static bool s_avatarActiveBefore;
        static Animator s_animator;
        static bool s_animatorKeepBefore;
        /// <summary>
        /// Starts at -10 so the one-frame settle gap is already over when the first frame runs.
        /// </summary>
        static int s_gameScreenFrame = -10;   // the frame a game-owned screen (map, inventory…) was last open, for one settling frame beyond it
        static bool s_enterRequested;         // entering waits for the next Tick
        static bool s_exitRequested;          // LeavePrompt answers, and asks first while changes are unapplied
        static bool s_exitConfirmed;          // the answer is yes: the next settle leaves

        public static bool Active => s_active;

        /// <summary>True when plan mode is on and nothing else on screen wants the input: no menu, no text entry and
        /// no game screen open, nor one closed during the last frame. The planning tools' input gate.</summary>
        public static bool ToolsTicking
            => s_active && !Menu.IsVisible() && !IsTextEntryActive() && !GameScreenOpen()
                && Time.frameCount - s_gameScreenFrame > 1;

        /// <summary>A screen the game itself opens over the play (the map, inventory, the shop): the planning tools
        /// hold back while one is up.</summary>
        static bool GameScreenOpen() => Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible();

        /// <summary>Called every frame.</summary>
        public static void Tick()
        {
            PlanModeStreaming.Tick();

            // Checked before anything else so a world unload restores the camera and HUD rather
            // than ticking tools against missing objects.
            if (s_active && !IsInGame())
            {
                Exit();                                  // a reload or shutdown while we're in — restore instead of dangling
                return;
            }

            if (s_active && !PlanAccess.Granted)
            {
                Exit();                                  // access was withdrawn
                ShowDenied();
                return;
            }

            if (s_active)
            {
                if (GameScreenOpen())
                    s_gameScreenFrame = Time.frameCount;
                KeepHudHidden();                                    // HUD windows animate themselves visible; re-assert until exit
                PlanUi.BeginFrame();
                // Cleared right after BuildMode.Tick returns, so a true value in finally means
                // that call threw.
                var toolsRunning = false;                           // still true in the finally only when BuildMode.Tick threw
                var settled = false;                                // set once TerrainPreview.Tick has run this frame
                bool exiting;
                try
                {
                    if (ToolsTicking)
                    {
                        toolsRunning = true;
                        BuildMode.Tick();
                        toolsRunning = false;
                    }

                    TerrainPreview.Tick();
                    settled = true;
                }
                finally
                {
                    // The tools failed mid-frame: Esc still leaves, so a broken tool cannot trap the player in the mode.
                    if (toolsRunning && !PlanUi.Typing && Input.GetKeyDown(KeyCode.Escape))
                        s_exitRequested = true;

                    // If the frame failed before settling, SettleExit's own error is logged so the
                    // original exception still propagates.
                    exiting = settled ? SettleExit() : SettleExitLogged();
                }
                // After Exit the overlay and UI are gone, so their per-frame refresh must not run.
                if (exiting) return;

                PlanOverlay.Tick();
                PlanUi.Refresh();
            }

            // Plan mode denies the player's own input while active (see PlayerTakeInputPlanModePatch), so the
            // trigger reads the key itself. No key bound = nothing seen here.
            if (IsInGame() && !Menu.IsVisible() && !IsTextEntryActive() && !PlanUi.Typing && PlanKeyIsDown())
                Toggle();

            // Entering waits until the keyboard is free again, for example when the console typed
            // the request.
            if (s_enterRequested)
            {
                s_enterRequested = false;
                if (!s_active && IsInGame() && !Menu.IsVisible() && !IsTextEntryActive())
                    Enter();
            }
        }

        /// <summary>Asks to enter plan mode on the next tick, once nothing else holds the keyboard.</summary>
        internal static void RequestEnter() => s_enterRequested = true;

        /// <summary>Esc and left-plus-right mouse: ask to leave. The player is asked first when some body has moves the
        /// host has not applied — LeavePrompt decides, and calls ConfirmExit once leaving is settled.</summary>
        internal static void RequestExit() => s_exitRequested = true;

        /// <summary><see cref="SettleExit"/> for a frame whose tools already failed: its own failure is logged rather
        /// than thrown over the first.</summary>
        static bool SettleExitLogged()
        {
            try
            {
                return SettleExit();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[RiversAndLakes] leaving plan mode failed: " + e);
                return false;
            }
        }

        /// <summary>Settles the exit request: leave now when nothing is unapplied (or the prompt already confirmed),
        /// else show the Apply/Discard prompt and wait for its answer. Returns whether the mode left this frame.</summary>
        static bool SettleExit()
        {
            if (s_exitRequested)
            {
                s_exitRequested = false;
                LeavePrompt.RequestExit();
            }
            // The prompt may confirm during LeavePrompt.RequestExit (nothing unapplied) or in a
            // later frame from a button.
            if (!s_exitConfirmed) return false;
            Exit();
            return true;
        }

        /// <summary>Leave at the next settle, without asking. (Called by LeavePrompt once nothing is unapplied — or being applied.)</summary>
        internal static void ConfirmExit() => s_exitConfirmed = true;

        public static void Toggle()
        {
            if (s_active)
            {
                // The keyboard route out: same gate as Esc — a body with changes the host has not answered may not be left quietly.
                LeavePrompt.RequestExit();
                // Leaves at once only when the prompt confirmed straight away; otherwise the
                // prompt is up and the next settle leaves.
                if (s_exitConfirmed) Exit();
            }
            else
                Enter();
        }

        /// <summary>
        /// Console route into the same toggle: reports the result (and the reason when gated off) back into the terminal.
        /// </summary>
        internal static void ToggleViaConsole(Terminal context)
        {
            if (!IsInGame())
            {
                context?.AddString("[riversandlakes] plan mode unavailable outside a game");
                return;
            }

            // Only entry is gated, so a player whose access ends can still toggle off.
            if (!s_active && !PlanAccess.Granted)
            {
                context?.AddString("[riversandlakes] " + PlanAccess.DeniedMessage);
                return;
            }

            Toggle();
            // Visible means the toggle opened the prompt instead of leaving.
            context?.AddString(!s_active ? "[riversandlakes] plan mode OFF"
                : LeavePrompt.Visible ? "[riversandlakes] plan mode: unapplied changes — apply or discard them in the prompt"
                : "[riversandlakes] plan mode ON");
        }

        static void Enter()
        {
            if (!PlanAccess.Granted)
            {
                ShowDenied();
                return;
            }

            var cam = GameCamera.instance;
            if (cam == null)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] no GameCamera instance — cannot enter plan mode");
                return;
            }
            if (!UiKit.Ready)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] Jötunn GUI not ready — cannot enter plan mode");
                return;
            }

            // Active is set before the rest so the input patch stops the player's input from here
            // on.
            s_active = true;
            s_exitRequested = false;
            s_exitConfirmed = false;
            PlanOverlay.Enter();
            // Free fly is left alone if the player was already in it, and Exit only toggles it
            // back when this code turned it on.
            s_freeFlyToggledByUs = !GameCamera.InFreeFly();
            if (s_freeFlyToggledByUs)
            {
                cam.ToggleFreeFly();
                PlanModeMouse.StartView(cam, Player.m_localPlayer);   // look starts where the camera points now, not at stale yaw/pitch from the last free fly
            }

            s_flySpeedBefore = cam.m_freeFlySpeed;
            s_flySpeedCaptured = true;
            PlanModeMouse.ResetFlySpeed(cam);

            PlanCameraMoves.Reset();
            PlanModeStreaming.Enter();

            Hud hud = Hud.instance;
            s_hudCaptured = hud != null;
            if (s_hudCaptured)
            {
                s_hudUserHiddenBefore = hud.m_userHidden;
                hud.m_userHidden = true;
            }

            Player player = Player.m_localPlayer;
            if (player != null && player.m_visual != null)
            {
                s_avatarCaptured = true;
                s_avatarActiveBefore = player.m_visual.activeSelf;
                s_animator = player.m_visual.GetComponent<Animator>();
                if (s_animator != null)
                {
                    s_animatorKeepBefore = s_animator.keepAnimatorStateOnDisable;
                    // Keeps the animator's state through the hide, so the avatar does not reset
                    // its pose when shown again.
                    s_animator.keepAnimatorStateOnDisable = true;
                }
                player.m_visual.SetActive(false);
            }

            PlanUi.Show();
            Workspace.Reset();
            TerrainPreview.Reset();
            SelectedBody.Reset();
            LakeFollow.Reset();
            BuildMode.Reset();

            Plugin.Log.LogInfo("[RiversAndLakes] plan mode ON — free-fly camera (hold RMB to look), avatar hidden/frozen, HUD suppressed");
        }

        /// <summary>Leaves plan mode and restores what Enter took over.</summary>
        internal static void Exit()
        {
            // Exit can be reached from several paths in one frame; a second call does nothing.
            if (!s_active) return;
            s_active = false;
            s_exitRequested = false;
            s_exitConfirmed = false;
            PlanOverlay.Exit();
            PlanVolumeManager.SetPlanModeDebugSurfaces(false);
            PlanUi.Hide();

            PlanCameraMoves.Reset();

            if (s_freeFlyToggledByUs)
            {
                GameCamera cam = GameCamera.instance;
                if (cam != null && GameCamera.InFreeFly())
                    cam.ToggleFreeFly();
            }
            s_freeFlyToggledByUs = false;

            PlanModeStreaming.Exit();

            // The camera may be gone after an unload, in which case the saved speed is dropped.
            if (s_flySpeedCaptured && GameCamera.instance != null)
                GameCamera.instance.m_freeFlySpeed = s_flySpeedBefore;
            s_flySpeedCaptured = false;

            if (s_avatarCaptured)
            {
                Player player = Player.m_localPlayer;
                if (player != null && player.m_visual != null)
                    player.m_visual.SetActive(s_avatarActiveBefore);
                if (s_animator != null)
                    s_animator.keepAnimatorStateOnDisable = s_animatorKeepBefore;
            }
            s_avatarCaptured = false;
            s_animator = null;

            if (s_hudCaptured)
            {
                Hud hud = Hud.instance;
                if (hud != null)
                    hud.m_userHidden = s_hudUserHiddenBefore;
            }
            s_hudCaptured = false;

            // Plan state is per-session — the next entry starts from this session's own defaults.
            Workspace.Reset();
            TerrainPreview.Reset();
            SelectedBody.Reset();
            LakeFollow.Reset();
            BuildMode.Reset();
            ToolOverlay.Destroy();
            TranslateGizmo.Hide();
            KnotMarks.Destroy();

            Plugin.Log.LogInfo("[RiversAndLakes] plan mode OFF — camera/input/HUD restored");
        }

        static void ShowDenied()
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, PlanAccess.DeniedMessage, 0, null, false, true);
        }

        /// <summary>Keeps the game's HUD hidden while plan mode runs (other code may restore it), letting it show while
        /// the game menu is up.</summary>
        static void KeepHudHidden()
        {
            Hud hud = Hud.instance;
            if (hud != null)
                hud.m_userHidden = !Menu.IsVisible();
        }

        static bool PlanKeyIsDown()
        {
            ConfigEntry<KeyboardShortcut> k = Plugin.PlanModeKey;
            // An unbound key (None) never counts as pressed.
            return k != null && k.Value.MainKey != KeyCode.None && k.Value.IsDown();
        }

        static bool IsInGame() => Game.instance != null && Player.m_localPlayer != null;

        /// <summary>True while the player is typing: text input, the console or chat has focus.</summary>
        static bool IsTextEntryActive()
        {
            Chat chat = Chat.instance;
            return TextInput.IsVisible()
                || Console.IsVisible()
                || (chat != null && chat.HasFocus());
        }
    }
}
