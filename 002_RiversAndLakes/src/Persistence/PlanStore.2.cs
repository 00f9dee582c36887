using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.Persistence
{
    /// <summary>
    /// The world store for confirmed plans.
    ///
    /// Plans are kept as one persistent byte-array value on a dedicated
    /// hidden carrier ZDO. A save encodes the registry before the vanilla
    /// save pass and injects it into the save-only byte-array store
    /// afterwards, keeping the carrier's other values. A save that cannot be
    /// prepared is aborted and reported instead of writing a world that
    /// silently lost plans.
    ///
    /// Import and the live-store scrub run once per session. A malformed
    /// saved value is backed up and skipped.
    /// </summary>
    internal static class PlanStore
    {
        /// <summary>
        /// The batch sits under the stable hash of this name in the carrier's byte-array
        /// dictionary. Import, scrub, injection and verification all look values up by
        /// ContainerHash, so a different name would no longer find values already in saves.
        /// </summary>
        internal const string ContainerName = "riversandlakes_plans";
        internal static readonly int ContainerHash = ContainerName.GetStableHashCode();
        /// <summary>
        /// Used both as the registered prefab name and, hashed, as the prefab id that EnsureCarrier
        /// matches when it looks for an existing carrier.
        /// </summary>
        private const string CarrierPrefabName = "ww_planstore_carrier";

        /// <summary>
        /// EnsureCarrier creates the carrier here and searches only the zone containing this point,
        /// so a carrier-prefab ZDO placed anywhere else is never picked up.
        /// </summary>
        private static readonly Vector3 CarrierPosition = new Vector3(1600000f, 0f, 1600000f);

        // Vanilla internals reached by reflection. A null on load fails the
        // import with an empty registry; on save it makes the world
        // unsaveable so the save is aborted visibly.
        private static readonly FieldInfo LiveByteArraysField =
            AccessTools.Field(typeof(ZDOExtraData), "s_byteArrays");
        /// <summary>
        /// Save-only counterpart of the live store; InjectSaveBatch writes here so the batch
        /// reaches disk without becoming a live ZDO value.
        /// </summary>
        private static readonly FieldInfo SaveByteArraysField =
            AccessTools.Field(typeof(ZDOExtraData), "s_saveByteArrays");
        /// <summary>
        /// Holds ZDOMan's frozen save clone; GetPreparedZdos reads it and DiscardPreparedSave
        /// clears it.
        /// </summary>
        private static readonly FieldInfo SaveDataField =
            AccessTools.Field(typeof(ZDOMan), "m_saveData");

        /// <summary>
        /// Guards Initialize so the prefab hook and the quit hook are each added once per process;
        /// ResetForNewSession leaves it set.
        /// </summary>
        private static bool s_prefabRegistered;
        /// <summary>
        /// Set at the start of ImportAndScrub, so every import, including a failed one, runs once
        /// per session.
        /// </summary>
        private static bool s_imported;
        private static bool s_importFailed;
        /// <summary>
        /// Stays 0 when no container was found or the import failed; CompleteStartup uses 0 to
        /// report a world without stored plans.
        /// </summary>
        private static int s_importedPlans;
        private static string s_importError;
        /// <summary>
        /// Non-null only after every retained value was written; it doubles as the once-per-load
        /// guard in BackUpRetained and as the condition that allows saves over retained data.
        /// </summary>
        private static string s_backupPath;
        /// <summary>
        /// Message of the last failed backup attempt, shown in status and in the save refusal
        /// message.
        /// </summary>
        private static string s_backupError;
        /// <summary>Malformed stored values held back from the live store; backed up once per load so repeated saves do not rewrite the file.</summary>
        private static readonly System.Collections.Generic.List<byte[]> s_retained
            = new System.Collections.Generic.List<byte[]>();
        /// <summary>Set while the last save was aborted; cleared (and logged) when a save starts again.</summary>
        private static string s_saveFailure;

        /// <summary>The current abort reason, or null while saving normally.</summary>
        internal static string SaveFailure { get { return s_saveFailure; } }
        /// <summary>
        /// None until a successful import or EnsureCarrier resolves a carrier. A known carrier
        /// keeps HasSomethingToSave true even with an empty registry, so clearing every plan still
        /// writes an empty batch over the old one.
        /// </summary>
        private static ZDOID s_carrierId = ZDOID.None;
        private static string s_lastSaveOutcome = "no save this session";

        /// <summary>
        /// Called at plugin start; the carrier prefab can only be built after vanilla prefabs
        /// exist, so its creation is deferred to that event.
        /// </summary>
        internal static void Initialize()
        {
            if (s_prefabRegistered)
            {
                return;
            }
            s_prefabRegistered = true;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterCarrierPrefab;
            PlanStoreAlerts.Initialize();
        }

        /// <summary>
        /// Creates the inert carrier prefab once vanilla prefabs are available.
        /// </summary>
        private static void RegisterCarrierPrefab()
        {
            // Unsubscribes first so the prefab is built once even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterCarrierPrefab;
            GameObject carrier = PrefabManager.Instance.CreateEmptyPrefab(CarrierPrefabName, true);
            // A null result is treated as an already-present prefab and left as it is.
            if (carrier == null)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] plan-store carrier prefab already present; reusing it");
                return;
            }
            // The carrier must never render or collide; strip those
            // components before the prefab is registered.
            UnityEngine.Object.DestroyImmediate(carrier.GetComponent<BoxCollider>());
            UnityEngine.Object.DestroyImmediate(carrier.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(carrier.GetComponent<MeshFilter>());
            // The view is marked persistent so carrier ZDOs are kept with the world; EnsureCarrier
            // and InjectSaveBatch refuse a carrier without the persistent flag.
            ZNetView view = carrier.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
            }
            PrefabManager.Instance.AddPrefab(carrier);
            Plugin.Log.LogDebug("[RiversAndLakes] plan-store carrier prefab registered");
        }

        /// <summary>Clean state for the next world or login session.</summary>
        internal static void ResetForNewSession()
        {
            // Every import, save and backup field is cleared, including s_retained, so bytes from
            // the previous world are never backed up or exempted under the next one.
            // s_prefabRegistered stays set because the prefab outlives the session.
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
        }

        /// <summary>One-line status for diagnostics.</summary>
        internal static string DescribeStatus()
        {
            // Optional sections appear only while their condition holds, e.g. "role=server,
            // imported=True, importedPlans=3, carrier=..., lastSave=no save this session" for a
            // healthy load with no save yet.
            return "role=" + (PlanNetwork.IsServerSide ? "server" : "client") +
                   ", imported=" + s_imported + ", importedPlans=" + s_importedPlans +
                   ", carrier=" + (s_carrierId.IsNone() ? "none" : s_carrierId.ToString()) +
                   ", lastSave=" + s_lastSaveOutcome +
                   (s_saveFailure != null ? ", SAVE FAILING: " + s_saveFailure : string.Empty) +
                   (s_importFailed ? ", import failed: " + s_importError : string.Empty) +
                   (s_backupPath != null ? ", backup=" + s_backupPath : string.Empty) +
                   (s_backupError != null ? ", BACKUP FAILED: " + s_backupError : string.Empty);
        }

        /// <summary>
        /// One-time load on the server: reads the single stored container
        /// into the registry and removes it from the live store, verifying
        /// that no riversandlakes value remains there.
        /// </summary>
        internal static void ImportAndScrub()
        {
            // Clients and a server without ZNet skip without marking the import done, so a later
            // call on a ready server still imports.
            if (s_imported || !IsServerReady())
            {
                return;
            }
            // Marked before any work so that every failure path below also counts as the session's
            // single attempt.
            s_imported = true;

            // A null here means the reflected field was not found or no longer has the expected
            // dictionary type.
            var live = GetLiveByteArrays();
            if (live == null)
            {
                FailImport("vanilla ZDO byte-array store signature changed");
                return;
            }

            // Every live ZDO that carries the container key is collected, not only the one at the
            // carrier position, so stray copies are detected too.
            var carriers = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ZDOID, byte[]>>();
            foreach (var item in live)
            {
                byte[] probe;
                if (item.Value != null && item.Value.TryGetValue(ContainerHash, out probe))
                {
                    carriers.Add(new System.Collections.Generic.KeyValuePair<ZDOID, byte[]>(item.Key, probe));
                }
            }

            System.Collections.Generic.List<PlanDocument> loaded = null;
            ZDOID carrierUid = ZDOID.None;
            // With zero carriers nothing is loaded or scrubbed and the registry stays as it is.
            // With two or more, all values are retained for backup, none is scrubbed and no plans
            // load; e.g. 2 matches give "2 riversandlakes containers present (expected 1);
            // refusing to load".
            if (carriers.Count > 1)
            {
                carriers.ForEach(carrier => s_retained.Add(carrier.Value));
                FailImport(carriers.Count + " riversandlakes containers present (expected 1); refusing to load");
            }
            else if (carriers.Count == 1)
            {
                carrierUid = carriers[0].Key;
                byte[] payload;
                // Two layers must both decode: the store envelope yields the payload, and the
                // payload must parse as a plan batch.
                if (!PlanStoreCodec.TryDecode(carriers[0].Value, out payload)
                    || !PlanCodec.TryDecodeBatch(payload, out loaded))
                {
                    // A malformed value is not scrubbed and the carrier id stays None. The same
                    // array remains in the live store, which is why VerifyInjection exempts
                    // retained arrays.
                    s_retained.Add(carriers[0].Value);
                    FailImport("stored registry value is malformed (" +
                               (carriers[0].Value == null ? 0 : carriers[0].Value.Length) +
                               " envelope bytes retained); starting empty");
                    loaded = null;
                }
                else
                {
                    try
                    {
                        // Scrub runs before the registry is applied; if it throws, the plans are
                        // not loaded, the value is retained and the import ends as failed.
                        Scrub(carrierUid, live);
                    }
                    catch (Exception error)
                    {
                        s_retained.Add(carriers[0].Value);
                        FailImport("live-store scrub failed", error);
                        return;
                    }
                    // The carrier id is recorded only after a clean scrub, so later saves write
                    // back to the ZDO the plans came from.
                    s_carrierId = carrierUid;
                    s_importedPlans = loaded.Count;
                    // Plans reach the registry through the network layer with the Load change
                    // kind, rather than being inserted here directly.
                    PlanNetwork.ApplyFullRegistry(loaded, "save load", PlanNetwork.RegistryChange.Load);
                    Plugin.Log.LogInfo("[RiversAndLakes] imported " + loaded.Count +
                                       " plan(s) from the world store (digest " +
                                       PlanRegistryDigest(loaded) + "), scrubbed the live value");
                }
            }
        }

        /// <summary>Timestamped backup path stem for the current world inside the given folder.</summary>
        private static string BackupStem(string folder)
        {
            // Backups go under BepInEx's root in RiversAndLakes/<folder>; CreateDirectory also
            // succeeds when the folder already exists.
            string root = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "RiversAndLakes", folder);
            System.IO.Directory.CreateDirectory(root);
            // Falls back to "world" when there is no hosted world to name the file after.
            string world = ZNet.GetWorldIfIsHost()?.m_name ?? "world";
            // Characters not allowed in file names become underscores, so a world named "a/b"
            // gives a stem starting "a_b-".
            foreach (char bad in System.IO.Path.GetInvalidFileNameChars())
            {
                world = world.Replace(bad, '_');
            }
            // The local time to the second keeps stems unique across loads; the caller appends the
            // index and the .plans extension.
            return System.IO.Path.Combine(root,
                world + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        }

        /// <summary>
        /// Removes the container value from the live store, then checks that
        /// no riversandlakes value remains anywhere; a survivor throws.
        /// </summary>
        private static void Scrub(ZDOID uid, System.Collections.Generic.Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> live)
        {
            // The container must still be on the given ZDO; if it is missing the whole import
            // fails instead of loading plans whose source could stay in the live store.
            BinarySearchDictionary<int, byte[]> dict;
            if (!live.TryGetValue(uid, out dict) || dict == null ||
                !dict.Remove(ContainerHash))
            {
                throw new InvalidOperationException("container vanished during scrub");
            }
            // A ZDO whose only byte-array value was the container loses its entry entirely, so no
            // empty dictionary is left behind.
            if (dict.Count == 0)
            {
                live.Remove(uid);
            }

            // A whole-store check after removal; it only throws if another ZDO also carries the
            // container key.
            foreach (var remaining in live.Values)
            {
                if (remaining != null && remaining.ContainsKey(ContainerHash))
                {
                    throw new InvalidOperationException("a riversandlakes value survived the scrub");
                }
            }
        }

        /// <summary>
        /// Records the failure, tries the backup at once, and tells the alerts whether a backup now
        /// exists so the message can say so.
        /// </summary>
        private static void FailImport(string reason, Exception error = null)
        {
            s_importFailed = true;
            s_importError = reason;
            Plugin.Log.LogError("[RiversAndLakes] plan-store import failed; startup continues " +
                                "with an empty registry (stored bytes retained): " + reason +
                                (error != null ? " — " + error : string.Empty));
            BackUpRetained();
            PlanStoreAlerts.ImportFailed(s_backupPath != null);
        }

        /// <summary>Writes every retained malformed value ONCE per load (repeated saves must not rewrite the file and spam the log).</summary>
        private static void BackUpRetained()
        {
            // Nothing to do with no retained bytes, and a completed backup is never rewritten
            // within the same load.
            if (s_retained.Count == 0 || s_backupPath != null)
            {
                return;
            }
            try
            {
                string stem = BackupStem("failed-imports");
                // One value is written as "<stem>.plans"; three values as "<stem>-0.plans" to
                // "<stem>-2.plans", and the recorded path becomes "<stem>-*.plans".
                for (int i = 0; i < s_retained.Count; i++)
                {
                    System.IO.File.WriteAllBytes(
                        stem + (s_retained.Count > 1 ? "-" + i : string.Empty) + ".plans", s_retained[i]);
                }
                s_backupPath = stem + (s_retained.Count > 1 ? "-*" : string.Empty) + ".plans";
                Plugin.Log.LogWarning("[RiversAndLakes] backed up " + s_retained.Count +
                                      " unreadable stored plan value(s) to " + s_backupPath);
            }
            catch (Exception error)
            {
                // s_backupPath stays null on failure, so PrepareSaveBatch retries the backup
                // before each save and refuses the save while it keeps failing.
                s_backupError = error.Message;
                Plugin.Log.LogError("[RiversAndLakes] could not back up the unreadable stored plans; " +
                                    "world saves with plans are refused until it can: " + error);
            }
        }

        /// <summary>Logs the outcome of the startup import.</summary>
        internal static void CompleteStartup()
        {
            // Only the server imports, so clients have no startup outcome to report.
            if (!IsServerReady())
            {
                return;
            }
            if (s_importFailed)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] plan persistence loaded in a degraded state: " +
                                      s_importError);
            }
            else if (s_importedPlans == 0)
            {
                Plugin.Log.LogInfo("[RiversAndLakes] no stored plans in this world");
            }
        }

        /// <summary>
        /// Builds the encoded world-save batch before the vanilla save pass;
        /// a failure throws so the save can be aborted. Returns null when
        /// there is nothing to store.
        /// </summary>
        internal static byte[] PrepareSaveBatch()
        {
            // A null result tells InjectSaveBatch there is nothing to write.
            if (!HasSomethingToSave())
            {
                return null;
            }
            // Never save over unreadable stored plans that are not backed up.
            if (s_retained.Count > 0 && s_backupPath == null)
            {
                BackUpRetained();
                if (s_backupPath == null)
                {
                    throw new PlanStoreException("the unreadable stored plans could not be backed up (" +
                                                s_backupError + "); not saving over them");
                }
            }

            try
            {
                // The carrier is resolved and its sector marked dirty before the vanilla pass
                // freezes its clone; InjectSaveBatch later refuses a clone that lacks the carrier.
                EnsureCarrier();
            }
            catch (Exception error)
            {
                throw new PlanStoreException("plan carrier resolution failed", error);
            }

            try
            {
                // The registry batch is wrapped in the store envelope, the same two layers
                // ImportAndScrub decodes. Any exception is wrapped in PlanStoreException so the
                // caller can abort the save.
                byte[] batch = PlanNetwork.Registry.EncodeBatch();
                s_lastSaveOutcome = "preparing batch (" + PlanNetwork.Registry.Count + " plan(s))";
                return PlanStoreCodec.Encode(batch);
            }
            catch (Exception error)
            {
                throw new PlanStoreException("plan registry encoding failed", error);
            }
        }

        /// <summary>True on a server that holds plans or knows its carrier.</summary>
        private static bool HasSomethingToSave()
        {
            // Clients, a missing ZDOMan, or a server with no plans and no known carrier have
            // nothing to store.
            return IsServerReady()
                   && ZDOMan.instance != null
                   && (PlanNetwork.Registry.Count > 0 || !s_carrierId.IsNone());
        }

        /// <summary>
        /// Could a save complete right now without losing plans? Covers
        /// missing vanilla storage fields, malformed imports whose backup
        /// could not be written, and an unencodable registry.
        /// </summary>
        internal static bool CheckSaveable(out string reason)
        {
            // A side-effect-free dry run used before leaving: it checks the same conditions that
            // make PrepareSaveBatch and InjectSaveBatch throw, without touching the carrier or the
            // save stores.
            reason = null;
            if (!HasSomethingToSave())
            {
                return true; // nothing to write
            }
            // All three reflected fields are required, because injection and discard use the save
            // store and the frozen clone.
            if (LiveByteArraysField == null || SaveByteArraysField == null || SaveDataField == null)
            {
                reason = "vanilla save byte-array store signature changed";
                return false;
            }
            if (s_retained.Count > 0 && s_backupPath == null)
            {
                reason = "the unreadable stored plans could not be backed up (" + s_backupError + ")";
                return false;
            }
            try
            {
                // The result is discarded; only whether the same encode path throws matters.
                PlanStoreCodec.Encode(PlanNetwork.Registry.EncodeBatch());
            }
            catch (Exception error)
            {
                reason = "plan registry encoding failed: " + error.Message;
                return false;
            }
            return true;
        }

        /// <summary>Records a save abort so the status and alerts say WHY the save stopped.</summary>
        internal static void OnSaveAborted(PlanStoreException error)
        {
            // Outer and inner messages are joined, e.g. a wrapped "plan registry encoding failed"
            // with inner message "X" becomes "plan registry encoding failed: X".
            s_saveFailure = error.Message +
                            (error.InnerException != null
                                 ? ": " + error.InnerException.Message
                                 : string.Empty);
            s_lastSaveOutcome = "save aborted: " + s_saveFailure;
            // Broadcasts at once and starts the repeat timer that Tick follows while SaveFailure
            // stays set.
            PlanStoreAlerts.SaveFailed();
        }

        /// <summary>A save started; a recorded abort is over.</summary>
        internal static void OnSaveStarted()
        {
            // Only a recorded abort is cleared and announced; a normal save start changes nothing.
            if (s_saveFailure != null)
            {
                s_saveFailure = null;
                Plugin.Log.LogInfo("[RiversAndLakes] world saves again after an aborted save");
                PlanStoreAlerts.SaveRecovered();
            }
        }

        /// <summary>
        /// Stores the prepared batch on the carrier in the save-only
        /// byte-array store, keeping the carrier's other values, and verifies
        /// it. On failure the prepared save is discarded and the error is
        /// rethrown as a PlanStoreException.
        /// </summary>
        internal static void InjectSaveBatch(ZDOMan manager, byte[] batchBytes)
        {
            // Null comes from PrepareSaveBatch when there is nothing to store.
            if (batchBytes == null)
            {
                return;
            }
            try
            {
                // Throw expressions turn a missing or retyped reflected field into a
                // PlanStoreException, which the first catch rethrows after discarding the clone.
                var saveStore = SaveByteArraysField?.GetValue(null)
                                as System.Collections.Generic.Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>
                                ?? throw new PlanStoreException("vanilla save byte-array store signature changed");
                var preparedZdos = GetPreparedZdos(manager)
                                   ?? throw new PlanStoreException("prepared ZDO clone signature changed");
                ZDOID carrierId = s_carrierId;
                bool carrierPrepared = false;
                // The carrier must be in the frozen clone as a persistent ZDO; otherwise the
                // injected value would be saved for an object that is not written.
                foreach (ZDO zdo in preparedZdos)
                {
                    if (zdo != null && zdo.Persistent && zdo.m_uid == carrierId)
                    {
                        carrierPrepared = true;
                        break;
                    }
                }
                // The carrier must also still exist and be persistent in the live manager.
                ZDO liveCarrier = manager.GetZDO(carrierId);
                if (!carrierPrepared || liveCarrier == null || !liveCarrier.Persistent)
                {
                    throw new PlanStoreException("frozen save clone is missing the persistent plan carrier " +
                                                carrierId);
                }
                // A fresh dictionary replaces the carrier's entry. E.g. if the carrier holds keys
                // A and ContainerHash, the result holds a copy of A plus the new batch, so stale
                // container bytes never survive.
                var container = new BinarySearchDictionary<int, byte[]>();

                BinarySearchDictionary<int, byte[]> otherValues;
                if (saveStore.TryGetValue(carrierId, out otherValues) && otherValues != null)
                {
                    foreach (var existing in otherValues)
                    {
                        if (existing.Key != ContainerHash)
                        {
                            // Other values are cloned so the save store does not share arrays with
                            // the old dictionary.
                            container.Add(existing.Key, existing.Value == null
                                                           ? null : (byte[])existing.Value.Clone());
                        }
                    }
                }

                // Store a private copy of the batch.
                byte[] source = batchBytes;
                // The stored array is separate from the caller's, so changes to batchBytes after
                // this call cannot alter what is saved or what VerifyInjection compares.
                byte[] stored = new byte[source.Length];
                Array.Copy(source, stored, source.Length);
                container.Add(ContainerHash, stored);
                saveStore[carrierId] = container;
                VerifyInjection(carrierId, stored);
                // Only the first 12 characters of the registry digest go into the outcome and the
                // log.
                s_lastSaveOutcome = "injected " + PlanNetwork.Registry.Count + " plan(s), digest " +
                                    PlanNetwork.Registry.Digest().Substring(0, 12);
                Plugin.Log.LogInfo("[RiversAndLakes] " + s_lastSaveOutcome);
            }
            catch (PlanStoreException)
            {
                // Both failure paths discard the frozen clone first, so a half-injected save is
                // never written later; a PlanStoreException is rethrown unchanged, anything else
                // is wrapped.
                DiscardPreparedSave(manager);
                throw;
            }
            catch (Exception error)
            {
                DiscardPreparedSave(manager);
                throw new PlanStoreException("plan save-store injection failed", error);
            }
        }

        /// <summary>
        /// Reads the stores again after injection: the save store must return bytes equal to what
        /// was written, and the live store must not hold a container value.
        /// </summary>
        private static void VerifyInjection(ZDOID id, byte[] expected)
        {
            var storeAfter = SaveByteArraysField?.GetValue(null)
                             as System.Collections.Generic.Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>;
            BinarySearchDictionary<int, byte[]> dictAfter;
            byte[] readBack;
            if (storeAfter == null || !storeAfter.TryGetValue(id, out dictAfter) ||
                dictAfter == null || !dictAfter.TryGetValue(ContainerHash, out readBack) ||
                !BytesEqual(expected, readBack))
            {
                throw new PlanStoreException("plan save-only injection verification failed for " + id);
            }

            var liveAfter = GetLiveByteArrays();
            byte[] liveValue;
            // A container value still in the live store is allowed only when it is the same array
            // as a retained malformed value, which ImportAndScrub left unscrubbed; any other live
            // value under the key counts as a leak.
            if (liveAfter != null
                && liveAfter.TryGetValue(id, out dictAfter) && dictAfter != null
                && dictAfter.TryGetValue(ContainerHash, out liveValue)
                && !s_retained.Exists(retained => ReferenceEquals(retained, liveValue)))
            {
                throw new PlanStoreException("plan injection leaked into the live ZDO store");
            }
        }

        /// <summary>
        /// Resolves the persistent carrier ZDO: the known one, the single one
        /// found at the carrier position, or a newly created one. More than
        /// one carrier is a loud failure.
        /// </summary>
        private static void EnsureCarrier()
        {
            // Resolution order: the remembered carrier, then a single carrier found near
            // CarrierPosition, then a newly created one. Each path marks the sector dirty so the
            // carrier is part of the next save.
            ZDOMan manager = ZDOMan.instance;
            int prefabHash = CarrierPrefabName.GetStableHashCode();

            // The remembered id is used only if it still resolves to a valid, persistent ZDO of
            // the carrier prefab.
            if (!s_carrierId.IsNone())
            {
                ZDO known = manager.GetZDO(s_carrierId);
                if (known != null && known.IsValid() && known.Persistent &&
                    known.GetPrefab() == prefabHash)
                {
                    MarkCarrierChunkDirty(manager, known);
                    return;
                }
                Plugin.Log.LogWarning("[RiversAndLakes] plan carrier ZDO disappeared; resolving a fresh one");
                // Forgotten so that a failed search below does not leave a stale id for
                // HasSomethingToSave.
                s_carrierId = ZDOID.None;
            }

            var found = new System.Collections.Generic.List<ZDO>();
            // The carrier lives at a fixed position far outside the playable world.
            manager.FindSectorObjects(ZoneSystem.GetZone(CarrierPosition), new SimulationDistance(0, 0, false), found, null);
            ZDO existing = null;
            int matches = 0;
            foreach (ZDO zdo in found)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetPrefab() == prefabHash)
                {
                    existing = zdo;
                    matches++;
                }
            }
            // Two or more carrier-prefab ZDOs in that zone make the choice ambiguous, so the save
            // is aborted instead of splitting plans between carriers.
            if (matches > 1)
            {
                throw new PlanStoreException("world contains " + matches +
                                            " plan carriers; refusing to pick one");
            }

            if (existing != null)
            {
                // A found carrier without the persistent flag is refused rather than used.
                if (!existing.Persistent)
                {
                    throw new PlanStoreException("plan carrier ZDO lost its persistent flag");
                }
                s_carrierId = existing.m_uid;
                MarkCarrierChunkDirty(manager, existing);
                return;
            }

            // The prefab is set again and the ZDO is marked persistent explicitly, so the flag
            // does not depend on a prefab instance being spawned.
            ZDO created = manager.CreateNewZDO(CarrierPosition, prefabHash);
            created.SetPrefab(prefabHash);
            created.SetRotation(Quaternion.identity);
            created.Persistent = true;
            s_carrierId = created.m_uid;
            MarkCarrierChunkDirty(manager, created);
            Plugin.Log.LogInfo("[RiversAndLakes] created plan carrier ZDO " + created.m_uid);
        }

        /// <summary>Marks the carrier's sector dirty so it is written with the save.</summary>
        private static void MarkCarrierChunkDirty(ZDOMan manager, ZDO carrier)
        {
            // Only persistent ZDOs are marked, matching the persistence the injection step
            // requires.
            if (carrier.Persistent)
            {
                manager.SetDirtySector(carrier);
            }
        }

        private static string PlanRegistryDigest(System.Collections.Generic.List<PlanDocument> documents)
        {
            // Re-encodes the documents as a batch and keeps the first 12 characters of its digest
            // for the import log.
            return PlanCodec.Digest(PlanCodec.EncodeBatch(documents)).Substring(0, 12);
        }

        private static bool IsServerReady()
        {
            try
            {
                // Any exception while querying ZNet counts as not being the server.
                return ZNet.instance != null && ZNet.instance.IsServer();
            }
            catch
            {
                return false;
            }
        }

        private static System.Collections.Generic.Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> GetLiveByteArrays()
        {
            // Null when the field was not found or its value is not the expected dictionary type.
            return LiveByteArraysField?.GetValue(null)
                   as System.Collections.Generic.Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>;
        }

        /// <summary>
        /// ZDOMan's private SaveData clone differs by vanilla build. Resolve
        /// the fields that exist in the actual instance.
        /// </summary>
        private static System.Collections.Generic.List<ZDO> GetPreparedZdos(ZDOMan manager)
        {
            // Null when the field is missing or no save is prepared; InjectSaveBatch treats both
            // as a failed injection.
            object saveData = SaveDataField?.GetValue(manager);
            if (saveData == null)
            {
                return null;
            }
            // First layout: an enumerable of tuples whose Item2 is a ZDO list; their lists are
            // flattened into one new list.
            var chunks = AccessTools.Field(saveData.GetType(), "m_objectsByChunk")
                             ?.GetValue(saveData) as System.Collections.IEnumerable;
            if (chunks != null)
            {
                var all = new System.Collections.Generic.List<ZDO>();
                foreach (object tuple in chunks)
                {
                    if (tuple == null)
                    {
                        continue;
                    }
                    // Item2 is read by reflection, so any tuple type with that property works;
                    // entries whose Item2 is not a List<ZDO> are skipped.
                    var objects = tuple.GetType().GetProperty("Item2")?.GetValue(tuple)
                                      as System.Collections.Generic.List<ZDO>;
                    if (objects != null)
                    {
                        all.AddRange(objects);
                    }
                }
                return all;
            }
            // Second layout: a flat m_zdos list, returned as the live list itself, so
            // DiscardPreparedSave clears the clone in place.
            return AccessTools.Field(saveData.GetType(), "m_zdos")?.GetValue(saveData)
                       as System.Collections.Generic.List<ZDO>;
        }

        /// <summary>Never leave a torn frozen clone for a later save to write.</summary>
        private static void DiscardPreparedSave(ZDOMan manager)
        {
            // Resets each cloned ZDO, empties the list, drops the save data and clears the
            // save-only extra data. Errors are only logged, so the original PlanStoreException
            // still reaches the caller.
            try
            {
                var zdos = GetPreparedZdos(manager);
                if (zdos != null)
                {
                    foreach (ZDO zdo in zdos)
                    {
                        zdo?.Reset();
                    }
                    zdos.Clear();
                }
                SaveDataField.SetValue(manager, null);
                ZDOExtraData.ClearSave();
            }
            catch (Exception error)
            {
                Plugin.Log.LogError("[RiversAndLakes] prepared-save discard failed after injection failure: " + error);
            }
        }

        /// <summary>
        /// Any null input gives false, including two nulls, so a missing read-back never verifies.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Player-facing alerts for plan-store failures, repeated while the
    /// condition lasts, and the exit gate for a world that cannot be saved.
    /// </summary>
    internal static class PlanStoreAlerts
    {
        /// <summary>
        /// Save alerts repeat every 30 seconds while failing; the import alert is shown 3 times, 20
        /// seconds apart, with a 10-second wait after the first peer joins a dedicated server.
        /// </summary>
        private const float SaveRepeatSeconds = 30f;
        private const int ImportRepeats = 3;
        private const float ImportRepeatSeconds = 20f;
        private const float ImportFirstPeerDelaySeconds = 10f;
        /// <summary>
        /// Rich-text colour tags; each message closes them with "&lt;/color&gt;".
        /// </summary>
        private const string Red = "<color=#FF5A45>";
        private const string Green = "<color=#7CD67C>";

        /// <summary>
        /// PositiveInfinity means no alert is scheduled, since Tick's "now &gt;= next" comparison
        /// can never pass it.
        /// </summary>
        private static float s_nextSaveAlert = float.PositiveInfinity;
        private static bool s_importFailed;
        private static bool s_importBackedUp;
        private static int s_importShown;
        private static float s_nextImportAlert = float.PositiveInfinity;
        private static bool s_exitPopupOpen;
        private static bool s_exitConfirmed;
        /// <summary>
        /// Not cleared by Reset, because the quit handler stays registered for the whole process.
        /// </summary>
        private static bool s_quitHooked;

        internal static void Initialize()
        {
            if (s_quitHooked)
            {
                return;
            }
            s_quitHooked = true;
            // Returning false from this handler cancels the quit. Application.Quit is passed as
            // the leave action, so a confirmed popup quits again and the second request passes
            // because s_exitConfirmed is set.
            Application.wantsToQuit += () => AllowExit(Application.Quit);
        }

        /// <summary>
        /// Clears schedules and popup state for a new session; the quit hook stays.
        /// </summary>
        internal static void Reset()
        {
            s_nextSaveAlert = float.PositiveInfinity;
            s_importFailed = false;
            s_importBackedUp = false;
            s_importShown = 0;
            s_nextImportAlert = float.PositiveInfinity;
            s_exitPopupOpen = false;
            s_exitConfirmed = false;
        }

        /// <summary>
        /// Shows the failure now and schedules the next repeat.
        /// </summary>
        internal static void SaveFailed()
        {
            BroadcastSaveFailure();
            s_nextSaveAlert = Time.unscaledTime + SaveRepeatSeconds;
        }

        /// <summary>
        /// Cancels the repeating save alert and announces recovery to everyone.
        /// </summary>
        internal static void SaveRecovered()
        {
            s_nextSaveAlert = float.PositiveInfinity;
            Broadcast(Green + "Rivers and Lakes: the world saves again." + "</color>");
        }

        /// <summary>
        /// Scheduling is left to Tick; the infinite next time means waiting for someone to see the
        /// alert.
        /// </summary>
        internal static void ImportFailed(bool backedUp)
        {
            s_importFailed = true;
            s_importBackedUp = backedUp;
            s_importShown = 0;
            s_nextImportAlert = float.PositiveInfinity;
        }

        /// <summary>
        /// Uses unscaled time, so pausing or time scaling does not delay alerts.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now >= s_nextSaveAlert)
            {
                // The repeat stops once the store no longer reports a save failure, even without
                // SaveRecovered.
                if (PlanStore.SaveFailure == null)
                {
                    s_nextSaveAlert = float.PositiveInfinity;
                }
                else
                {
                    BroadcastSaveFailure();
                    s_nextSaveAlert = now + SaveRepeatSeconds;
                }
            }

            if (s_importFailed && s_importShown < ImportRepeats)
            {
                // Before the first import alert: a local player shows it on the next tick, a
                // dedicated server with peers waits ImportFirstPeerDelaySeconds, and otherwise
                // scheduling waits for a later tick.
                if (float.IsPositiveInfinity(s_nextImportAlert))
                {
                    // Dedicated worlds admit players seconds after loading,
                    // so the first alert waits for a peer to exist.
                    if (Player.m_localPlayer != null)
                    {
                        s_nextImportAlert = now;
                    }
                    else if (ZNet.instance != null && ZNet.instance.IsDedicated() &&
                             ZNet.instance.GetPeers().Count > 0)
                    {
                        s_nextImportAlert = now + ImportFirstPeerDelaySeconds;
                    }
                }
                else if (now >= s_nextImportAlert)
                {
                    // E.g. the first alert at time t sets the count to 1 and the next to t+20;
                    // after the third the count reaches ImportRepeats and the alerts stop.
                    s_importShown++;
                    s_nextImportAlert = now + ImportRepeatSeconds;
                    Broadcast(Red + "RIVERS AND LAKES NOT LOADED" + "</color>" + "\n" +
                              "This world's stored rivers and lakes could not be read, " +
                              "so it runs without them." + "\n" +
                              (s_importBackedUp ? "The stored data was backed up. " : string.Empty) +
                              "Host: see the BepInEx log.");
                }
            }
        }

        private static void BroadcastSaveFailure()
        {
            Broadcast(Red + "WORLD NOT SAVED" + "</color>" + "\n" +
                      "Rivers and Lakes could not store its water, so the world " +
                      "save was cancelled." + "\n" +
                      "Nothing since the last good save is on disk. " +
                      "Host: see the BepInEx log.");
        }

        private static void Broadcast(string text)
        {
            MessageHud hud = MessageHud.instance;
            // MessageAll needs both the HUD and routed RPC; without them the text goes only to the
            // log.
            if (hud == null || ZRoutedRpc.instance == null)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] no message HUD to show a plan-store alert: " + text);
                return;
            }
            hud.MessageAll(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Exit gate for a hosting player: if the world cannot be saved, a
        /// popup asks whether to leave anyway. Returns true when the exit may
        /// go ahead now; a confirmed popup runs <paramref name="leave"/>.
        /// </summary>
        internal static bool AllowExit(Action leave)
        {
            // While the popup is open, further exit requests return false and are swallowed; after
            // confirmation every exit passes until Reset.
            if (s_exitConfirmed || s_exitPopupOpen)
            {
                return s_exitConfirmed;
            }
            ZNet net = ZNet.instance;
            // Only a hosting, non-dedicated player in a running game is gated; everyone else
            // leaves freely.
            if (net == null || Game.instance == null || !net.IsServer() || net.IsDedicated())
            {
                return true;
            }
            string reason;
            try
            {
                // After an aborted save, a save is run again before deciding, and the reason is
                // read only after that attempt.
                if (PlanStore.SaveFailure != null)
                {
                    net.Save(true, false, false);
                }
                reason = PlanStore.SaveFailure;
                // With no recorded failure, a dry run checks whether the exit save would fail.
                if (reason == null && !PlanStore.CheckSaveable(out reason))
                {
                    Plugin.Log.LogError("[RiversAndLakes] the exit save would fail: " + reason);
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogError("[RiversAndLakes] exit save check threw; not holding the exit: " + error);
                // A failing check must not trap the player in the world, so the exit goes ahead.
                return true;
            }
            if (reason == null)
            {
                return true;
            }
            // The exit is held: Yes marks it confirmed and runs leave, No closes the popup and the
            // player stays.
            s_exitPopupOpen = true;
            UnifiedPopup.Push(new YesNoPopup(
                "World not saved",
                "Rivers and Lakes could not store its rivers and lakes, so the world " +
                "save was cancelled:\n" + reason + "\n\n" +
                "If you leave now, everything since the last successful save is lost. " +
                "Details are in BepInEx/LogOutput.log.\n\nLeave anyway?",
                () =>
                {
                    UnifiedPopup.Pop();
                    s_exitPopupOpen = false;
                    s_exitConfirmed = true;
                    Plugin.Log.LogWarning("[RiversAndLakes] leaving the world unsaved (confirmed): " + reason);
                    leave();
                },
                () =>
                {
                    UnifiedPopup.Pop();
                    s_exitPopupOpen = false;
                }, false, true));
            return false;
        }

        /// <summary>
        /// A Harmony prefix: returning false skips the original Logout. The leave action calls
        /// Logout again, which passes this prefix once the exit is confirmed.
        /// </summary>
        [HarmonyPatch(typeof(Menu), nameof(Menu.Logout))]
        internal static class MenuLogoutGate
        {
            [HarmonyPrefix]
            private static bool HoldUnsavedLogout(Menu __instance)
            {
                return AllowExit(__instance.Logout);
            }
        }
    }
}
