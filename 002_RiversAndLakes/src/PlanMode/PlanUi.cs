using Jotunn.GUI;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// The Plan Mode canvas: a toolbar of tool buttons, a header bar, a thin hint bar,
    /// an inspector for the working draft, and a leave prompt for unsaved work.
    /// </summary>
    internal static class PlanUi
    {
        private static bool s_shown;
        private static bool s_captured;
        private static bool s_colorPickerOpen;

        public static bool Shown => s_shown;

        /// <summary>Brings up every panel, once Jötunn's GUI is ready.</summary>
        public static void Show()
        {
            // When the UI is not ready, each call warns and returns without marking the panels
            // shown, so a later Show can still succeed.
            if (s_shown || !UiKit.Ready)
            {
                if (!UiKit.Ready)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] Jötunn GUI not ready — plan-mode panels unavailable");
                }
                return;
            }
            s_shown = true;
            s_captured = false;
            Toolbar.Show();
            HeaderBar.Show();
            HintBar.Show();
            Inspector.Show();
            LeavePrompt.Show();
        }

        /// <summary>Takes every panel down, cancelling an open colour picker with them.</summary>
        public static void Hide()
        {
            if (!s_shown)
            {
                return;
            }
            s_shown = false;
            // Capture is cleared so that a press still held does not keep the world blocked after
            // the panels are gone.
            s_captured = false;
            // The colour picker is cancelled before the panels go down, so that it does not stay
            // open over a hidden canvas.
            if (ColorPickerOpen())
            {
                ColorPicker.Cancel();
            }
            Toolbar.Hide();
            HeaderBar.Hide();
            HintBar.Hide();
            Inspector.Hide();
            LeavePrompt.Hide();
        }

        /// <summary>A short message on the hint bar.</summary>
        public static void Toast(string text)
        {
            if (s_shown)
            {
                HintBar.ShowToast(text);
            }
        }

        /// <summary>Whether the screen point lies over any panel.</summary>
        public static bool ContainsPointer(Vector2 screen)
        {
            return s_shown && (Toolbar.ContainsPointer(screen) || HeaderBar.ContainsPointer(screen) || HintBar.ContainsPointer(screen)
                || Inspector.ContainsPointer(screen) || LeavePrompt.ContainsPointer(screen));
        }

        /// <summary>Whether something on the canvas holds the whole screen: the leave prompt, the colour picker, an open dropdown.</summary>
        public static bool ModalOpen => s_shown && (LeavePrompt.Visible || s_colorPickerOpen || Inspector.DropdownExpanded);

        /// <summary>Whether the world must ignore the pointer at this screen point.</summary>
        public static bool BlocksWorld(Vector2 screen)
        {
            // Capture is tested first: during a captured press the world is blocked even when the
            // pointer has left the panels.
            return s_captured || ModalOpen || ContainsPointer(screen);
        }

        /// <summary>
        /// Whether a press on the canvas is the game's to keep (#262): its own button
        /// held, or any press at all while the colour picker is open, so the picker's
        /// eyedropper cannot be raced to a pick of the game's build menu by a trigger
        /// still floating in the hand underneath it.
        /// </summary>
        public static bool PointerCaptured => s_shown && s_captured;

        /// <summary>
        /// Whether focus is in a canvas input field, as observed at the top of the last
        /// frame (#128). These fire after ours in the update order, so a chord swallowed
        /// to type into a field is known before its handler would act on it.
        /// </summary>
        public static bool Typing
        {
            get
            {
                if (!s_shown)
                {
                    return false;
                }
                // The field is polled at most once per frame, and only when this getter is read.
                int frame = Time.frameCount;
                if (s_typingPolled != frame)
                {
                    s_typingPolled = frame;
                    if (InputFieldFocused())
                    {
                        s_typingFrame = frame;
                    }
                }
                // Focus seen in this frame or the one before still counts, which covers the
                // one-frame lag of the handlers that run after ours.
                return frame - s_typingFrame <= 1;
            }
        }

        private static int s_typingPolled = -1;
        /// <summary>
        /// This starts far in the past so that Typing is false until a field has actually been
        /// focused.
        /// </summary>
        private static int s_typingFrame = -1000;

        /// <summary>Whether a canvas field owns the keyboard right now — live, for consumption.</summary>
        private static bool InputFieldFocused()
        {
            EventSystem system = EventSystem.current;
            GameObject selected = system != null ? system.currentSelectedGameObject : null;
            if (selected == null)
            {
                return false;
            }
            InputField field = selected.GetComponent<InputField>();
            return field != null && field.isFocused;
        }

        /// <summary>Whether Jötunn's colour picker is up (#169).</summary>
        private static bool ColorPickerOpen()
        {
            Transform picker = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform.Find("ColorPicker") : null;
            return picker != null && picker.gameObject.activeSelf;
        }

        /// <summary>The canvas's per-frame capture, before any of its tick order could call a key.</summary>
        public static void BeginFrame()
        {
            if (!s_shown)
            {
                return;
            }

            // This is cached once per frame, and ModalOpen reads the cached value rather than
            // querying the picker again.
            s_colorPickerOpen = ColorPickerOpen();

            Vector2 mouse = Input.mousePosition;
            // Captured for the whole press whether or not it opens on the canvas, so a drag
            // off a button across the world — and one still in flight as the editor closes —
            // stays the game's until release (#262). The picker is no exception: its
            // eyedropper picks by playing the controller's use input, and the trigger the
            // picker button opened it with is still floating in the hand, so every frame it
            // was open picked something. The world sits behind the modal.
            if (Input.GetMouseButtonDown(0))
            {
                // Capture is decided only on the frame the press starts, and then holds however
                // the pointer moves.
                s_captured = ContainsPointer(mouse) || ModalOpen;
            }
            else if (!Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0))
            {
                s_captured = false;
            }

            // A field keeps hold while its own press travels — a dropdown row, a slider
            // moved over the world — but an idle one must not outlive the editor, or its
            // focus stays live past the last consumption point and a single key goes
            // nowhere (#271).
            if (!Input.GetMouseButton(0) && !Inspector.DropdownExpanded && !InputFieldFocused())
            {
                EventSystem system = EventSystem.current;
                GameObject selected = system != null ? system.currentSelectedGameObject : null;
                // Only selections under this canvas are cleared; a selection belonging to another
                // UI is left alone.
                if (selected != null && GUIManager.CustomGUIFront != null
                    && selected.transform.IsChildOf(GUIManager.CustomGUIFront.transform))
                {
                    system.SetSelectedGameObject(null);
                }
            }
        }

        /// <summary>Enables or disables each panel by the current body's role and the last frame's interaction.</summary>
        public static void Refresh()
        {
            if (!s_shown)
            {
                return;
            }
            // The canvas takes input only while the tools are ticking.
            UiKit.SetInteractive(PlanModeController.ToolsTicking);
            Toolbar.Tick();
            HeaderBar.Tick();
            HintBar.Tick();
            Inspector.Tick();
        }
    }
}
