using System.Runtime.CompilerServices;

// The plug-in calls a few of the core's internal members (for example SurfaceLattice.Admits).
[assembly: InternalsVisibleTo("RiversAndLakes")]
[assembly: InternalsVisibleTo("RiversAndLakes.Tests")]
