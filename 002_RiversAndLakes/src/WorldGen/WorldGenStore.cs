using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Persistence;

namespace RiversAndLakes.WorldGen
{
    /// <summary>
    /// This world's own choice of where rivers and lakes may go, as read from its save and held
    /// until the session is reset.
    /// </summary>
    internal static class WorldGenStore
    {
        internal const string ContainerName = "riversandlakes_worldgen";

        /// <summary>
        /// The hash of ContainerName, computed once at class load.
        /// </summary>
        internal static readonly int ContainerHash = ContainerName.GetStableHashCode();

        private static WorldGenState s_state;

        /// <summary>Bytes the bank handed over that could not be read: abstain and keep them.</summary>
        private static byte[] s_unreadable;

        private static string s_problem;

        /// <summary>This world's choice, or null when nothing (valid) was loaded: no rivers, no
        /// lakes.</summary>
        internal static WorldGenState State => s_state;

        /// <summary>
        /// A stored state is there but unreadable; nothing changes until the owner replaces it
        /// (`riversandlakes_worldgen reset confirm`).
        /// </summary>
        internal static bool Unreadable => s_unreadable != null;

        /// <summary>Why <see cref="Unreadable"/> is true.</summary>
        internal static string Problem => s_problem;

        internal static bool HasSomething => s_state != null || s_unreadable != null;

        /// <summary>Read this world's states: exactly one readable state is accepted.</summary>
        internal static void Import(List<byte[]> values)
        {
            // Clear first, so an earlier world's choice or kept bytes never carry into this one,
            // even when no values arrive.
            s_state = null;
            s_unreadable = null;
            s_problem = null;
            if (values == null || values.Count == 0) { return; }
            // Several states count as unreadable. Only the first one is kept, and it is what
            // EncodeForSave writes back.
            if (values.Count > 1)
            {
                s_unreadable = values[0];
                s_problem = values.Count + " stored world-generation states (expected 1)";
            }
            else if (!WorldGenState.TryDecode(values[0], out var state, out var why))
            {
                s_unreadable = values[0];
                s_problem = "the stored world-generation state is unreadable (" + why + ")";
            }
            else
            {
                s_state = state;
                Plugin.Log.LogInfo($"[RiversAndLakes] worldgen: this world's choice is {state.Mode} ({state.ChosenBy}), {state.Runs.Count} run(s)");
                return;
            }

            // Generate nothing rather than some arbitrary fraction: the bytes are kept, so a
            // console action replaces them.
            Plugin.Log.LogWarning($"[RiversAndLakes] worldgen: " + s_problem +
                "; no rivers or lakes are generated in this world (its bytes are kept; 'riversandlakes_worldgen reset confirm' replaces them)");
        }

        /// <summary>What the bank keeps for this world, or null for none.</summary>
        internal static byte[] EncodeForSave()
        {
            // Unreadable bytes are written back unchanged, so an ordinary save never replaces them
            // with a fresh or empty state.
            if (s_unreadable != null) { return s_unreadable; }
            return s_state?.Encode();
        }

        /// <summary>
        /// The chosen editing path: the loaded (or fresh) state to change, added by the next
        /// save. Null with <paramref name="refusal"/> for an unreadable or otherwise
        /// uncontrollable store.
        /// </summary>
        internal static WorldGenState Edit(out string refusal)
        {
            refusal = null;
            if (s_unreadable != null)
            {
                refusal = s_problem + ": nothing is generated here ('riversandlakes_worldgen reset confirm' replaces it)";
                return null;
            }
            // Edits are also refused while the plan store failed to import, even if this store
            // itself read cleanly.
            if (PlanStore.ImportFailed)
            {
                refusal = "this world's stored rivers and lakes failed to load: nothing is generated here";
                return null;
            }
            // The first edit creates an empty state. It is kept here and goes out with the next
            // save.
            return s_state ?? (s_state = new WorldGenState());
        }

        /// <summary>Drop whatever this world holds. Refuses when the world's stored rivers and
        /// lakes failed to load.</summary>
        internal static bool Reset()
        {
            // On success the kept bytes are dropped for a fresh state tagged "reset", so the next
            // save overwrites them.
            if (PlanStore.ImportFailed) { return false; }
            s_unreadable = null;
            s_problem = null;
            s_state = new WorldGenState { ChosenBy = "reset" };
            return true;
        }

        /// <summary>
        /// Unlike Reset, this leaves no state at all and ignores PlanStore.
        /// </summary>
        internal static void ResetForNewSession()
        {
            s_state = null;
            s_unreadable = null;
            s_problem = null;
        }
    }
}
