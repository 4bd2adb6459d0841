// Stand-in for Jotunn's config synchronization (Jotunn.Managers.SynchronizationManager,
// ConfigurationSynchronizationEventArgs). This world is one peer, so nothing travels; the host
// raises the event where a client would have received the server's admin-only settings.
using System;
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public static void RaiseConfigurationSynchronized(ConfigurationSynchronizationEventArgs args)
            => OnConfigurationSynchronized?.Invoke(Instance, args);

        // For a host that starts the game again in the same process: forgets the handlers.
        public static void Reset() => OnConfigurationSynchronized = null;
    }
}
