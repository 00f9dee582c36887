/*
 * Keeps the mod's plan registry and world-generation state inside the world save by attaching
 * encoded blobs to the byte-array entry of one persistent carrier ZDO. On a server load,
 * ImportAndScrub lifts both blobs out of the live ZDOExtraData store, decodes the plans into
 * PlanNetwork and removes the values so vanilla never writes them again by itself. On save,
 * PrepareSaveBatch encodes everything on the main thread and resolves the carrier, and
 * InjectSaveBatch writes that batch into the save-only store, verifies it and discards the
 * prepared save if anything goes wrong. InjectSaveBatch relies on the carrier id that
 * PrepareSaveBatch's EnsureCarrier leaves in s_carrierId. Stored values that cannot be read are
 * held in s_retained and backed up to disk before any save may replace them. PlanStoreAlerts tells
 * players about failed imports and saves, and holds the host's logout and quit while a save would
 * fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.WorldGen;
using UnityEngine;

namespace RiversAndLakes.Persistence
{
    /// <summary>
    /// Persists the plan registry in the world save itself, so a plan and the
    /// terrain it has written always travel together.
    ///
    /// MECHANISM. Vanilla has one seam for unknown ZDO data: <c>ZDO.Save</c> only knows
    /// its four serializers, but it is handed <c>ZDOExtraData.s_byteArrays</c> — the setup
    /// of the zone the ZDO is saved in — and serializes every entry that is not one of its
    /// known keys. So we keep one persistent carrier ZDO, inject our blob into the save
    /// byte-array store of the prepared save only, and scrub it out of the live store
    /// again when the world is loaded.
    /// </summary>
    internal static class PlanStore
    {
        /// <summary>
        /// Its stable hash is the byte-array key under which the plan envelope is stored on the
        /// carrier.
        /// </summary>
        internal const string ContainerName = "riversandlakes_plans";

        /// <summary>Stable hash of the container's name; doubles as its dictionary key.</summary>
        internal static readonly int ContainerHash =
            StringExtensionMethods.GetStableHashCode(ContainerName);

        /// <summary>
        /// Its stable hash both creates the carrier ZDO and is how EnsureCarrier recognises an
        /// existing one.
        /// </summary>
        private const string CarrierPrefabName = "ww_planstore_carrier";

        /// <summary>Far outside every region, so a carrier can never share a region with a building.</summary>
        private static readonly Vector3 CarrierPosition = new Vector3(1600000f, 0f, 1600000f);

        /// <summary>
        /// Reflection handles are null when the field is not found; GetLiveByteArrays and
        /// CheckSaveable then report a changed vanilla signature instead of throwing.
        /// </summary>
        private static readonly FieldInfo LiveByteArraysField =
            AccessTools.Field(typeof(ZDOExtraData), "s_byteArrays");

        /// <summary>
        /// The save-only byte-array store for a prepared save; InjectSaveBatch writes our keys here
        /// and VerifyInjection reads them back.
        /// </summary>
        private static readonly FieldInfo SaveByteArraysField =
            AccessTools.Field(typeof(ZDOExtraData), "s_saveByteArrays");

        /// <summary>
        /// ZDOMan's prepared save; read to list the cloned ZDOs and set to null by
        /// DiscardPreparedSave.
        /// </summary>
        private static readonly FieldInfo SaveDataField =
            AccessTools.Field(typeof(ZDOMan), "m_saveData");

        // Stored values that could not be imported; they are backed up before any save
        // is allowed to overwrite them.
        private static readonly List<byte[]> s_retained = new List<byte[]>();

        /// <summary>
        /// Guards Initialize across sessions; ResetForNewSession leaves it set because the prefab
        /// and the quit hook outlive a session.
        /// </summary>
        private static bool s_prefabRegistered;
        /// <summary>
        /// Set at the very start of an import, so a failed import is not retried later in the same
        /// session.
        /// </summary>
        private static bool s_imported;
        private static bool s_importFailed;
        private static int s_importedPlans;
        /// <summary>
        /// Reason text of the failed import, shown by DescribeStatus and CompleteStartup.
        /// </summary>
        private static string s_importError;
        /// <summary>
        /// Carrier ZDO id; stays None until an import finds the blob or EnsureCarrier resolves one.
        /// Once set, HasSomethingToSave is true even with an empty registry, so an emptied registry
        /// still replaces the old stored value.
        /// </summary>
        private static ZDOID s_carrierId = ZDOID.None;
        private static string s_lastSaveOutcome = "no save this session";
        /// <summary>
        /// Set once a backup of s_retained succeeds; while it is non-null, BackUpRetained does
        /// nothing more and saves are no longer blocked.
        /// </summary>
        private static string s_backupPath;
        private static string s_backupError;
        /// <summary>
        /// Set by OnSaveAborted and cleared only by OnSaveStarted; PlanStoreAlerts and AllowExit
        /// read it through SaveFailure.
        /// </summary>
        private static string s_saveFailure;

        /// <summary>Why the last world save was refused, or null when saves are healthy.</summary>
        internal static string SaveFailure => s_saveFailure;

        /// <summary>
        /// Batch handed from PrepareSaveBatch to InjectSaveBatch: the encoded plan envelope, and
        /// world-generation bytes that may be null, in which case no world-generation key is
        /// written.
        /// </summary>
        internal sealed class SaveBatch
        {
            internal byte[] Plans;
            internal byte[] WorldGen;
        }

        /// <summary>True when a plan import failed.</summary>
        internal static bool ImportFailed => s_importFailed;

        /// <summary>
        /// Registers the empty prefab whose ZDO carries our blob, once the vanilla prefabs
        /// are available.
        /// </summary>
        /// <remarks>
        /// Jotunn's <see cref="PrefabManager.CreateEmptyPrefab(string, bool)"/> builds the GameObject
        /// with a BoxCollider plus MeshRenderer and MeshFilter components and returns
        /// null if a prefab of that name already exists. <see cref="ZNetView.m_persistent"/> is
        /// forced true: ZDOMan only saves ZDOs that are persistent, and the plan registry is
        /// stored on that carrier's ZDO.
        /// </remarks>
        internal static void Initialize()
        {
            // Only the first call subscribes the handler and hooks the quit gate.
            if (s_prefabRegistered) return;
            s_prefabRegistered = true;

            PrefabManager.OnVanillaPrefabsAvailable += RegisterCarrierPrefab;

            PlanStoreAlerts.Initialize();
        }

        private static void RegisterCarrierPrefab()
        {
            // The handler removes itself, so the prefab is built once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCarrierPrefab;

            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(CarrierPrefabName, true);
            // When the name is already taken, nothing is changed or added and the existing prefab
            // is used as it is.
            if (go == null)
            {
                Plugin.Log.LogWarning(
                    "[RiversAndLakes] plan-store carrier prefab already present; reusing it");
                return;
            }

            // Collider and mesh components are stripped so the carrier object has no collision or
            // visible mesh.
            UnityEngine.Object.DestroyImmediate(go.GetComponent<BoxCollider>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());

            ZNetView view = go.GetComponent<ZNetView>();
            if (view != null) view.m_persistent = true;

            // Registering with PrefabManager makes the prefab hash known to the game, so a ZDO
            // with that hash can be instantiated.
            PrefabManager.Instance.AddPrefab(go);

            RiversAndLakes.Plugin.Log.LogDebug(
                "[RiversAndLakes] plan-store carrier prefab registered");
        }

        /// <summary>
        /// Clears all per-session state, including the alerts and the world-generation store.
        /// </summary>
        internal static void ResetForNewSession()
        {
            // Everything below is per world; a later session must not inherit a failed import, a
            // retained value or a carrier id from another world.
            s_imported = false;
            s_importFailed = false;
            s_importedPlans = 0;
            s_importError = null;
            s_retained.Clear();
            s_carrierId = ZDOID.None;
            s_lastSaveOutcome = "no save this session";
            s_backupPath = null;
            s_backupError = null;
            s_saveFailure = null;
            PlanStoreAlerts.Reset();
            WorldGenStore.ResetForNewSession();
        }

        /// <summary>
        /// One-line state of the store.
        /// </summary>
        internal static string DescribeStatus()
        {
            // Each optional part appears only when its field is set, so a healthy store prints
            // just role, import and save fields.
            return "role=" + (PlanNetwork.IsServerSide ? "server" : "client")
                + ", imported=" + s_imported
                + ", importedPlans=" + s_importedPlans
                + ", carrier=" + (s_carrierId.IsNone() ? "none" : s_carrierId.ToString())
                + ", lastSave=" + s_lastSaveOutcome
                + (s_saveFailure != null ? ", SAVE FAILING: " + s_saveFailure : string.Empty)
                + (s_importFailed ? ", import failed: " + s_importError : string.Empty)
                + (s_backupPath != null ? ", backup=" + s_backupPath : string.Empty)
                + (s_backupError != null ? ", BACKUP FAILED: " + s_backupError : string.Empty);
        }

        /// <summary>
        /// Lifts the stored blob out of the world's persisted data before the game ever sees it.
        /// </summary>
        /// <remarks>
        /// Vanilla <c>ZDO.Save</c> writes every byte-array key of the ZDO's setup, so a value left
        /// in the live store would ride along into every later save and reach clients. We are the
        /// sole consumer, so nothing else may see it.
        /// </remarks>
        internal static void ImportAndScrub()
        {
            // Clients never import. The flag is set before any work, so an import that fails
            // halfway is still not run again.
            if (s_imported || !IsServerReady()) return;
            s_imported = true;

            // Null when the reflected field is missing or has a different type.
            Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> live = GetLiveByteArrays();
            if (live == null) { FailImport("vanilla ZDO byte-array store signature changed"); return; }
            // Before the plan pass: the world-generation state is taken out of the live
            // store first.
            ImportWorldGen(live);

            // Every entry holding our key is collected first, so more than one copy can be
            // detected before anything is changed.
            var holders = new List<KeyValuePair<ZDOID, byte[]>>();
            foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> zone in live)
            {
                byte[] bytes;
                if (zone.Value != null && zone.Value.TryGetValue(ContainerHash, out bytes))
                    holders.Add(new KeyValuePair<ZDOID, byte[]>(zone.Key, bytes));
            }
            // No holder means a world without stored plans; the carrier stays None and the
            // registry is left as it is.
            if (holders.Count == 0) return;
            if (holders.Count > 1)
            {
                // Which copy to trust is a guess; trusting neither keeps the next save from
                // overwriting the one that might be right.
                holders.ForEach(holder => s_retained.Add(holder.Value));
                // All copies go to s_retained, so FailImport backs every one up and later saves
                // are blocked until that backup exists.
                FailImport(holders.Count + " riversandlakes containers present (expected 1); refusing to load");
                return;
            }

            KeyValuePair<ZDOID, byte[]> found = holders[0];
            byte[] batchBytes;
            List<PlanDocument> documents;
            // Two layers: PlanStoreCodec unwraps the envelope and PlanCodec decodes the batch
            // inside it; failing either one counts as malformed.
            if (!PlanStoreCodec.TryDecode(found.Value, out batchBytes) ||
                !PlanCodec.TryDecodeBatch(batchBytes, out documents))
            {
                // A plan we cannot read must not be overwritten by the next save.
                s_retained.Add(found.Value);
                // The malformed value is not scrubbed and stays in the live store. Because the
                // same array is in s_retained, VerifyInjection tolerates it by reference.
                FailImport("stored registry value is malformed (" + (found.Value == null ? 0 : found.Value.Length) + " envelope bytes retained); starting empty");
                return;
            }

            // Scrubbing runs only after a successful decode, so a value is never removed before
            // its content has been taken.
            try { Scrub(found.Key, live); }
            catch (Exception error)
            {
                // A value we imported but cannot remove would ride along into this save too,
                // and then into the next one — so a scrub failure is escalated, not swallowed.
                s_retained.Add(found.Value);
                FailImport("live-store scrub failed", error);
                return;
            }

            // The entry the blob was read from becomes the carrier that EnsureCarrier checks
            // first.
            s_carrierId = found.Key;
            s_importedPlans = documents.Count;

            // Registry changes are applied only after the scrub succeeds, so a failed import
            // leaves the registry empty.
            PlanNetwork.ApplyFullRegistry(documents, "save load",
                PlanNetwork.RegistryChange.Load);

            Plugin.Log.LogInfo(
                "[RiversAndLakes] imported " + documents.Count + " plan(s) from the world store "
                + "(digest " + PlanRegistryDigest(documents) + "), scrubbed the live value");
        }

        /// <summary>
        /// Splits this save's world-generation blob out of the live store and into
        /// <see cref="WorldGenStore"/>. Removing it here, unconditionally, keeps it out of
        /// every later save of the run.
        /// </summary>
        private static void ImportWorldGen(Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> live)
        {
            // Unlike the plan pass, several holders are not refused; every copy goes to
            // WorldGenStore.Import, which handles them.
            var found = new List<byte[]>();
            var holders = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> zone in live)
            {
                byte[] bytes;
                if (zone.Value != null && zone.Value.TryGetValue(WorldGenStore.ContainerHash, out bytes))
                {
                    found.Add(bytes);
                    holders.Add(zone.Key);
                }
            }
            // Removal runs in a second loop because changing live while enumerating it would
            // throw.
            foreach (ZDOID id in holders)
            {
                BinarySearchDictionary<int, byte[]> zone = live[id];
                zone.Remove(WorldGenStore.ContainerHash);
                // An emptied setup is dropped, as Scrub does for plans.
                if (zone.Count == 0) live.Remove(id);
            }
            // Called even when nothing was found, so WorldGenStore always gets the result of this
            // load.
            WorldGenStore.Import(found);
        }

        private static string BackupStem(string folder)
        {
            // Backups go under the BepInEx root; CreateDirectory does nothing when the folder
            // already exists.
            string directory = Path.Combine(Paths.BepInExRootPath, "RiversAndLakes", folder);
            Directory.CreateDirectory(directory);
            // Falls back to "world" when there is no host world to name the file after.
            string world_name = ZNet.GetWorldIfIsHost()?.m_name ?? "world";
            // Characters not allowed in file names become underscores, so any world name gives a
            // usable path.
            foreach (char c in Path.GetInvalidFileNameChars()) world_name = world_name.Replace(c, '_');
            // The stem is the world name, a hyphen and the local date and time to the second;
            // callers add the suffix and extension.
            return Path.Combine(directory, world_name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }

        /// <summary>Removes only our key, and only from the entry we read it out of.</summary>
        private static void Scrub(ZDOID uid, Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> live)
        {
            BinarySearchDictionary<int, byte[]> zone;
            // A missing entry, a null setup or a key that is already gone all throw;
            // ImportAndScrub catches this and treats it as a failed import.
            if (!live.TryGetValue(uid, out zone) || zone == null || !zone.Remove(ContainerHash))
                throw new InvalidOperationException("container vanished during scrub");

            // An emptied setup is dropped rather than kept as an empty entry.
            if (zone.Count == 0) live.Remove(uid);

            // Final sweep over every entry: ImportAndScrub has already refused multiple holders,
            // so this only trips if another copy is still present.
            foreach (BinarySearchDictionary<int, byte[]> remaining in live.Values)
                if (remaining != null && remaining.ContainsKey(ContainerHash))
                    throw new InvalidOperationException("a riversandlakes value survived the scrub");
        }

        private static void FailImport(string reason, Exception error = null)
        {
            // Called at most once per import, since every path that calls it returns right after.
            s_importFailed = true;
            s_importError = reason;
            Plugin.Log.LogError("[RiversAndLakes] plan-store import failed; startup continues with an empty registry " +
                "(stored bytes retained): " + reason + (error != null ? " — " + error : string.Empty));
            // The backup is tried at once, so the alert can tell players whether the stored data
            // was saved.
            BackUpRetained();
            PlanStoreAlerts.ImportFailed(s_backupPath != null);
        }

        private static void BackUpRetained()
        {
            // No-op with nothing retained or after a success; a failed attempt leaves the path
            // null, so PrepareSaveBatch tries again.
            if (s_retained.Count == 0 || s_backupPath != null) return;
            try
            {
                string stem = BackupStem("failed-imports");
                for (int i = 0; i < s_retained.Count; i++)
                    File.WriteAllBytes(stem + (s_retained.Count > 1 ? "-" + i : string.Empty) + ".plans", s_retained[i]);
                // With several files the recorded path uses "-*" to stand for the whole numbered
                // set.
                s_backupPath = stem + (s_retained.Count > 1 ? "-*" : string.Empty) + ".plans";
                Plugin.Log.LogWarning(
                    "[RiversAndLakes] backed up " + s_retained.Count + " unreadable stored plan value(s) to " + s_backupPath);
            }
            catch (Exception error)
            {
                // Only the message is kept; CheckSaveable and PrepareSaveBatch quote it as the
                // reason saves are refused.
                s_backupError = error.Message;
                Plugin.Log.LogError(
                    "[RiversAndLakes] could not back up the unreadable stored plans; world saves "
                    + "with plans are refused until it can: " + error);
            }
        }

        /// <summary>
        /// Logs the outcome of the import once the world has started. A failed import is
        /// logged, not thrown — the world must still load; it just does so without the
        /// previously saved plans.
        /// </summary>
        internal static void CompleteStartup()
        {
            // Only the server imports, so only the server reports.
            if (!IsServerReady()) return;
            if (s_importFailed)
                Plugin.Log.LogWarning("[RiversAndLakes] plan persistence loaded in a degraded state: " + s_importError);
            else if (s_importedPlans == 0)
                Plugin.Log.LogInfo("[RiversAndLakes] no stored plans in this world");
        }

        // ------------------------------------------------------------------
        // Save point
        // ------------------------------------------------------------------

        /// <summary>
        /// Prepares the world-save batch on the main thread. Carrier resolution and both
        /// codec paths can therefore veto the save cleanly.
        /// </summary>
        internal static SaveBatch PrepareSaveBatch()
        {
            // Null means nothing of ours to store, and InjectSaveBatch then returns without
            // touching the save.
            if (!HasSomethingToSave()) return null;

            // Runs before any encoding so the save is refused before the carrier is created or
            // marked dirty.
            if (s_retained.Count > 0 && s_backupPath == null)
            {
                // An unreadable stored value can never enter the registry, so a save would
                // replace the only copy that still holds those edits. Back it up first.
                BackUpRetained();
                if (s_backupPath == null)
                    throw new PlanStoreException("the unreadable stored plans could not be backed up (" + s_backupError + "); not saving over them");
            }

            SaveBatch batch = new SaveBatch();
            try
            {
                // Resolving the carrier first fixes s_carrierId, which InjectSaveBatch looks for
                // among the prepared ZDOs.
                EnsureCarrier();
            }
            catch (Exception error)
            {
                // Every failure is wrapped in PlanStoreException, the type OnSaveAborted takes to
                // record and announce the veto.
                throw new PlanStoreException("plan carrier resolution failed", error);
            }

            try
            {
                byte[] batchBytes = PlanNetwork.Registry.EncodeBatch();
                // Set before the envelope is encoded, so an envelope failure leaves this
                // "preparing" text in the status.
                s_lastSaveOutcome = "preparing batch (" + PlanNetwork.Registry.Count + " plan(s))";
                batch.Plans = PlanStoreCodec.Encode(batchBytes);
            }
            catch (Exception error)
            {
                throw new PlanStoreException("plan registry encoding failed", error);
            }

            try
            {
                // May return null, which InjectSaveBatch reads as no world-generation key to
                // write.
                batch.WorldGen = WorldGenStore.EncodeForSave();
            }
            catch (Exception error)
            {
                // Vetoes the world save on the main thread; the autosave timer retries.
                throw new PlanStoreException("world-generation state encoding failed", error);
            }

            return batch;
        }

        private static bool HasSomethingToSave()
        {
            // Only a ready server with a ZDOMan saves, and only when there are plans, a known
            // carrier or world-generation state.
            return IsServerReady()
                && ZDOMan.instance != null
                && (PlanNetwork.Registry.Count > 0 || !s_carrierId.IsNone()
                    || WorldGenStore.HasSomething);
        }

        /// <summary>
        /// Runs the save checks and both codecs without saving, and reports the first reason
        /// a save would fail. The empty fast path (nothing to save) returns true without
        /// touching vanilla state.
        /// </summary>
        internal static bool CheckSaveable(out string reason)
        {
            reason = null;
            if (!HasSomethingToSave()) return true;

            // The same reflection handles injection depends on; a missing one would make the real
            // save fail.
            if (LiveByteArraysField == null || SaveByteArraysField == null || SaveDataField == null)
            {
                reason = "vanilla save byte-array store signature changed";
            }
            else if (s_retained.Count > 0 && s_backupPath == null)
            {
                // A save now would destroy the only copy of the unreadable stored value.
                reason = "the unreadable stored plans could not be backed up (" + s_backupError + ")";
            }
            else
            {
                try
                {
                    // The encoded results are discarded; only whether either codec throws matters.
                    PlanStoreCodec.Encode(PlanNetwork.Registry.EncodeBatch());
                    WorldGenStore.EncodeForSave();
                }
                catch (Exception error)
                {
                    reason = "plan registry or world-generation state encoding failed: " + error.Message;
                }
            }
            // True means no reason was found, including the empty fast path.
            return reason == null;
        }

        /// <summary>A save prepare was vetoed: the world is not written, and the autosave
        /// timer retries. Loud, because a world that silently stops saving is how edits
        /// are lost.</summary>
        internal static void OnSaveAborted(PlanStoreException error)
        {
            // The inner message is appended, for example "plan registry encoding failed: "
            // followed by the codec's message.
            s_saveFailure = error.Message + (error.InnerException != null
                ? ": " + error.InnerException.Message : string.Empty);
            s_lastSaveOutcome = "save aborted: " + s_saveFailure;
            // Starts the repeating save alert that Tick keeps up until SaveFailure is cleared.
            PlanStoreAlerts.SaveFailed();
        }

        internal static void OnSaveStarted()
        {
            // Only a save that follows a failure clears it, so the recovery message is shown once
            // per run of failures.
            if (s_saveFailure != null)
            {
                s_saveFailure = null;
                Plugin.Log.LogInfo("[RiversAndLakes] world saves again after an aborted save");
                PlanStoreAlerts.SaveRecovered();
            }
        }

        // ------------------------------------------------------------------
        // Injection
        // ------------------------------------------------------------------

        /// <summary>
        /// Puts the prepared batch into the save byte-array store for exactly one world
        /// save. If injection itself fails, the prepared save is discarded.
        /// </summary>
        internal static void InjectSaveBatch(ZDOMan manager, SaveBatch batch)
        {
            // A null batch or a batch without plans writes nothing; this is the PrepareSaveBatch
            // "nothing to save" case.
            if (batch?.Plans == null) return;
            byte[] plans = batch.Plans;

            try
            {
            // The throw expressions sit inside the try, so a changed signature also discards the
            // prepared save.
            Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> saveByteArrays =
                SaveByteArraysField?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>
                ?? throw new PlanStoreException("vanilla save byte-array store signature changed");
            // The prepared save holds the clone of every ZDO to be written; the carrier
            // must be among them.
            List<ZDO> preparedZdos = GetPreparedZdos(manager)
                ?? throw new PlanStoreException("prepared ZDO clone signature changed");
            // The id from PrepareSaveBatch's EnsureCarrier; the carrier must be both in the frozen
            // clone list and persistent there.
            ZDOID carrierId = s_carrierId;
            bool hasCarrier = false;
            foreach (ZDO candidate in preparedZdos)
            {
                if (candidate != null && candidate.Persistent && candidate.m_uid == carrierId)
                {
                    hasCarrier = true;
                    break;
                }
            }

            // The live ZDO must also still exist and be persistent; otherwise the saved entry
            // would have no carrier.
            ZDO carrier = manager.GetZDO(carrierId);
            if (!hasCarrier || carrier == null || !carrier.Persistent)
                throw new PlanStoreException("frozen save clone is missing the persistent plan carrier " + carrierId);

            // REPLACE, do not add to, the dictionary that was already there. Other payloads
            // of the carrier are copied over; our own keys are written fresh.

            var batchForZone = new BinarySearchDictionary<int, byte[]>();
            // Other keys on the carrier are copied with cloned arrays. Our two keys are skipped,
            // so a world-generation value from an earlier batch is not carried over when this
            // batch has none.
            BinarySearchDictionary<int, byte[]> existing;
            if (saveByteArrays.TryGetValue(carrierId, out existing) && existing != null)
                foreach (KeyValuePair<int, byte[]> pair in existing)
                {
                    if (pair.Key != ContainerHash && pair.Key != WorldGenStore.ContainerHash)
                        batchForZone.Add(pair.Key, pair.Value == null ? null : (byte[])pair.Value.Clone());
                }
            // A copy, so the dictionary the save serializes owns its bytes.
            byte[] heldBytes = new byte[plans.Length];
            Array.Copy(plans, heldBytes, plans.Length);

            batchForZone.Add(ContainerHash, heldBytes);
            byte[] worldGenBytes = batch.WorldGen != null
                ? (byte[])batch.WorldGen.Clone() : null;
            if (worldGenBytes != null)
                batchForZone.Add(WorldGenStore.ContainerHash, worldGenBytes);
            // Assignment replaces any existing entry for the carrier instead of merging into it.
            saveByteArrays[carrierId] = batchForZone;
            // Checks that the bytes are now in the save store and that they did not reach the live
            // store.
            VerifyInjection(carrierId, ContainerHash, heldBytes);
            if (worldGenBytes != null)
                VerifyInjection(carrierId, WorldGenStore.ContainerHash, worldGenBytes);
            // The status records the plan count, the first 12 characters of the registry digest
            // and the world-generation size.
            s_lastSaveOutcome = "injected " + PlanNetwork.Registry.Count + " plan(s), digest "
                + PlanNetwork.Registry.Digest().Substring(0, 12)
                + (worldGenBytes != null ? ", world-generation state "
                    + worldGenBytes.Length + " bytes" : string.Empty);
            Plugin.Log.LogInfo("[RiversAndLakes] " + s_lastSaveOutcome);
            }
            catch (PlanStoreException)
            {
                // The prepared save is discarded before rethrowing, so a save with a half-written
                // store never goes ahead.
                DiscardPreparedSave(manager);
                throw;
            }
            catch (Exception error)
            {
                DiscardPreparedSave(manager);
                // Any other error is wrapped, so callers only have to handle PlanStoreException.
                throw new PlanStoreException("plan save-store injection failed", error);
            }
        }

        private static void VerifyInjection(ZDOID id, int key, byte[] expected)
        {
            byte[] liveValue;
            // The value must be in the save store, and must not be in the live store
            // unless it is one of the retained, unreadable values.
            Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> clone =
                SaveByteArraysField?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>;
            BinarySearchDictionary<int, byte[]> cloneList;
            byte[] cloneValue;
            // Compared byte by byte, not by reference, so a changed value is also caught.
            if (clone == null || !clone.TryGetValue(id, out cloneList) || cloneList == null
                || !cloneList.TryGetValue(key, out cloneValue) || !BytesEqual(expected, cloneValue))
                throw new PlanStoreException("plan save-only injection verification failed for " + id);

            Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> live = GetLiveByteArrays();
            BinarySearchDictionary<int, byte[]> zone;
            // A live value under our key on the carrier fails the check unless it is the very
            // array kept in s_retained from a failed import.
            if (live != null && live.TryGetValue(id, out zone) && zone != null
                && zone.TryGetValue(key, out liveValue)
                && !s_retained.Exists(retained => object.ReferenceEquals(retained, liveValue)))
                throw new PlanStoreException("plan injection leaked into the live ZDO store");
        }

        /// <summary>
        /// Resolves the one carrier ZDO, reusing it across loads and saves. A ZDO is reused only
        /// when it is valid, persistent AND still carries the carrier prefab hash.
        /// </summary>
        private static void EnsureCarrier()
        {
            ZDOMan manager = ZDOMan.instance;
            // Same hash the carrier is created with, so reuse and lookup agree.
            int prefabHash = CarrierPrefabName.GetStableHashCode();

            // The cached id is trusted only while it still names a valid, persistent ZDO with the
            // carrier prefab.
            if (!s_carrierId.IsNone())
            {
                ZDO cached = manager.GetZDO(s_carrierId);
                if (cached != null && cached.IsValid() && cached.Persistent && cached.GetPrefab() == prefabHash)
                {
                    // Even a reused carrier is marked dirty, so its sector is part of every save.
                    MarkCarrierChunkDirty(manager, cached);
                    return;
                }
                Plugin.Log.LogWarning("[RiversAndLakes] plan carrier ZDO disappeared; resolving a fresh one");
                s_carrierId = ZDOID.None;
            }

            // Searches the carrier's sector, so a ZDO we forgot is still found.
            List<ZDO> found = new List<ZDO>();
            // Searches only the zone containing CarrierPosition, which holds every carrier this
            // code creates.
            manager.FindSectorObjects(ZoneSystem.GetZone(CarrierPosition), new SimulationDistance(0, 0, false), found, null);

            // Only ZDOs with the carrier prefab hash count.

            ZDO existing = null;
            int found_count = 0;
            // Counts every match instead of stopping at the first, so duplicates can be refused.
            foreach (ZDO zdo in found)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == prefabHash)
                {
                    existing = zdo;
                    found_count++;
                }
            }

            // Two live carriers means one of them holds a stale registry. Refusing to
            // guess stops the next save from persisting the wrong one.
            if (found_count > 1)
                throw new PlanStoreException("world contains " + found_count + " plan carriers; refusing to pick one");

            // A single match is adopted as the carrier, which covers a carrier whose id was lost,
            // for example after a failed import.
            if (existing != null)
            {
                // A non-persistent carrier would save nothing, so a persistence flag that
                // drifted off is an error.
                if (!existing.Persistent)
                    throw new PlanStoreException("plan carrier ZDO lost its persistent flag");
                s_carrierId = existing.m_uid;
                MarkCarrierChunkDirty(manager, existing);
                return;
            }

            // Created only when no carrier exists in the zone; the prefab is also set explicitly
            // and the rotation fixed.
            ZDO created = manager.CreateNewZDO(CarrierPosition, prefabHash);
            created.SetPrefab(prefabHash);
            created.SetRotation(Quaternion.identity);
            // Persistence is forced, because a non-persistent ZDO is left out of the save.
            created.Persistent = true;
            s_carrierId = created.m_uid;
            MarkCarrierChunkDirty(manager, created);
            Plugin.Log.LogInfo("[RiversAndLakes] created plan carrier ZDO " + created.m_uid);
        }

        // Marks the sector of a persistent carrier dirty so the carrier is part of the save.
        private static void MarkCarrierChunkDirty(ZDOMan manager, ZDO carrier)
        {
            // Non-persistent ZDOs are never saved, so their sector is not marked.
            if (!carrier.Persistent) return;
            manager.SetDirtySector(carrier);
        }

        // --- small helpers ------------------------------------------------

        /// <summary>
        /// The digest of the documents actually imported.
        /// </summary>
        private static string PlanRegistryDigest(List<PlanDocument> documents)
        {
            // Re-encodes the imported documents and keeps the first 12 characters, matching the
            // prefix logged on injection.
            return PlanCodec.Digest(PlanCodec.EncodeBatch(documents)).Substring(0, 12);
        }

        private static bool IsServerReady()
        {
            // Any exception while asking counts as not ready, so early calls during startup simply
            // return.
            try { return ZNet.instance != null && ZNet.instance.IsServer(); }
            catch { return false; }
        }

        private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> GetLiveByteArrays()
        {
            // Null when the field is missing or holds a different type.
            return LiveByteArraysField?.GetValue(null)
                as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>;
        }

        private static List<ZDO> GetPreparedZdos(ZDOMan manager)
        {
            // Null when there is no prepared save, which InjectSaveBatch reports as a changed
            // signature.
            object save = SaveDataField?.GetValue(manager);
            if (save == null) return null;
            Type type = save.GetType();
            // Two layouts are handled: chunk entries whose Item2 holds a list of ZDOs, or else a
            // flat m_zdos list.
            var chunks = AccessTools.Field(type, "m_objectsByChunk")?.GetValue(save) as System.Collections.IEnumerable;
            if (chunks != null)
            {
                var all = new List<ZDO>();
                foreach (object chunk in chunks)
                {
                    if (chunk == null) continue;
                    // Item2 is read by reflection, so any chunk type that exposes a ZDO list that
                    // way is accepted.
                    var bucket = chunk.GetType().GetProperty("Item2")?.GetValue(chunk) as List<ZDO>;
                    if (bucket != null) all.AddRange(bucket);
                }
                return all;
            }
            return AccessTools.Field(type, "m_zdos")?.GetValue(save) as List<ZDO>;
        }

        private static void DiscardPreparedSave(ZDOMan manager)
        {
            try
            {
                List<ZDO> zdos = GetPreparedZdos(manager);
                if (zdos != null)
                {
                    // Each cloned ZDO is reset and the list emptied before the save data is
                    // cleared.
                    foreach (ZDO zdo in zdos) zdo?.Reset();
                    zdos.Clear();
                }
                // With m_saveData null and the save store cleared, no partly prepared save remains
                // to be written.
                SaveDataField.SetValue(manager, null);
                ZDOExtraData.ClearSave();
            }
            catch (Exception error)
            {
                // Errors here are only logged, so the exception that started the discard is the
                // one that propagates.
                Plugin.Log.LogError("[RiversAndLakes] prepared-save discard failed after injection failure: " + error);
            }
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            // A null on either side counts as unequal, so a missing stored value never passes
            // verification.
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// Shows plan-store problems to players and holds the host's exit while a save would fail. Save
    /// alerts repeat every SaveRepeatSeconds until saves recover; an import alert is shown
    /// ImportRepeats times, ImportRepeatSeconds apart, once someone can see it. All timing is
    /// driven by Tick on the main thread.
    /// </summary>
    internal static class PlanStoreAlerts
    {
        private const float SaveRepeatSeconds = 30f;
        private const int ImportRepeats = 3;
        private const float ImportRepeatSeconds = 20f;
        // A dedicated host waits until at least one player is connected — before
        // then there is nobody to tell.
        private const float ImportFirstPeerDelaySeconds = 10f;
        private const string Red = "<color=#FF5A45>";
        private const string Green = "<color=#7CD67C>";

        private static bool s_importFailed;
        private static bool s_importBackedUp;
        private static int s_importShown;
        /// <summary>
        /// Positive infinity means no alert is scheduled; comparisons with it are never reached in
        /// Tick.
        /// </summary>
        private static float s_nextSaveAlert = float.PositiveInfinity;
        private static float s_nextImportAlert = float.PositiveInfinity;
        /// <summary>
        /// True while the exit popup is open, so a second exit request does not push another popup.
        /// </summary>
        private static bool s_exitPopupOpen;
        /// <summary>
        /// Set when the player confirms leaving unsaved; later exit requests in the session then
        /// pass straight through.
        /// </summary>
        private static bool s_exitConfirmed;
        private static bool s_quitHooked;

        internal static void Initialize()
        {
            if (s_quitHooked) return;
            s_quitHooked = true;
            // Returning false cancels the quit. Passing Application.Quit lets a confirmed popup
            // quit again, and s_exitConfirmed lets that second quit through.
            Application.wantsToQuit += delegate { return AllowExit(Application.Quit); };
        }

        /// <summary>
        /// Session boundary — a quit declined once must not hold a second session.
        /// </summary>
        internal static void Reset()
        {
            // Clears every schedule and flag, including a confirmed or open exit popup from the
            // previous session.
            s_nextSaveAlert = float.PositiveInfinity;
            s_importFailed = false;
            s_importBackedUp = false;
            s_importShown = 0;
            s_nextImportAlert = float.PositiveInfinity;
            s_exitPopupOpen = false;
            s_exitConfirmed = false;
        }

        /// <summary>
        /// Announces a failed save now and repeats it until saves recover.
        /// </summary>
        internal static void SaveFailed()
        {
            BroadcastSaveFailure();
            // Unscaled time keeps the repeat running while game time is slowed or paused.
            s_nextSaveAlert = Time.unscaledTime + SaveRepeatSeconds;
        }

        internal static void SaveRecovered()
        {
            // Stops the repeat at once instead of waiting for Tick to see the cleared failure.
            s_nextSaveAlert = float.PositiveInfinity;
            Broadcast(Green + "Rivers and Lakes: the world saves again.</color>");
        }

        internal static void ImportFailed(bool backedUp)
        {
            s_importFailed = true;
            s_importBackedUp = backedUp;
            s_importShown = 0;
            // Not scheduled here; Tick picks the first showing once there is someone to tell.
            s_nextImportAlert = float.PositiveInfinity;
        }

        /// <summary>Called from the base mod's Update, on the main thread.</summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;

            if (now >= s_nextSaveAlert)
            {
                // A due alert with no failure left just stops the repeat without showing anything.
                if (PlanStore.SaveFailure == null) s_nextSaveAlert = float.PositiveInfinity;
                else
                {
                    BroadcastSaveFailure();
                    s_nextSaveAlert = now + SaveRepeatSeconds;
                }
            }

            // Nothing more to do after ImportRepeats showings or when no import failed.
            if (!s_importFailed || s_importShown >= ImportRepeats) return;
            if (float.IsPositiveInfinity(s_nextImportAlert))
            {
                // A client host's own HUD is already up; a dedicated one shows
                // nothing of it, so wait until there is someone to tell.
                if (Player.m_localPlayer != null)
                {
                    // Shown at once when this machine has a local player.
                    s_nextImportAlert = now;
                }
                else if (ZNet.instance != null && ZNet.instance.IsDedicated()
                         && ZNet.instance.GetPeers().Count > 0)
                {
                    s_nextImportAlert = now + ImportFirstPeerDelaySeconds;
                }
                // Returns while no one can see it; on a dedicated host the first alert then
                // follows ImportFirstPeerDelaySeconds after a peer connects.
                return;
            }
            if (now >= s_nextImportAlert)
            {
                // With the constants above an import alert appears at the first time, 20 seconds
                // later and 40 seconds later, then stops.
                s_importShown++;
                s_nextImportAlert = now + ImportRepeatSeconds;
                Broadcast(Red + "RIVERS AND LAKES NOT LOADED</color>\nThis world's stored rivers and lakes could not be read, so it runs without them.\n"
                    + (s_importBackedUp ? "The stored data was backed up. " : string.Empty)
                    + "Host: see the BepInEx log.");
            }
        }

        private static void BroadcastSaveFailure()
        {
            Broadcast(Red + "WORLD NOT SAVED</color>\nRivers and Lakes could not store its water, so the world save was cancelled.\n"
                + "Nothing since the last good save is on disk. Host: see the BepInEx log.");
        }

        private static void Broadcast(string text)
        {
            MessageHud hud = MessageHud.instance;
            // Without the HUD or the routed RPC there is nobody to tell.
            if (hud == null || ZRoutedRpc.instance == null)
            {
                // Logged instead, so the text is not lost.
                Plugin.Log.LogWarning("[RiversAndLakes] no message HUD to show a plan-store alert: " + text);
                return;
            }
            // Shown in the centre of the screen of every player.
            hud.MessageAll(MessageHud.MessageType.Center, text);
        }

        // --- The host's own exit ---
        // Logout is where a host's unsaved edits would be lost, so it is gated: the
        // prefix runs the same save check the world save vetoes on and lets every
        // clean exit through.
        [HarmonyPatch(typeof(Menu), nameof(Menu.Logout))]
        internal static class MenuLogoutGate
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original Logout.
            /// </summary>
            [HarmonyPrefix]
            private static bool HoldUnsavedLogout(Menu __instance)
            {
                // Logout itself is passed in, so a confirmed popup calls it again and this prefix
                // then lets it run.
                return AllowExit(__instance.Logout);
            }
        }

        /// <returns>True when the caller may proceed; false leaves the world untouched.</returns>
        internal static bool AllowExit(Action leave)
        {
            // While the popup is open this returns false without checking again; after a confirm
            // it returns true.
            if (s_exitConfirmed || s_exitPopupOpen) return s_exitConfirmed;
            // No world running means nothing can be lost.
            if (ZNet.instance == null || Game.instance == null) return true;   // no world
            // Only a hosting game client is held; clients and dedicated servers exit freely.
            if (!ZNet.instance.IsServer() || ZNet.instance.IsDedicated()) return true;

            // After a failed save, try once more before deciding; otherwise check
            // whether a save would succeed.
            string reason;
            try
            {
                // The reason is read after the retry, so a retry that clears SaveFailure lets the
                // exit through.
                if (PlanStore.SaveFailure != null) ZNet.instance.Save(true, false, false);
                reason = PlanStore.SaveFailure;
                // With no recorded failure, CheckSaveable runs the codecs to see whether the save
                // on exit would fail.
                if (reason == null && !PlanStore.CheckSaveable(out reason))
                    Plugin.Log.LogError("[RiversAndLakes] the exit save would fail: " + reason);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError("[RiversAndLakes] exit save check threw; not holding the exit: " + error);
                // A throwing check never traps the player in the world.
                return true;
            }
            if (reason == null) return true;

            // Set before the popup so that exit requests arriving meanwhile are held without
            // another popup.
            s_exitPopupOpen = true;
            UnifiedPopup.Push(new YesNoPopup(
                "World not saved",
                "Rivers and Lakes could not store its rivers and lakes, so the world save was cancelled:\n"
                    + reason + "\n\nIf you leave now, everything since the last successful save "
                    + "is lost. Details are in BepInEx/LogOutput.log.\n\nLeave anyway?",
                () =>
                {
                    // Confirming closes the popup, marks the exit confirmed and calls the held
                    // exit, which this method then lets through.
                    UnifiedPopup.Pop();
                    s_exitPopupOpen = false;
                    s_exitConfirmed = true;
                    Plugin.Log.LogWarning("[RiversAndLakes] leaving the world unsaved (confirmed): " + reason);
                    leave();
                },
                () =>
                {
                    // Declining only closes the popup; the world keeps running and the next exit
                    // request checks again.
                    UnifiedPopup.Pop();
                    s_exitPopupOpen = false;
                },
                false,
                true));
            return false;
        }
    }
}
