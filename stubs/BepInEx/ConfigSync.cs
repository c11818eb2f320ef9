// Stand-in for the ConditionalConfigSync library (server-controlled config values). There is no
// server here: it records the entries it is asked to keep in sync and leaves their values local.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public sealed class ConfigSync
    {
        private readonly List<ConfigEntryBase> synced = new List<ConfigEntryBase>();

        public ConfigSync(string name)
        {
        }

        public IReadOnlyList<ConfigEntryBase> SyncedEntries => synced;

        public void AddConfigEntry<T>(ConfigEntry<T> entry) => synced.Add(entry);
    }
}
