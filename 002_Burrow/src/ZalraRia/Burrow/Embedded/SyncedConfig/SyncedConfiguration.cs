using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ZalraRia.Burrow.Embedded.SyncedConfig
{
    /// <summary>
    /// The plug-in's settings in its own config file. Synced entries take the server's values while
    /// the locking entry is on; local entries always keep the player's own.
    /// </summary>
    public sealed class SyncedConfiguration
    {
        private readonly ManualLogSource log;
        private readonly SynchronizationContext mainThread;
        private readonly List<ConfigEntryBase> synced = new List<ConfigEntryBase>();
        private ConfigEntry<bool> locking;
        /// <summary>
        /// The server's serialized values. Null while this peer is the server, as a single peer always
        /// is; the exchange between peers fills it and then calls Apply.
        /// </summary>
        private Dictionary<ConfigDefinition, string> server;

        // The version pair and osmInserted serve the exchange between peers, which is not here yet.
        public SyncedConfiguration(BaseUnityPlugin plugin, ManualLogSource log, string name, string version, string minVersion, bool osmInserted)
        {
            Config = plugin.Config;
            this.log = log;
            mainThread = SynchronizationContext.Current;
        }

        public ConfigFile Config { get; }

        /// <summary>Null until Finish; disposing it stops watching the file.</summary>
        public IDisposable ConfigWatcher { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T value, string description, bool synced = false,
            AcceptableValueBase acceptable = null, params object[] tags)
        {
            return Bind(section, key, value, new ConfigDescription(description, acceptable, tags), synced);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T value, ConfigDescription description, bool synced = false)
        {
            ConfigEntry<T> entry = Config.Bind(section, key, value, description);
            if (synced)
            {
                this.synced.Add(entry);
            }

            return entry;
        }

        /// <summary>The entry that decides whether synced entries follow the server; itself synced.</summary>
        public ConfigEntry<bool> BindLocking(string section, string key, bool value, string description)
        {
            locking = Bind(section, key, value, description, true);
            // Unlocking brings the player's own values back from the file; locking takes the server's.
            locking.SettingChanged += (_, _) =>
            {
                if (server != null)
                {
                    Reload();
                }
            };
            return locking;
        }

        /// <summary>
        /// Applies this library's own patches and starts watching the config file, checking it every
        /// <paramref name="interval"/> milliseconds.
        /// </summary>
        public void Finish(Harmony harmony, int interval)
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(SyncedConfiguration).Assembly))
            {
                if (type.Namespace != null && type.Namespace.StartsWith("ZalraRia.Burrow.Embedded.", StringComparison.Ordinal)
                    && type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
            }

            string path = Config.ConfigFilePath;
            DateTime seen = File.GetLastWriteTimeUtc(path);
            ConfigWatcher = new Timer(_ =>
            {
                DateTime written = File.GetLastWriteTimeUtc(path);
                if (written == seen)
                {
                    return;
                }

                seen = written;
                // Reloaded on the game's thread where there is one, since the entries' handlers touch
                // the scene.
                if (mainThread != null)
                {
                    mainThread.Post(__ => Reload(), null);
                }
                else
                {
                    Reload();
                }
            }, null, interval, interval);
        }

        /// <summary>Reads the edited file, so changed entries raise SettingChanged, then applies the server's values.</summary>
        private void Reload()
        {
            try
            {
                Config.Reload();
                Apply();
            }
            catch (Exception exception)
            {
                log.LogError("Config reload failed: " + exception);
            }
        }

        /// <summary>The one place synced entries take the server's values: only while locked, never saved to the file.</summary>
        private void Apply()
        {
            if (server == null || !locking.Value)
            {
                return;
            }

            bool save = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                foreach (ConfigEntryBase entry in synced)
                {
                    if (server.TryGetValue(entry.Definition, out string text))
                    {
                        entry.SetSerializedValue(text);
                    }
                }
            }
            finally
            {
                Config.SaveOnConfigSet = save;
            }
        }
    }
}
