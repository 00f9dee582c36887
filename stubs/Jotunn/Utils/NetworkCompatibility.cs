// Stand-in for the attribute stating which peers must run a plug-in and how closely versions must match.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        /// <summary>The server and every client must run the plug-in.</summary>
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        /// <summary>Versions must match up to the patch number.</summary>
        Patch,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        internal CompatibilityLevel EnforceModOnClients { get; }

        internal VersionStrictness EnforceSameVersion { get; }
    }
}
