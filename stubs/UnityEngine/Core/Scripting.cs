// Stand-in for the engine: the UnityEngine.Scripting namespace (a marker attribute that keeps code from being stripped).
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
