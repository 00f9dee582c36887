/*
 * Ties PlanTransport's lifecycle to the network object's Harmony hooks: it binds when the network
 * wakes, abandons state on both shutdown paths and on destroy, and mirrors routed-RPC peer adds
 * and removes. Abandoning more than once is harmless, because after the first call the inactive
 * instance returns early.
 */
using System;
using HarmonyLib;

namespace RiversAndLakes.Networking
{
    [HarmonyPatch]
    internal static class PlanTransportPatches
    {
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void BindOnNetworkAwake()
        {
            PlanTransport.BindInstance();
        }

        /// <summary>
        /// as a finalizer this runs even when Shutdown throws, and it returns the exception
        /// unchanged, so the exception still propagates.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown", new[] { typeof(bool) })]
        [HarmonyFinalizer]
        private static Exception AfterShutdown(Exception __exception)
        {
            PlanTransport.AbandonInstance();
            return __exception;
        }

        [HarmonyPatch(typeof(ZNet), "ShutdownWithoutSave", new[] { typeof(bool) })]
        [HarmonyPrefix]
        private static void BeforeShutdownWithoutSave()
        {
            PlanTransport.AbandonInstance();
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        private static void BeforeDestroy()
        {
            PlanTransport.AbandonInstance();
        }

        /// <summary>
        /// a postfix, so the peer is already in the routed RPC when the plan handler is registered;
        /// removal is a prefix, so the handler is unregistered first.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "AddPeer")]
        [HarmonyPostfix]
        private static void AddPeer(ZNetPeer peer)
        {
            PlanTransport.AddPeer(peer);
        }

        [HarmonyPatch(typeof(ZRoutedRpc), "RemovePeer")]
        [HarmonyPrefix]
        private static void RemovePeer(ZNetPeer peer)
        {
            PlanTransport.RemovePeer(peer);
        }
    }
}
