// Stand-in for the maker's Crucible framework contracts (ZalraRia.Cyribex.Contracts), which cannot be
// had here: only the members that Burrow calls, doing the plain work their callers rely on.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Contracts
{
    using Version = System.Version;

    /// <summary>An amount of one item that a caller asks for.</summary>
    public sealed class ResourceCost
    {
        public string ItemId { get; }
        public int Amount { get; }
        public ResourceCost(string itemId, int amount) { ItemId = itemId; Amount = amount; }
    }

    /// <summary>Who asks for a reservation: the actor, the world, the session and the request.</summary>
    public sealed class AsyncResourceContext
    {
        public string ActorId { get; }
        public long WorldId { get; }
        public string SessionId { get; }
        public string RequestId { get; }
        public AsyncResourceContext(string actorId, long worldId, string sessionId, string requestId)
        {
            ActorId = actorId; WorldId = worldId; SessionId = sessionId; RequestId = requestId;
        }
    }

    /// <summary>Where a reservation stands.</summary>
    public enum AsyncReservationState { Queued, InProgress, Reserved, Committed, RolledBack, Rejected, Unknown }

    /// <summary>An async resource source other add-ons resolve ("cyribex.resources.async").</summary>
    public interface IAsyncResourceProvider
    {
        Task<int> GetAvailableAsync(AsyncResourceContext context, string itemId, CancellationToken cancellation);
        Task<ResourceReservationResult> TryReserveAsync(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs, CancellationToken cancellation);
    }

    /// <summary>A reservation the caller commits or rolls back; disposing a reserved one rolls it back.</summary>
    public interface IAsyncResourceReservation : IDisposable
    {
        AsyncResourceContext Identity { get; }
        AsyncReservationState State { get; }
        Task<AsyncReservationState> CommitAsync(CancellationToken cancellation);
        Task<AsyncReservationState> RollbackAsync(CancellationToken cancellation);
        Task<AsyncReservationState> GetStatusAsync(CancellationToken cancellation);
    }

    public sealed class ResourceReservationResult
    {
        public AsyncReservationState State { get; }
        public IAsyncResourceReservation Reservation { get; }
        public ResourceReservationResult(AsyncReservationState state, IAsyncResourceReservation reservation) { State = state; Reservation = reservation; }
    }

    /// <summary>Feature ownership: the owner of a feature offers a Func&lt;bool&gt; (true: it runs the feature) under Id(feature).</summary>
    public static class FeatureOwnerContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
        public static string Id(string feature) => "cyribex.feature_owner." + feature;
    }

    public static class FavouritesContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
    }

    /// <summary>The inventory owner's grid: (lays out, then three sizes) as offered by its capability.</summary>
    public struct InventoryLayout
    {
        public bool LaysOut;
        public int Columns, Rows;
    }

    public static class InventoryLayoutContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
        public static bool TryRead(Func<Tuple<bool, int, int, int>> source, out InventoryLayout layout)
        {
            Tuple<bool, int, int, int> value = source?.Invoke();
            layout = value == null ? default : new InventoryLayout { LaysOut = value.Item1, Columns = value.Item2, Rows = value.Item3 };
            return value != null;
        }
    }

    /// <summary>The key ring: the stack size of keys and the key item names.</summary>
    public static class KeyRingContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
        public static bool TryRead(Func<Tuple<int, IReadOnlyCollection<string>>> source, out int stack, out IReadOnlyCollection<string> items)
        {
            Tuple<int, IReadOnlyCollection<string>> value = source?.Invoke();
            stack = value?.Item1 ?? 0;
            items = value?.Item2 ?? Array.Empty<string>();
            return value != null;
        }
    }
}
