using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.PlanMode;
using UnityEngine;

namespace RiversAndLakes.Networking
{
    /// <summary>
    /// The admin gate on reshaping a server's water (Server.Access). The server is
    /// the authority; every client holds a cached verdict for its own session,
    /// requested on join and refreshed whenever the rules or the player list
    /// change. With Access Open, nobody is ever denied.
    /// </summary>
    internal static class PlanAccess
    {
        private const float RecheckSeconds = 5f;
        private const float RequestInterval = 2f;
        private const float AnswerCooldownSeconds = 1f;
        private static readonly Dictionary<long, bool> s_sent = new();
        private static readonly Dictionary<long, float> s_lastAnswer = new();
        private static bool? s_verdict;
        private static float s_nextRequestTime;
        private static float s_nextRecheckTime;
        private static bool s_settingsHooked;
        private static bool s_shownGranted = true;

        /// <summary>Whether THIS client may shape water right now. The server and
        /// single player are always permitted; a client is permitted once the
        /// server has said so; and while waiting for an answer nobody may (a
        /// Whitelist grant must never be presumed).</summary>
        internal static bool Granted => PlanNetwork.IsServerSide || s_verdict == true;

        /// <summary>Why, while waiting for an answer — or for a verdict of no.</summary>
        internal static string DeniedMessage => s_verdict == null
            ? "Rivers & Lakes: waiting for the server's permission…"
            : "You are not allowed to shape rivers and lakes on this server.";

        /// <summary>Whether the player at player-list peer id <paramref name="peerId"/>
        /// may shape water, by the current rules.</summary>
        internal static bool IsPermitted(long peerId)
        {
            // Peer id 0 is how host-side and single-player submissions name themselves, and our
            // own UID covers the host checking its own edit; both pass before any rule is read.
            if (peerId == 0L || peerId == ZNet.GetUID()) return true; // ourselves (single player / our host-side check of our own edit)
            // Until the config is bound there is no Access setting, and the gate then behaves as
            // Open.
            AccessMode mode = ServerSettings.Access != null ? ServerSettings.Access.Value : AccessMode.Open;
            if (mode == AccessMode.Open) return true;

            string host = HostNameOf(peerId);
            if (host == null) return false; // unknown to us → not permitted (never grant on partial information)

            // Admins (ZNet's admin list) are always permitted.
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsAdmin(host)) return true;
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[RiversAndLakes] admin check failed: " + ex.Message); }

            // Reached only by non-admins, so Admin-only mode denies here; Whitelist grants only a
            // host name that appears in the parsed AllowedPlayers list.
            return mode == AccessMode.Whitelist && AccessList.Contains(AccessList.Parse(ServerSettings.AllowedPlayers?.Value), host);
        }

        /// <summary>The host name behind a connected player's peer id, read from the
        /// peer's socket, or null once the peer is gone — or cannot be read
        /// safely.</summary>
        private static string HostNameOf(long peerId)
        {
            try
            {
                // A peer that is gone or has no socket yields null, which IsPermitted reads as not
                // permitted.
                return PlanTransport.TryGetPeer(peerId, out ZNetPeer peer) && peer.m_socket != null ? peer.m_socket.GetHostName() : null;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] peer id lookup failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>Host (any play mode): re-derive this peer's verdict whenever the
        /// answer can have changed — rules changed, their player list changed, a
        /// join or a request reached us. Client (multiplayer): keep asking until
        /// the server has answered this session.</summary>
        internal static void Tick()
        {
            HookSettings();
            float now = Time.realtimeSinceStartup;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // The host re-derives every peer's verdict at most once per RecheckSeconds;
                // setting s_nextRecheckTime to 0 forces the check on the next tick.
                if (now >= s_nextRecheckTime)
                {
                    s_nextRecheckTime = now + RecheckSeconds;
                    // Everyone connected; the sent-cache makes settled verdicts free,
                    // and any list change reaches its player the very next tick.
                    foreach (long peerId in PlanTransport.PeerIds()) SendIfChanged(peerId);
                }
            }
            else if (ZNet.instance != null && s_verdict == null && PlanTransport.ServerPeerId != 0L && now >= s_nextRequestTime)
            {
                s_nextRequestTime = now + RequestInterval;
                PlanTransport.SendAccessRequest();
            }
            // The hoe tool is toggled only when the shown state flips; s_shownGranted starts true,
            // so a client that begins ungranted disables the tool on its first tick.
            bool granted = Granted;
            if (granted != s_shownGranted)
            {
                s_shownGranted = granted;
                HoeTool.SetAvailable(granted);
            }
        }

        /// <summary>Re-check when the gate itself changes (mode or list); wired
        /// lazily once config is bound.</summary>
        private static void HookSettings()
        {
            // Config may bind after the first ticks, so hooking is retried every tick until Access
            // exists, then done once so handlers are never added twice.
            if (s_settingsHooked || ServerSettings.Access == null) return;
            s_settingsHooked = true;
            ServerSettings.Access.SettingChanged += delegate { s_nextRecheckTime = 0f; };
            ServerSettings.AllowedPlayers.SettingChanged += delegate { s_nextRecheckTime = 0f; };
        }

        /// <summary>Server: a player just connected — (re)answer them.</summary>
        internal static void OnPeerAdded(long peerId)
        {
            // A fresh connection must receive a verdict even if an equal one was sent on an
            // earlier link under this id.
            s_sent.Remove(peerId); // the link may be brand-new
            SendIfChanged(peerId);
        }

        /// <summary>
        /// Server: forget the peer's cache and cooldown so a later peer under the same id starts
        /// clean.
        /// </summary>
        internal static void OnPeerRemoved(long peerId)
        {
            s_sent.Remove(peerId);
            s_lastAnswer.Remove(peerId);
        }

        /// <summary>Server: they are asking (announced join, or we are back) — answer.</summary>
        internal static void HandleRequest(long peerId)
        {
            if (!PlanNetwork.IsServerSide || peerId == ZNet.GetUID()) return;
            float now = Time.unscaledTime;
            // Answers at most once per AnswerCooldownSeconds per peer; a request inside that
            // window is dropped, and the client asks again after RequestInterval.
            if (s_lastAnswer.TryGetValue(peerId, out float last) && now - last < AnswerCooldownSeconds) return;
            s_lastAnswer[peerId] = now;
            s_sent.Remove(peerId); // a request outranks a cached verdict: send the truth now
            SendIfChanged(peerId);
        }

        /// <summary>Client: the server's answer for this session.</summary>
        internal static void HandleVerdict(long senderPeerId, bool granted)
        {
            // Only the server peer may set our verdict; on the host the verdict is never used,
            // because Granted is already true.
            if (PlanNetwork.IsServerSide || senderPeerId != PlanTransport.ServerPeerId) return;
            if (s_verdict != granted) Plugin.Log.LogInfo(granted
                ? "[RiversAndLakes] this server lets you shape rivers and lakes"
                : "[RiversAndLakes] this server does not let you shape rivers and lakes");
            s_verdict = granted;
        }

        /// <summary>Session end: forget the verdict; the next session asks again.</summary>
        internal static void Reset()
        {
            s_verdict = null;
            s_nextRequestTime = 0f;
            s_sent.Clear();
            s_lastAnswer.Clear();
            s_nextRecheckTime = 0f;
        }

        /// <summary>
        /// Sends only when the verdict differs from the last delivered one; the cache is updated
        /// only after a successful send, so a failed send is retried on the next recheck.
        /// </summary>
        private static void SendIfChanged(long peerId)
        {
            bool permitted = IsPermitted(peerId);
            if (s_sent.TryGetValue(peerId, out bool sent) && sent == permitted) return;
            if (PlanTransport.SendAccess(peerId, permitted)) s_sent[peerId] = permitted;
        }
    }
}
