using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ZalraRia.Burrow.Embedded.SyncedConfig
{
    /// <summary>
    /// The plug-in's settings in its own config file. Synced entries take the server's values while
    /// the server's locking entry is on; local entries always keep the player's own. A joining client
    /// and the server check each other's version against their floors before the server sends its values.
    /// </summary>
    public sealed class SyncedConfiguration
    {
        /// <summary>The configuration whose Finish ran; the patches below serve it.</summary>
        private static SyncedConfiguration active;
        private readonly ManualLogSource log;
        private readonly string name;
        private readonly string version;
        private readonly string minVersion;
        /// <summary>Server: joining peers whose version has not come yet, and their join wait.</summary>
        private readonly Dictionary<ZNetPeer, (float Greeted, float Deadline, int Queued, bool Logged)> waiting =
            new Dictionary<ZNetPeer, (float Greeted, float Deadline, int Queued, bool Logged)>();
        /// <summary>Peers past the version check: the server's clients, or a client's server.</summary>
        private readonly List<ZNetPeer> accepted = new List<ZNetPeer>();
        private bool changed;
        private bool applying;
        private readonly List<ConfigEntryBase> synced = new List<ConfigEntryBase>();
        private ConfigEntry<bool> locking;
        /// <summary>
        /// The server's serialized values. Null while this peer is the server, as a single peer always
        /// is; the exchange between peers fills it and then calls Apply.
        /// </summary>
        private Dictionary<ConfigDefinition, string> server;

        // The name and version pair serve the exchange between peers; modRequired is not used here.
        public SyncedConfiguration(BaseUnityPlugin plugin, ManualLogSource log, string name, string version, string minVersion, bool modRequired)
        {
            Config = plugin.Config;
            this.log = log;
            this.name = name;
            this.version = version;
            this.minVersion = minVersion;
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
                entry.SettingChanged += (_, _) => Changed();
                // An entry bound late goes out with the next values, and takes the server's at once.
                changed = true;
                Apply();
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
                if (server != null && !applying)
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
            active = this;
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(SyncedConfiguration).Assembly))
            {
                if (type.Namespace != null && type.Namespace.StartsWith("ZalraRia.Burrow.Embedded.", StringComparison.Ordinal)
                    && type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
            }

            ConfigWatcher = new FileWatcher(Config.ConfigFilePath, interval, Reload);
        }

        /// <summary>Reads the edited file, so changed entries raise SettingChanged, then applies the server's values.</summary>
        private void Reload()
        {
            bool was = applying;
            applying = true;
            try
            {
                Config.Reload();
                Apply();
            }
            catch (Exception exception)
            {
                log.LogError("Config reload failed: " + exception);
            }
            finally
            {
                applying = was;
            }
        }

        /// <summary>Whether the server's locking entry is on, by the values it sent.</summary>
        private bool Locked => server != null && server.TryGetValue(locking.Definition, out string text) && bool.TryParse(text, out bool on) && on;

        /// <summary>The one place synced entries take the server's values: only while locked, never saved to the file.</summary>
        private void Apply()
        {
            if (!Locked)
            {
                return;
            }

            bool save = Config.SaveOnConfigSet;
            bool was = applying;
            Config.SaveOnConfigSet = false;
            applying = true;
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
                applying = was;
            }
        }

        /// <summary>
        /// A synced entry changed: the server sends its values again on its next frame; on a client
        /// under the server's lock the local set is put back.
        /// </summary>
        private void Changed()
        {
            if (applying)
            {
                return;
            }

            if (server == null)
            {
                changed = true;
            }
            else if (Locked)
            {
                Apply();
            }
        }

        /// <summary>A peer connected: the server waits for its version, a client sends its own.</summary>
        private void Greet(ZNet net, ZNetPeer peer)
        {
            peer.m_rpc.Register(name + " VersionCheck", CheckVersion);
            peer.m_rpc.Register(name + " ConfigSync", Receive);
            peer.m_rpc.Register(name + " Refused", (_, package) => log.LogError(package.ReadString()));
            if (net.IsServer())
            {
                float now = UnityEngine.Time.realtimeSinceStartup;
                waiting[peer] = (now, now + SlowJoinWait.QuietSeconds, -1, false);
                return;
            }

            ZPackage package = new ZPackage();
            package.Write(version);
            package.Write(minVersion);
            peer.m_rpc.Invoke(name + " VersionCheck", package);
        }

        /// <summary>Server: a client's version and floor; each side must be at or above the other's floor.</summary>
        private void CheckVersion(ZRpc rpc, ZPackage package)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            if (peer == null || !waiting.Remove(peer))
            {
                return;
            }

            string theirs = package.ReadString();
            string floor = package.ReadString();
            if (Older(theirs, minVersion) || Older(version, floor))
            {
                Refuse(peer, $"{name}: refused a client with version {theirs} (accepting {floor} and newer); this server runs {version} and accepts {minVersion} and newer.");
                return;
            }

            accepted.Add(peer);
            Send(peer);
        }

        private static bool Older(string version, string floor)
            => !System.Version.TryParse(version, out System.Version a) || !System.Version.TryParse(floor, out System.Version b) || a < b;

        private void Refuse(ZNetPeer peer, string reason, params string[] lines)
        {
            log.LogWarning(reason);
            ZPackage package = new ZPackage();
            package.Write(string.Join("\n", new[] { reason, SlowJoinWait.ServerRuns(name, version) }.Concat(lines)));
            peer.m_rpc.Invoke(name + " Refused", package);
            ZNet.instance.Disconnect(peer);
        }

        /// <summary>Server: its version and every synced entry's value.</summary>
        private void Send(ZNetPeer peer)
        {
            ZPackage package = new ZPackage();
            package.Write(version);
            package.Write(synced.Count);
            foreach (ConfigEntryBase entry in synced)
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }

            peer.m_rpc.Invoke(name + " ConfigSync", package);
        }

        /// <summary>Client: the server's values, taken while its lock is on; unlocking brings the player's own back.</summary>
        private void Receive(ZRpc rpc, ZPackage package)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
            if (peer == null || ZNet.instance.IsServer())
            {
                return;
            }

            string serverVersion = package.ReadString();
            Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                ConfigDefinition definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                values[definition] = package.ReadString();
            }

            if (!accepted.Contains(peer))
            {
                accepted.Add(peer);
                log.LogInfo($"{name}: joined a server running {serverVersion}.");
            }

            bool was = Locked;
            server = values;
            if (Locked)
            {
                Apply();
            }
            else if (was)
            {
                Reload();
            }
        }

        /// <summary>
        /// Each frame: a client that lost its server takes its own values back; the server refuses a
        /// peer whose version did not come within the join wait, and sends changed values.
        /// </summary>
        private void Tick(ZNet net)
        {
            List<ZNetPeer> peers = net.GetPeers();
            accepted.RemoveAll(p => !peers.Contains(p));
            if (server != null && !net.IsServer() && accepted.Count == 0)
            {
                server = null;
                Reload();
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            foreach (ZNetPeer peer in waiting.Keys.ToList())
            {
                (float greeted, float deadline, int queued, bool logged) = waiting[peer];
                int backlog = peer.m_rpc.GetSendQueueSize();
                SlowJoinWait.Step step = SlowJoinWait.Advance(greeted, deadline, now, backlog, logged, queued);
                if (step.LogSlow)
                {
                    log.LogInfo($"{name}: peer {peer.m_uid} is joining slowly.");
                }

                if (!peers.Contains(peer))
                {
                    waiting.Remove(peer);
                }
                else if (step.GiveUp)
                {
                    waiting.Remove(peer);
                    Refuse(peer, $"{name}: peer {peer.m_uid} did not answer the version check.", SlowJoinWait.NoAnswerLines(now - greeted));
                }
                else
                {
                    waiting[peer] = (greeted, step.Deadline, backlog, logged || step.LogSlow);
                }
            }

            if (changed && net.IsServer())
            {
                changed = false;
                foreach (ZNetPeer peer in accepted)
                {
                    Send(peer);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class NewConnectionPatch
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer) => active?.Greet(__instance, peer);
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        private static class UpdatePatch
        {
            private static void Postfix(ZNet __instance) => active?.Tick(__instance);
        }
    }
}
