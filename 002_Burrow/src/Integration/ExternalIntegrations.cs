/*
 * Publishes Burrow's capabilities to a shared capability registry and reads other products'
 * capabilities from it. ChestSalvageLink offers a listing of items in chests within crafting reach
 * and a delegate that takes one of them. IntegrationLinks registers favourites, the feed-source
 * query and feature-owner flags. SalvageLink and IntegrationLinks look up salvage and
 * container-role providers through CapabilityLink, which resolves again at most once per tick
 * value it is given. The wrappers in IntegrationRules turn a null provider, a null argument or a
 * thrown exception into false or an empty result. Feed-source tagging lives as a bool on each
 * container's ZDO under FeedSourceKey.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BepInEx;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using Burrow.Stow;
using UnityEngine;

namespace Burrow.Integration
{
    using Version = System.Version;
    /// <summary>
    /// Exposes the chests in crafting reach to other products, passing containers and items as
    /// plain objects so that consumers need no game types.
    /// </summary>
    internal static class ChestSalvageLink
    {
        public const string ItemsId = "cyribex.storage.chest_items";
        public const string TakeId = "cyribex.storage.chest_take";
        public static readonly Version ContractVersion = new Version(1, 0);
        /// <summary>
        /// Shared empty result, returned when there is no local player, crafting reach is off, or
        /// the listing throws.
        /// </summary>
        private static readonly IReadOnlyList<Tuple<object, object>> None = new Tuple<object, object>[0];

        /// <summary>
        /// Null arguments throw here, at registration time. The two registered delegates catch
        /// their own exceptions and return a fallback value instead.
        /// </summary>
        public static void Register(ProductRegistration registration, System.Func<Resources.NativeResourceProvider> resources)
        {
            if (registration == null) throw new ArgumentNullException("registration");
            if (resources == null) throw new ArgumentNullException("resources");
            // Each element pairs a Container with one of its ItemData, both boxed as object. The
            // list is rebuilt on every call, so it reflects reach and inventories at that moment.
            registration.AddCapability<Func<IReadOnlyList<Tuple<object, object>>>>(ItemsId, ContractVersion, delegate
            {
                try { return Items(); } catch (Exception) { return None; }
            });
            // Returns 3 when the provider is missing, when either object fails its cast, or when
            // deliver is null. The catch path returns the same 3. Otherwise the result of TakeItem
            // is passed through unchanged.
            registration.AddCapability<Func<object, object, Action, int>>(TakeId, ContractVersion, delegate(object container, object item, Action deliver)
            {
                try
                {
                    // The provider factory is called on each take, so the delegate uses whatever
                    // provider is current rather than one captured at registration.
                    var provider = resources();
                    var chest = container as Container;
                    var taken = item as ItemDrop.ItemData;
                    return provider == null || chest == null || taken == null || deliver == null
                        ? 3
                        : provider.TakeItem(chest, taken, deliver);
                }
                catch (Exception error)
                {
                    // Only the exception's type name is logged, not its message or stack.
                    Plugin.Log.LogWarning("Burrow chest take refused: " + error.GetType().Name);
                    return 3;
                }
            });
        }

        /// <summary>
        /// True only while crafting reach is active and the chest is among the containers
        /// ReachCount enumerates at that moment. Each candidate is compared with ==.
        /// </summary>
        public static bool Reachable(Container chest)
        {
            if (chest == null || !Reach.ReachRules.Active(Reach.ReachMode.Crafting)) return false;
            foreach (var candidate in Reach.ReachCount.Containers())
                if (candidate == chest) return true;
            return false;
        }

        /// <summary>
        /// Walks every reachable container and collects each item that has a positive stack and
        /// passes that container's reach rule. For example, a container holding three items, one of
        /// them with m_stack 0, adds two pairs if the rule accepts both.
        /// </summary>
        private static IReadOnlyList<Tuple<object, object>> Items()
        {
            if (Player.m_localPlayer == null || !Reach.ReachRules.Active(Reach.ReachMode.Crafting))
                return None;
            var items = new List<Tuple<object, object>>();
            foreach (var container in Reach.ReachCount.Containers())
            {
                var inventory = container.GetInventory();
                // Inventories that NativeInventoryGuards reports as held are left out entirely.
                if (inventory == null || Resources.NativeInventoryGuards.Held(inventory)) continue;
                // Containers that the guards report as held through their net view by another hold
                // are also left out.
                if (Resources.NativeInventoryGuards.ForeignHold(container.m_nview)) continue;
                var rule = Reach.ReachRules.RuleFor(container);
                foreach (var item in inventory.GetAllItems())
                    if (item != null && item.m_stack > 0 && rule.Accepts(item))
                        items.Add(Tuple.Create((object)container, (object)item));
            }
            return items;
        }
    }
    /// <summary>
    /// A container counts as a feed source only when its ZDO carries the tag and the chest is not
    /// private. A private chest that was tagged earlier therefore stops counting without its tag
    /// being cleared.
    /// </summary>
    internal static class FeedSources
    {
        public static bool IsFeedSource(Container container)
        {
            if (container == null) return false;
            var net = container.m_nview;
            if (net == null || !net.IsValid()) return false;
            // An unset key reads as false, so untagged containers are not feed sources.
            var tagged = net.GetZDO().GetBool(IntegrationContracts.FeedSourceKey, false);
            return IntegrationRules.IsFeedSource(tagged, IsPrivate(container));
        }

        /// <summary>
        /// Adapter for the registry's object-typed delegate. Any argument that is not a Container
        /// yields false.
        /// </summary>
        public static bool Query(object container)
        {
            return container is Container target && IsFeedSource(target);
        }

        /// <summary>
        /// Flips the tag on the currently open stow target. Only the owner of the network object
        /// may change it, and only for a non-private chest. A refusal shows a centre message naming
        /// which of the two reasons applies.
        /// </summary>
        public static void ToggleOpen()
        {
            var target = StowTargets.Open;
            if (target == null) { StowTargets.SayNoOpen(); return; }
            var net = target.m_nview;
            var owner = net != null && net.IsValid() && net.IsOwner();
            if (!IntegrationRules.CanTagFeedSource(IsPrivate(target), owner))
            {
                Core.Messages.Center(IsPrivate(target) ? "$burrow_stow_feedsource_private" : "$burrow_shared_readonly");
                return;
            }
            // CanTagFeedSource passed, so owner is true, which means net is non-null and valid at
            // this point.
            var zdo = net.GetZDO();
            // The current value is read and inverted, so an untagged chest becomes tagged and a
            // tagged chest becomes untagged.
            var next = !zdo.GetBool(IntegrationContracts.FeedSourceKey, false);
            zdo.Set(IntegrationContracts.FeedSourceKey, next);
            Core.Messages.Center(StowWords.Format(next ? "$burrow_stow_feedsource_on" : "$burrow_stow_feedsource_off",
                StowTargets.Name(target)));
        }

        private static bool IsPrivate(Container container)
        {
            return container.m_privacy == Container.PrivacySetting.Private;
        }
    }
    /// <summary>
    /// Capability ids and version shared with other products. FeedSourceKey is the ZDO key, not a
    /// capability id.
    /// </summary>
    public static class IntegrationContracts
    {
        public const string SalvageTab = "cyribex.crafting.salvage_tab";
        public const string SalvageCan = "cyribex.crafting.salvage_can";
        public const string SalvageItem = "cyribex.crafting.salvage_item";
        public const string Favourites = "cyribex.items.favorites";
        public const string ContainerRole = "cyribex.containers.role";
        public const string FeedSource = "cyribex.containers.feed_source";
        public const string FeedRole = "feed";
        public const string FeedSourceKey = "burrow.feedSource";
        public static readonly Version ContractVersion = new Version(1, 0);
    }
    /// <summary>
    /// Looks up a capability by id and version, and caches the answer for one tick value so that
    /// repeated calls within that tick skip the registry.
    /// </summary>
    public sealed class CapabilityLink<T> where T : class
    {
        private readonly string id;
        private readonly Version version;
        private readonly Func<CapabilityRegistry> registry;
        /// <summary>
        /// Separates "never resolved" from a cached null. Without it, a tick value of 0 would match
        /// the default tick and return the default null before any lookup had happened.
        /// </summary>
        private bool resolved;
        private long tick;
        private T cached;

        public CapabilityLink(string id, Version version, Func<CapabilityRegistry> registry)
        {
            this.id = id ?? throw new ArgumentNullException("id");
            this.version = version ?? throw new ArgumentNullException("version");
            this.registry = registry ?? throw new ArgumentNullException("registry");
        }

        /// <summary>
        /// Example: Get(100) called twice resolves once. Get(101) resolves again. A null result is
        /// cached for its tick too, so a provider that is missing is looked up again on the next
        /// tick, not on every call.
        /// </summary>
        public T Get(long now)
        {
            if (resolved && now == tick) return cached;
            resolved = true;
            tick = now;
            cached = Resolve();
            return cached;
        }

        /// <summary>
        /// A null registry, a failed TryResolve or any exception all give default, which is null
        /// because T is a reference type.
        /// </summary>
        private T Resolve()
        {
            try
            {
                var capabilities = this.registry();
                return capabilities != null && capabilities.TryResolve(id, version, out T provider)
                    ? provider
                    : default;
            }
            catch (Exception) { return default; }
        }
    }

    /// <summary>
    /// Pure helpers with no game types in their signatures. Each wrapper treats a missing provider
    /// or argument, or a thrown exception, as false.
    /// </summary>
    public static class IntegrationRules
    {
        public static bool SalvageTabActive(Func<bool> provider)
        {
            if (provider == null) return false;
            try { return provider(); }
            catch (Exception) { return false; }
        }

        public static bool CanSalvage(Func<object, bool> provider, object item)
        {
            if (provider == null || item == null) return false;
            try { return provider(item); }
            catch (Exception) { return false; }
        }

        public static bool Salvage(Func<object, object, bool> provider, object player, object item)
        {
            if (provider == null || player == null || item == null) return false;
            try { return provider(player, item); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The role comparison ignores case, so "Feed" or "FEED" match. A null role returned by the
        /// provider does not match.
        /// </summary>
        public static bool IsFeedContainer(Func<object, string> roles, object container)
        {
            if (roles == null || container == null) return false;
            try
            {
                return string.Equals(roles(container), IntegrationContracts.FeedRole,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Only the combination tagged true and privateChest false yields true.
        /// </summary>
        public static bool IsFeedSource(bool tagged, bool privateChest)
        {
            return tagged && !privateChest;
        }

        /// <summary>
        /// Only an owner of a non-private chest may tag it. Ownership alone is not enough.
        /// </summary>
        public static bool CanTagFeedSource(bool privateChest, bool owner)
        {
            return owner && !privateChest;
        }

        /// <summary>
        /// The registered delegate answers false for a null container and for any exception thrown
        /// by the query.
        /// </summary>
        public static void RegisterFeedSource(ProductRegistration registration, Func<object, bool> query)
        {
            if (registration == null) throw new ArgumentNullException("registration");
            if (query == null) throw new ArgumentNullException("query");
            registration.AddCapability<Func<object, bool>>(IntegrationContracts.FeedSource,
                IntegrationContracts.ContractVersion,
                delegate(object container)
                {
                    if (container == null) return false;
                    try { return query(container); }
                    catch (Exception) { return false; }
                });
        }

        private static readonly IReadOnlyCollection<string> None = new ReadOnlyCollection<string>(new string[0]);

        /// <summary>
        /// Drops null and empty names, removes duplicates and sorts ordinally. For example, ["b",
        /// "", "a", "b", null] becomes ["a", "b"]. Ordinal order puts "B" before "a".
        /// </summary>
        public static IReadOnlyCollection<string> FavouritesSnapshot(IEnumerable<string> names)
        {
            if (names == null) return None;
            return new ReadOnlyCollection<string>(names
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray());
        }

        /// <summary>
        /// The source is enumerated afresh on each call of the registered delegate. The capability
        /// is registered under FavouritesContract's version, not
        /// IntegrationContracts.ContractVersion.
        /// </summary>
        public static void RegisterFavourites(ProductRegistration registration,
            Func<IEnumerable<string>> source)
        {
            if (registration == null) throw new ArgumentNullException("registration");
            if (source == null) throw new ArgumentNullException("source");
            registration.AddCapability<Func<IReadOnlyCollection<string>>>(IntegrationContracts.Favourites,
                FavouritesContract.ContractVersion,
                delegate
                {
                    try { return FavouritesSnapshot(source()); }
                    catch (Exception) { return None; }
                });
        }
    }
    /// <summary>
    /// Registers Burrow's outgoing capabilities and reads the salvage-tab and container-role
    /// providers. Time.frameCount serves as the tick, so each provider is resolved at most once per
    /// frame.
    /// </summary>
    internal static class IntegrationLinks
    {
        private static readonly CapabilityLink<Func<bool>> SalvageTab = new CapabilityLink<Func<bool>>(
            IntegrationContracts.SalvageTab, IntegrationContracts.ContractVersion, Registry);
        private static readonly CapabilityLink<Func<object, string>> ContainerRole = new CapabilityLink<Func<object, string>>(
            IntegrationContracts.ContainerRole, IntegrationContracts.ContractVersion, Registry);

        public static bool SalvageTabActive
        {
            get { return IntegrationRules.SalvageTabActive(SalvageTab.Get(Time.frameCount)); }
        }

        public static bool IsFeedContainer(Container container)
        {
            return container != null && IntegrationRules.IsFeedContainer(ContainerRole.Get(Time.frameCount), container);
        }

        /// <summary>
        /// The stow_row owner flag always reports true. The stacks flag reports the config value,
        /// and reports false while that setting is unbound.
        /// </summary>
        public static void Register(ProductRegistration registration)
        {
            IntegrationRules.RegisterFavourites(registration, Favourites.FavouriteItemNames);
            IntegrationRules.RegisterFeedSource(registration, FeedSources.Query);
            var version = FeatureOwnerContract.ContractVersion;
            registration.AddCapability<Func<bool>>(FeatureOwnerContract.Id("stow_row"),
                version, delegate { return true; });
            registration.AddCapability<Func<bool>>(FeatureOwnerContract.Id("stacks"),
                version, delegate { return Stacks.StacksSettings.Enabled != null && Stacks.StacksSettings.Enabled.Value; });
        }

        /// <summary>
        /// Returns null until the Crucible plugin reports ready. CapabilityLink treats a null
        /// registry as "no provider".
        /// </summary>
        private static CapabilityRegistry Registry()
        {
            return !ZalraRia.Cyribex.Crucible.Plugin.IsReady ? null : ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
        }
    }
    /// <summary>
    /// Reaches the salvage capabilities of another product. Two separate capabilities are needed:
    /// one checks an item, the other performs the salvage.
    /// </summary>
    internal static class SalvageLink
    {
        private static readonly CapabilityLink<Func<object, bool>> Can = new CapabilityLink<Func<object, bool>>(
            IntegrationContracts.SalvageCan, IntegrationContracts.ContractVersion, Registry);
        private static readonly CapabilityLink<Func<object, object, bool>> Run = new CapabilityLink<Func<object, object, bool>>(
            IntegrationContracts.SalvageItem, IntegrationContracts.ContractVersion, Registry);

        /// <summary>
        /// Both capabilities must resolve. Having only the check capability is not enough.
        /// </summary>
        public static bool Available
        {
            get { return Can.Get(Time.frameCount) != null && Run.Get(Time.frameCount) != null; }
        }

        /// <summary>
        /// Requires the salvage runner as well, so an item is never reported salvageable when
        /// nothing could salvage it.
        /// </summary>
        public static bool CanSalvage(ItemDrop.ItemData item)
        {
            return Run.Get(Time.frameCount) != null &&
                IntegrationRules.CanSalvage(Can.Get(Time.frameCount), item);
        }

        public static bool Salvage(Player player, ItemDrop.ItemData item)
        {
            return IntegrationRules.Salvage(Run.Get(Time.frameCount), player, item);
        }

        private static CapabilityRegistry Registry()
        {
            return !ZalraRia.Cyribex.Crucible.Plugin.IsReady ? null : ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities;
        }
    }
}
