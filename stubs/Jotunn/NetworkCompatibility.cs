// Stand-in for Jotunn's network compatibility attribute (Jotunn.Utils.NetworkCompatibilityAttribute,
// CompatibilityLevel, VersionStrictness): the plugin declares which peers must have it.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Minor,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
