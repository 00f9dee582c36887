// The tests reach the plug-in's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RiversAndLakes.Tests")]
