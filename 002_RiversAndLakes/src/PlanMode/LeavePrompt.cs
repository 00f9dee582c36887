using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// The prompt that shows when the player tries to leave Plan Mode while some body has changes the host has not
    /// applied yet: Apply or Discard before the mode closes. "Discard" leaves without sending anything; "Apply" runs
    /// the normal flow and exits once the host accepts (on a rejection the prompt closes with the bodies left as
    /// edited so they can be fixed and retried).
    /// Modal: while it is up a blocker covers the screen, and the toggle key does not close Plan Mode.
    /// </summary>
    internal static class LeavePrompt
    {
        static RectTransform s_panel;
        static RectTransform s_blocker;
        static Text s_text;
        static Button s_apply;
        static Button s_discard;
        static Button s_stay;

        public static bool Visible => s_panel != null && s_panel.gameObject.activeSelf;

        public static void Show()
        {
            // Built hidden: the blocker and panel exist from here on, but nothing shows until
            // RequestExit asks. Show must run before any RequestExit can open the prompt, or it
            // finds no panel and does nothing.
            s_blocker = UiKit.Child(Jotunn.Managers.GUIManager.CustomGUIFront.transform, "RiversAndLakes_PromptBlocker");
            UiKit.Stretch(s_blocker, 0, 0, 0, 0);
            // The blocker is sized to the whole screen so clicks outside the panel do not reach
            // the plan behind it while the prompt is up.
            UiKit.Pausable(s_blocker);
            s_blocker.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.25f);
            s_blocker.gameObject.SetActive(false);

            s_panel = UiKit.Panel("RiversAndLakes_LeavePrompt", new Vector2(0.5f, 1f), new Vector2(0f, -70f), 560f, 112f);
            UiKit.VerticalGroup(s_panel.gameObject, 10, new RectOffset(18, 18, 14, 12));
            // The panel grows to fit the text, so a long list of body names in the multi-body
            // message still fits.
            s_panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            s_text = UiKit.Label(s_panel, "", 15, UiKit.Beige, false, TextAnchor.MiddleLeft, true);

            var row = UiKit.Row(s_panel, 32f, 8);
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
            s_apply = UiKit.Button(row, "Apply all", 140f, 32f, OnApply, 14);
            s_discard = UiKit.Button(row, "Discard all", 170f, 32f, OnDiscard, 14);
            s_stay = UiKit.Button(row, "Keep editing", 150f, 32f, Dismiss, 14);
            UiKit.ButtonText(s_apply).color = UiKit.Orange;

            s_panel.gameObject.SetActive(false);
        }

        public static void Hide()
        {
            // Every reference is cleared along with the objects, so Visible and Busy read false
            // after Hide instead of touching destroyed objects.
            UiKit.Destroy(ref s_panel);
            UiKit.Destroy(ref s_blocker);
            s_text = null;
            s_apply = null;
            s_discard = null;
            s_stay = null;
        }

        /// <summary>Whether the given pointer position is on the prompt — so a click there is not read as a click on the plan behind it.</summary>
        public static bool ContainsPointer(Vector2 screen) => Visible && UiKit.Contains(s_panel, screen);

        /// <summary>Asks when some body has unapplied changes, otherwise leaves. While an apply still waits for the
        /// host's answer it keeps waiting, unless that answer has stalled.</summary>
        public static void RequestExit()
        {
            if (Workspace.ApplyInFlight)
            {
                // A reply normally arrives within moments. If it has not, don't strand the player behind a modal
                // that never updates; leave and let the next entry reload the host's truth.
                if (!Workspace.ApplyStalled)
                {
                    PlanUi.Toast("Waiting for the host to answer the apply…");
                    return;
                }
                Plugin.Log.LogWarning("[RiversAndLakes] leaving plan mode without the host's answer to the last apply");
                Dismiss();
                PlanModeController.ConfirmExit();
                return;
            }

            // A second request while the prompt is already up changes nothing; the question stays
            // as first asked.
            if (Visible) return;

            var unapplied = new List<BodyEntry>();
            Workspace.ApplyOrder(unapplied);
            if (unapplied.Count == 0)
            {
                PlanModeController.ConfirmExit();
                return;
            }
            // With no UI there is no way to ask, so the request is dropped and the mode stays open
            // rather than leaving with unapplied changes.
            if (s_panel == null) return;                           // UI not ready — nothing to ask with

            s_text.text = unapplied.Count == 1
                ? $"{NameOf(unapplied[0])} has changes that aren't applied. Apply them before leaving plan mode?"
                : $"{unapplied.Count} bodies have changes that aren't applied ({Names(unapplied)}). Apply them before leaving plan mode?";
            SetButtons(true);
            s_blocker.gameObject.SetActive(true);
            // Blocker first, then panel, each moved last, so the panel sits above its own blocker
            // and both sit above other custom GUI.
            s_blocker.SetAsLastSibling();
            s_panel.gameObject.SetActive(true);
            s_panel.SetAsLastSibling();
        }

        static string NameOf(BodyEntry entry)
        {
            // The selected body's live name wins over the stored entry name, so a rename not yet
            // applied still shows in the prompt.
            return ReferenceEquals(entry, Workspace.Selected) && SelectedBody.Exists ? SelectedBody.DisplayName : entry.Name;
        }

        static string Names(List<BodyEntry> entries)
        {
            var sb = new StringBuilder();
            foreach (var entry in entries)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(NameOf(entry));
            }
            return sb.ToString();
        }

        /// <summary>Apply was clicked and the host has not answered yet.</summary>
        public static bool Busy => Visible && !s_apply.interactable;

        public static void Dismiss()
        {
            if (s_panel != null)
            {
                s_panel.gameObject.SetActive(false);
                s_blocker.gameObject.SetActive(false);
            }
        }

        static void OnApply()
        {
            // All three buttons go inert while the host's answer is awaited; Busy reads this
            // state.
            SetButtons(false);
            s_text.text = "Applying…";
            // allAccepted == false closes the prompt with the bodies left as edited, so they can be fixed and
            // applied again without leaving.
            if (!BuildMode.ApplyFromUi(allAccepted =>
            {
                Dismiss();
                if (allAccepted) PlanModeController.ConfirmExit();
            }))
            {
                // ApplyFromUi returning false means nothing went out and the callback never runs,
                // so the prompt must close here or it would stay stuck on "Applying…".
                Dismiss();                                         // nothing was sent
            }
        }

        static void OnDiscard()
        {
            // Nothing is sent — just leave.
            Dismiss();
            // ConfirmExit only marks the exit; the mode leaves at the next settle.
            PlanModeController.ConfirmExit();
        }

        static void SetButtons(bool interactable)
        {
            s_apply.interactable = interactable;
            s_discard.interactable = interactable;
            s_stay.interactable = interactable;
        }
    }
}
