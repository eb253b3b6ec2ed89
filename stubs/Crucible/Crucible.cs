// Stand-in for the maker's Crucible framework (ZalraRia.Cyribex.Crucible): the framework plug-in with its
// services (product registration, capability registry, step-aside reports) and the session. A peer is the
// authority until it joins a server (Net.cs). The host calls Plugin.Start() (ready, fresh services and
// session) and may set the Session's properties; Plugin.Reset() makes it not ready.
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Cyribex.Crucible
{
    using Version = System.Version;

    public static class Plugin
    {
        static UnityEngine.GameObject runner;
        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; private set; }
        public static CrucibleSession Session { get; private set; }
        public static RequestClient RequestClient { get; private set; }
        public static PeerCommandClient PeerCommandClient { get; private set; }

        public static void Start()
        {
            Reset();
            Services = new CrucibleServices();
            Session = new CrucibleSession();
            RequestClient = new RequestClient();
            PeerCommandClient = new PeerCommandClient();
            // Pending operations are polled each frame by this object's Update.
            runner = new UnityEngine.GameObject("Crucible", typeof(OperationPump));
            ZNet.PeerConnected = PeerLink.Connected;
            ZNet.PeerLeft = PeerLink.Left;
            IsReady = true;
        }

        public static void Reset()
        {
            IsReady = false;
            OperationPump.Steps.Clear();
            if (runner) UnityEngine.Object.Destroy(runner);
            runner = null;
        }
    }

    /// <summary>The session of the world joined. Changing a value moves Generation on.</summary>
    public sealed class CrucibleSession
    {
        long world = 1;
        string session = Guid.NewGuid().ToString("N");
        bool ready = true, authority = true;
        public long Generation { get; private set; } = 1;
        public long WorldId { get => world; set => Set(ref world, value); }
        public string SessionId { get => session; set => Set(ref session, value); }
        public bool AuthorityReady { get => ready; set => Set(ref ready, value); }
        public bool IsAuthority { get => authority; set => Set(ref authority, value); }
        void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            Generation++;
        }
    }

    public enum MultiplayerPolicy { Optional, Required }

    public sealed class ProductMetadata
    {
        public string Guid { get; }
        public string Name { get; }
        public ProductMetadata(string guid, string name, Version version, Version contractMinimum = null,
            Version contractLimit = null, MultiplayerPolicy policy = MultiplayerPolicy.Optional, string familyCommand = null)
        {
            Guid = guid; Name = name;
        }
    }

    public sealed class CrucibleServices
    {
        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideService StepAside { get; } = new StepAsideService();
        public OperationTable<AuthorityContext> Operations { get; } = new OperationTable<AuthorityContext>();
        public OperationTable<PeerCommandContext> PeerCommands { get; } = new OperationTable<PeerCommandContext>();
        public ProductRegistration Register(ProductMetadata metadata) => new ProductRegistration(metadata, Capabilities);
    }

    /// <summary>A product's registration: its capabilities live until Dispose.</summary>
    public sealed class ProductRegistration : IDisposable
    {
        readonly CapabilityRegistry registry;
        public ProductMetadata Metadata { get; }
        public bool IsActive { get; private set; } = true;
        internal ProductRegistration(ProductMetadata metadata, CapabilityRegistry registry) { Metadata = metadata; this.registry = registry; }
        public void AddCapability<T>(string id, Version version, T provider)
        {
            if (!IsActive) throw new ObjectDisposedException(Metadata.Guid);
            registry.Add(new CapabilityMetadata(id, version, Metadata.Guid), provider, this);
        }
        public void Dispose()
        {
            if (!IsActive) return;
            IsActive = false;
            registry.RemoveAll(this);
        }
    }

    public sealed class CapabilityMetadata
    {
        public string Id { get; }
        public Version Version { get; }
        public string Owner { get; }
        public CapabilityMetadata(string id, Version version, string owner) { Id = id; Version = version; Owner = owner; }
    }

    /// <summary>Providers by id and version; a request for a.b takes a provider a.c with c &gt;= b, the highest first.</summary>
    public sealed class CapabilityRegistry
    {
        readonly List<(CapabilityMetadata Meta, object Provider, ProductRegistration Source)> entries = new List<(CapabilityMetadata, object, ProductRegistration)>();
        public int Generation { get; private set; }
        internal void Add(CapabilityMetadata meta, object provider, ProductRegistration source)
        {
            entries.Add((meta, provider, source));
            Generation++;
        }
        internal void RemoveAll(ProductRegistration source)
        {
            if (entries.RemoveAll(e => e.Source == source) > 0) Generation++;
        }
        public IReadOnlyList<CapabilityMetadata> Providers(string id) => entries.Where(e => e.Meta.Id == id).Select(e => e.Meta).ToList();
        public bool TryResolve<T>(string id, Version version, out T provider)
        {
            var found = entries.Where(e => e.Meta.Id == id && e.Meta.Version.Major == version.Major
                    && e.Meta.Version.Minor >= version.Minor && e.Provider is T)
                .OrderByDescending(e => e.Meta.Version).Select(e => e.Provider).FirstOrDefault();
            provider = found is T value ? value : default;
            return found != null;
        }
    }

    public sealed class CapabilityLink<T>
    {
        readonly string id;
        readonly Version version;
        public CapabilityLink(string id, Version version) { this.id = id; this.version = version; }
        public bool TryGet(CapabilityRegistry registry, out T provider)
        {
            provider = default;
            return registry != null && registry.TryResolve(id, version, out provider);
        }
    }

    /// <summary>Whether a feature has an owner (true) and whether that owner runs it (owned).</summary>
    public sealed class FeatureLink
    {
        readonly CapabilityLink<Func<bool>> link;
        public FeatureLink(string id) { link = new CapabilityLink<Func<bool>>(id, FeatureOwnerContract.ContractVersion); }
        public bool TryOwned(CapabilityRegistry registry, out bool owned)
        {
            bool found = link.TryGet(registry, out Func<bool> owner) && owner != null;
            owned = found && owner();
            return found;
        }
    }

    public sealed class SourceMod
    {
        public string Guid { get; }
        public string Name { get; }
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }
    }

    /// <summary>A product's module that leaves its work to another mod (Source).</summary>
    public sealed class ModuleStepAside
    {
        public string Product { get; }
        public string ModuleId { get; }
        public SourceMod Source { get; }
        public string TextKey { get; }
        public ModuleStepAside(string product, string moduleId, SourceMod source, string textKey)
        {
            Product = product; ModuleId = moduleId; Source = source; TextKey = textKey;
        }
    }

    /// <summary>Step-aside reports, kept in Reports and printed.</summary>
    public sealed class StepAsideService
    {
        readonly List<ModuleStepAside> reports = new List<ModuleStepAside>();
        public IReadOnlyList<ModuleStepAside> Reports => reports;
        public void ReportModule(ModuleStepAside report)
        {
            reports.Add(report);
            Console.WriteLine($"[Crucible] step aside: {report.Product} {report.ModuleId} -> {report.Source.Name} ({report.Source.Guid})");
        }
    }

    public static class CyribexStepAside
    {
        /// <summary>Reports the module and shows its notice on the HUD (printed here).</summary>
        public static void ReportModule(string productGuid, string moduleId, SourceMod source, string product, string textKey)
        {
            var report = new ModuleStepAside(productGuid, moduleId, source, textKey);
            Plugin.Services.StepAside.ReportModule(report);
            Console.WriteLine("[Crucible] notice: " + ModuleNotice(report, product));
        }

        /// <summary>The product's text for the report's key ({0}: the other mod's name), else a plain English line.</summary>
        public static string ModuleNotice(ModuleStepAside report, string product)
        {
            string text = product != null ? CyribexTranslations.Find(product)?.Text(report.TextKey) : null;
            return text != null ? text.Replace("{0}", report.Source.Name)
                : $"{report.ModuleId} is left to {report.Source.Name}.";
        }
    }
}
