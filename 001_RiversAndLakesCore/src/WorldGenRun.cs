using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>One placed piece of a world run: the plan and revision it belongs to and the index of its body in the group's spec order.</summary>
    public readonly struct WorldGenPlaced
    {
        /// <summary>Plan the piece belongs to.</summary>
        public readonly System.Guid PlanId;
        public readonly int Revision;
        /// <summary>Index of the body in the group's spec order (PlacementSpec.Bodies).</summary>
        public readonly int Body;

        public WorldGenPlaced(System.Guid planId, int revision, int body)
        {
            PlanId = planId; Revision = revision; Body = body;
        }
    }

    /// <summary>The state of one plan group that is being placed or removed.</summary>
    public sealed class WorldGenGroupState
    {
        /// <summary>Key of the group.</summary>
        public int Key { get; set; }

        /// <summary>The group's apply phase.</summary>
        public WorldGenGroupPhase Phase { get; set; }

        /// <summary>The placement specs of this group's bodies in spec order.</summary>
        public List<PlacementSpec> Bodies { get; private set; }

        /// <summary>The pieces placed for this group.</summary>
        public List<WorldGenPlaced> Placed { get; private set; }

        /// <summary>The group's status census by bit, eight entries.</summary>
        public int[] Statuses { get; private set; }

        public WorldGenGroupState()
        {
            // Statuses has a fixed length of eight, which WorldGenRun.Statuses relies on when it
            // adds up the groups index by index.
            Bodies = new List<PlacementSpec>(); Placed = new List<WorldGenPlaced>(); Statuses = new int[8];
        }
    }

    /// <summary>The placed status of one world run: which plan pieces went onto the terrain, group by group.</summary>
    public sealed class WorldGenRun
    {
        /// <summary>All placed pieces of every group in the run.</summary>
        public System.Collections.Generic.IEnumerable<WorldGenPlaced> Placed

        {
            get
            {
                // Lazy: walks the groups each time it is enumerated, group by group in list order.
                // Changing Groups or a group's Placed list during enumeration makes the List
                // enumerator throw.
                foreach (WorldGenGroupState group in Groups)
                {
                    foreach (WorldGenPlaced piece in group.Placed) yield return piece;
                }
            }
        }

        /// <summary>Number of already applied plan groups in the run.</summary>
        public int GroupsDone
        {
            get
            {
                int done = 0;
                // Recounted on every access, and only the Complete phase counts.
                foreach (WorldGenGroupState group in Groups) done += group.Phase == WorldGenGroupPhase.Complete ? 1 : 0;
                return done;
            }
        }

        /// <summary>Summarised status census of all groups by bit (see <see cref="WorldGenGroupState.Statuses"/>).</summary>
        public int[] Statuses
        {
            get
            {
                // Returns a fresh array on every read, so changing it never touches the groups'
                // counts.
                int[] sum = new int[8];
                foreach (WorldGenGroupState group in Groups)
                {
                    for (int i = 0; i < sum.Length; i++) sum[i] += group.Statuses[i];
                }
                return sum;
            }
        }

        public int Number { get; set; }
        public WorldGenMode Mode { get; set; }
        public string Generator { get; set; }
        public int GeneratorVersion { get; set; }

        /// <summary>The plan groups of this run.</summary>
        public List<WorldGenGroupState> Groups { get; private set; }

        public string Summary { get; set; }
        public WorldGenRunPhase Phase { get; set; }

        /// <summary>
        /// Summary and Generator start empty, not null.
        /// </summary>
        public WorldGenRun() { Summary = string.Empty; Generator = string.Empty; Groups = new List<WorldGenGroupState>(); }
    }
}
