// "cap ...": the capabilities Burrow offers, called as another add-on calls them through Crucible's
// registry; "cap hold" registers as another add-on (Wildblood) that holds inventories.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalraRia.Cyribex.Contracts;
using Crucible = ZalraRia.Cyribex.Crucible;

namespace Host;

using Version = System.Version;

static partial class Program
{
    /// <summary>
    /// Most capabilities below are resolved at version 1.0. The async resources provider is asked
    /// for 2.0 instead.
    /// </summary>
    static readonly Version V1 = new(1, 0);
    /// <summary>
    /// Reservations are keyed by request id without any session prefix, so commit, rollback and
    /// status use the name that reserve printed. A second reserve with the same id replaces the
    /// first.
    /// </summary>
    static readonly Dictionary<string, IAsyncResourceReservation> reservations = new();
    /// <summary>
    /// The hold capability reads this set on every call, so later "hold on" and "hold off" commands
    /// take effect without registering again.
    /// </summary>
    static readonly HashSet<Inventory> held = new();
    static readonly string[] TakeCodes = { "paid", "busy or held", "item changed", "unavailable" };
    static Crucible.ProductRegistration wildblood;

    /// <summary>
    /// Throws while the registry has not started, so every lookup fails with one clear message in
    /// the command loop.
    /// </summary>
    static Crucible.CapabilityRegistry Caps =>
        Crucible.Plugin.IsReady ? Crucible.Plugin.Services.Capabilities : throw new InvalidOperationException("Crucible is not ready");

    /// <summary>
    /// Any false from TryResolve, whatever its cause, ends in the same "is not offered" error.
    /// </summary>
    static T Resolve<T>(string id, Version version) =>
        Caps.TryResolve(id, version, out T provider) ? provider : throw new InvalidOperationException(id + " is not offered");

    static readonly string[] Offers =
    {
        "cyribex.resources.async", "cyribex.burrow.inventory_hold", "cyribex.storage.chest_items", "cyribex.storage.chest_take",
        "cyribex.items.favorites", "cyribex.containers.feed_source", FeatureOwnerContract.Id("stow_row"), FeatureOwnerContract.Id("stacks"),
    };

    /// <summary>The capabilities that Burrow's registration offers in Crucible's registry.</summary>
    static IEnumerable<string> Offered() => Crucible.Plugin.IsReady
        ? Offers.Where(id => Caps.Providers(id).Any(p => p.Owner == Burrow.Plugin.PluginGuid)) : Enumerable.Empty<string>();

    /// <summary>
    /// The session argument falls back to the current session when null.
    /// </summary>
    static AsyncResourceContext Context(string session, string request) =>
        new(Scene.Player.GetPlayerID().ToString(), Crucible.Plugin.Session.WorldId, session ?? Crucible.Plugin.Session.SessionId, request);

    static void Cap(string[] w, string line)
    {
        switch (w[1])
        {
            case "reserve":
            {
                // [session/]request Item=n ...: an earlier session's request is asked again with its own context.
                int slash = w[2].IndexOf('/');
                // For example, "s1/r7 Wood=5 Stone=2" gives slash 2, session "s1", request "r7"
                // and costs Wood 5 and Stone 2. "r7 Wood=5" gives slash -1, so the whole word is
                // the request and the current session is used.
                string request = w[2][(slash + 1)..];
                // Each cost word must be Name=n. A word without '=' or with a non-number makes the
                // index or int.Parse throw, which the command loop reports.
                var costs = w.Skip(3).Select(c => c.Split('=')).Select(c => new ResourceCost(c[0], int.Parse(c[1]))).ToList();
                var result = Await(Resolve<IAsyncResourceProvider>("cyribex.resources.async", new Version(2, 0))
                    .TryReserveAsync(Context(slash < 0 ? null : w[2][..slash], request), costs, CancellationToken.None));
                // Only a reservation the provider returns is kept. A refused one just prints its
                // state and leaves nothing to commit.
                if (result.Reservation != null) reservations[request] = result.Reservation;
                Console.WriteLine($"reserve {request}: {result.State}");
                break;
            }
            case "commit":
            case "rollback":
            case "status":
            {
                var r = reservations.TryGetValue(w[2], out var found) ? found : throw new ArgumentException("no reservation " + w[2]);
                // The kept reservation stays in the dictionary afterwards, so status can still be
                // asked after commit or rollback.
                var task = w[1] == "commit" ? r.CommitAsync(default) : w[1] == "rollback" ? r.RollbackAsync(default) : r.GetStatusAsync(default);
                Console.WriteLine($"{w[1]} {w[2]}: {Await(task)}");
                break;
            }
            case "available":
                Console.WriteLine($"available {w[2]}: " + Await(Resolve<IAsyncResourceProvider>("cyribex.resources.async", new Version(2, 0))
                    .GetAvailableAsync(Context(null, "available"), w[2], CancellationToken.None)));
                break;
            case "items":
                var items = Resolve<Func<IReadOnlyList<Tuple<object, object>>>>("cyribex.storage.chest_items", V1)();
                Console.WriteLine("chest items: " + string.Join(", ", items.Select(p =>
                    $"{Scene.NameOf(p.Item1)} {((ItemDrop.ItemData)p.Item2).m_dropPrefab.name} {((ItemDrop.ItemData)p.Item2).m_stack}")));
                break;
            case "take":
            {
                var chest = Scene.Chest(w[2]);
                var item = Item(chest.GetInventory(), w[3]);
                // The callback prints "delivered" whenever the provider calls it, which need not
                // be before the code is printed.
                int code = Resolve<Func<object, object, Action, int>>("cyribex.storage.chest_take", V1)(chest, item, () => Console.WriteLine("delivered " + w[3]));
                Console.WriteLine($"take {w[3]}: {code} ({TakeCodes[code]})");
                break;
            }
            case "favourites":
                Console.WriteLine("favourites: " + string.Join(", ", Resolve<Func<IReadOnlyCollection<string>>>("cyribex.items.favorites", FavouritesContract.ContractVersion)()));
                break;
            case "feed":
                Console.WriteLine($"feed source {w[2]}: " + Resolve<Func<object, bool>>("cyribex.containers.feed_source", V1)(Scene.Chest(w[2])));
                break;
            case "hold":
                // The other add-on's product and its hold capability are registered once, on the
                // first hold command. Later hold commands only change the held set.
                if (wildblood == null)
                {
                    wildblood = Crucible.Plugin.Services.Register(new Crucible.ProductMetadata("com.cyribex.wildblood", "Wildblood", V1));
                    wildblood.AddCapability<Func<object, bool>>("cyribex.wildblood.inventory_hold", V1, o => o is Inventory i && held.Contains(i));
                }
                if (w[3] == "on") held.Add(Scene.Inventory(w[2]));
                else held.Remove(Scene.Inventory(w[2]));
                Console.WriteLine($"Wildblood holds {w[2]}: {w[3]}");
                break;
            case "held":
                Console.WriteLine($"Burrow holds {w[2]}: " + Resolve<Func<object, bool>>("cyribex.burrow.inventory_hold", V1)(Scene.Inventory(w[2])));
                break;
            case "owners":
                foreach (string feature in new[] { "stow_row", "stacks" })
                {
                    string id = FeatureOwnerContract.Id(feature);
                    // For each feature, prints the owner of the first provider and what the
                    // resolved provider returns.
                    Console.WriteLine($"{feature}: owner {Caps.Providers(id).FirstOrDefault()?.Owner}, runs it: {Resolve<Func<bool>>(id, FeatureOwnerContract.ContractVersion)()}");
                }
                break;
            default: throw new ArgumentException("unknown capability call " + w[1]);
        }
    }
}
