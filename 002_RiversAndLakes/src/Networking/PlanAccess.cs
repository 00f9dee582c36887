using System.Collections.Generic;
using RiversAndLakes.Core;

namespace RiversAndLakes.Networking
{
    /// <summary>
    /// The sculpting permission of this client, and the peer bookkeeping that decides it on the server.
    ///
    /// The server decides each peer's permission and sends it as an event; the client only releases the
    /// tool once the server has allowed it.
    /// </summary>
    internal static class PlanAccess
    {
        /// <summary>How often the server re-checks connected peers. The events are the normal path; this
        /// catches changes no event reports, such as an admin's rank.</summary>
        private const float RecheckSeconds = 5.0f;

        /// <summary>How often a client asks again while it has no answer yet. The request is a courtesy to
        /// a server that was busy sending the world when the client arrived; <see cref="Tick"/> never waits
        /// for the answer.</summary>
        private const float RequestInterval = 2.0f;

        /// <summary>How long the server answers one peer at most this often. A second request inside the
        /// window is ignored, so a flood of requests cannot make the server check over and over.</summary>
        private const float AnswerCooldownSeconds = 1.0f;

        /// <summary>This client's permission, or absent while the server has not said yet.</summary>
        private static bool? s_verdict;

        /// <summary>When the next access request may go out; client side.</summary>
        private static float s_nextRequestTime;

        /// <summary>The permission each connected peer was last told, so a peer is only called again on change.</summary>
        private static readonly Dictionary<long, bool> s_sent = new Dictionary<long, bool>();

        /// <summary>When each peer's request was last answered, for the cooldown.</summary>
        private static readonly Dictionary<long, float> s_lastAnswer = new Dictionary<long, float>();

        /// <summary>Next time the server re-checks every connected peer (it cannot tell on its own when an
        /// admin changes their rank or the lists are edited).</summary>
        private static float s_nextRecheckTime;

        /// <summary>The permission the tool was last told about.</summary>
        private static bool s_shownGranted = true;

        /// <summary>Whether the tool is released. A dedicated server always is: it has no draw loop.</summary>
        internal static bool Granted
        {
            // The server side is always released; a client only after the server said yes.
            get { return PlanNetwork.IsServerSide || s_verdict == true; }
        }

        /// <summary>What the tool says while the server's answer is still coming.</summary>
        internal static string DeniedMessage
        {
            // With no answer yet the message says it is waiting; with a no, it says so.
            get { return s_verdict.HasValue
                ? "You are not allowed to shape rivers and lakes on this server."
                : "Rivers & Lakes: waiting for the server's permission…"; }
        }

        /// <summary>Whether a peer may sculpt here. Server only; absent settings behave as open.</summary>
        internal static bool IsPermitted(long peerId)
        {
            // Peer id 0 and this host's own UID are the host itself.
            if (peerId == 0 || peerId == ZNet.GetUID()) return true;

            // A missing Access setting reads as the mode's zero value.
            AccessMode mode = (AccessMode)(ServerSettings.Access == null ? 0 : (int)ServerSettings.Access.Value);
            if (mode == AccessMode.Everyone) return true;

            // Admins may always sculpt.
            string host = HostNameOf(peerId);
            // A peer whose account cannot be found is refused unless access is open.
            if (host == null) return false;
            try
            {
                // A failed admin check is logged and the peer falls through to the list.
                if (ZNet.instance != null && ZNet.instance.IsAdmin(host)) return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] admin check failed: " + e.Message);
            }

            if (mode == AccessMode.Whitelist)
            {
                // The list is parsed on every check, so an edit counts from the next check.
                return AccessList.Contains(AccessList.Parse(ServerSettings.AllowedPlayers?.Value), host);
            }
            // Any other mode refuses everyone but the host and admins.
            return false;
        }

        /// <summary>Whether a peer may change the server's rules. Server only.</summary>
        internal static bool IsAdmin(long peerId)
        {
            if (peerId == 0 || peerId == ZNet.GetUID()) return true;
            string host = HostNameOf(peerId);
            try
            {
                return host != null && ZNet.instance != null && ZNet.instance.IsAdmin(host);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] admin check failed: " + e.Message);
                return false;
            }
        }

        /// <summary>The account behind a peer id, for list entries and admin checks. Server only.</summary>
        private static string HostNameOf(long peerId)
        {
            try
            {
                // A peer without a socket has no account name, so it yields null.
                return PlanTransport.TryGetPeer(peerId, out ZNetPeer peer) && peer.m_socket != null ? peer.m_socket.GetHostName() : null;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] peer id lookup failed: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Once per frame, client or server: the server re-checks the peers on a timer, and the client asks
        /// again every few seconds while it has no answer, so a request lost while the server was busy
        /// sending the world cannot strand it.
        /// </summary>
        internal static void Tick()
        {
            // Hooking is retried every frame until the settings exist.
            HookSettings();

            // Real time, so pausing or time scale does not hold back rechecks or requests.
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (now >= s_nextRecheckTime)
                {
                    s_nextRecheckTime = now + RecheckSeconds;
                    foreach (long peerId in PlanTransport.PeerIds()) SendIfChanged(peerId);
                }
            }
            else if (ZNet.instance != null && !s_verdict.HasValue && PlanTransport.ServerPeerId != 0L
                && now >= s_nextRequestTime)
            {
                // Only the host is asked, and only until it has spoken.
                s_nextRequestTime = now + RequestInterval;
                PlanTransport.SendAccessRequest();
            }

            // The tool follows the permission whenever it changes.
            bool granted = Granted;
            // The shown state starts as true, so a client without an answer disables the tool on
            // its first Tick.
            if (granted != s_shownGranted)
            {
                s_shownGranted = granted;
                RiversAndLakes.PlanMode.HoeTool.SetAvailable(granted);
            }
        }

        /// <summary>Subscribes once to the server settings' change events, which flow over the normal
        /// config sync on a client; the next check sends corrected permissions to everyone.</summary>
        private static void HookSettings()
        {
            // Only Access is checked for null; AllowedPlayers is taken to exist along with it.
            if (s_settingsHooked || ServerSettings.Access == null) return;
            s_settingsHooked = true;
            // A recheck time of zero makes the next server Tick recheck every peer.
            ServerSettings.Access.SettingChanged += (sender, args) => s_nextRecheckTime = 0.0f;
            ServerSettings.AllowedPlayers.SettingChanged += (sender, args) => s_nextRecheckTime = 0.0f;
        }

        private static bool s_settingsHooked;

        /// <summary>A peer joined: tells it its permission now. Server side.</summary>
        internal static void OnPeerAdded(long peerId)
        {
            // Tell the new peer directly rather than waiting for the next recheck: it usually asks on
            // arrival anyway, but this closes the window where it would not have asked yet.
            s_sent.Remove(peerId);
            // The stale entry is removed first so the new peer is always sent its permission.
            SendIfChanged(peerId);
        }

        internal static void OnPeerRemoved(long peerId)
        {
            // Both records are dropped so a returning id starts with no cooldown and gets a fresh
            // send.
            s_sent.Remove(peerId);
            s_lastAnswer.Remove(peerId);
        }

        /// <summary>
        /// A peer asked for its permission. Answers now, unless the peer was answered this recently, in
        /// which case the request is ignored. Forced rather than through the diff, so a request whose
        /// answer went missing cannot stall until the next recheck.
        /// </summary>
        internal static void HandleRequest(long peerId)
        {
            // Clients ignore requests, and the host never asks itself.
            if (!PlanNetwork.IsServerSide || peerId == ZNet.GetUID()) return;

            float now = UnityEngine.Time.unscaledTime;
            float last;
            // For example, answered at 10.0 s, a request at 10.6 s is ignored and one at 11.0 s is
            // answered.
            if (s_lastAnswer.TryGetValue(peerId, out last) && now - last < AnswerCooldownSeconds) return;
            s_lastAnswer[peerId] = now;
            // Removing the record forces a send even when the permission did not change.
            s_sent.Remove(peerId);
            SendIfChanged(peerId);
        }

        /// <summary>An answer from the server, client side. Anyone can send this event, but only an answer
        /// that arrived from the server's own peer is believed: accepting one from a client would let that
        /// client release the tool for itself, or revoke another client's mid-edit.</summary>
        internal static void HandleVerdict(long senderPeerId, bool granted)
        {
            // Only the server's own peer is believed; the server itself ignores verdicts.
            if (PlanNetwork.IsServerSide || senderPeerId != PlanTransport.ServerPeerId) return;

            if (s_verdict != granted)
            {
                Plugin.Log.LogInfo(granted
                    ? "[RiversAndLakes] this server lets you shape rivers and lakes"
                    : "[RiversAndLakes] this server does not let you shape rivers and lakes");
            }
            s_verdict = granted;
        }

        /// <summary>A fresh world on the client: the next server's answer is what counts.</summary>
        internal static void Reset()
        {
            // Clearing the verdict hides the tool again, and a zero request time makes the client
            // ask on its next Tick.
            s_verdict = null;
            s_nextRequestTime = 0.0f;
            s_sent.Clear();
            s_lastAnswer.Clear();
            s_nextRecheckTime = 0.0f;
        }

        /// <summary>Sends this peer's permission unless the one they were last told is the same.</summary>
        private static void SendIfChanged(long peerId)
        {
            bool permitted = IsPermitted(peerId);
            bool sent;
            if (s_sent.TryGetValue(peerId, out sent) && sent == permitted) return;
            // The record is written only when the send succeeds, so a failed send is tried again
            // at the next recheck.
            if (PlanTransport.SendAccess(peerId, permitted)) s_sent[peerId] = permitted;
        }
    }
}
