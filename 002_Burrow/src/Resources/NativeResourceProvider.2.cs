using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;

using UnityEngine;

using static ZalraRia.Burrow.ChestItemTake;
using static ZalraRia.Burrow.DurableInventoryParticipant;
using static ZalraRia.Burrow.ReservationAnswers;

using ItemData = ItemDrop.ItemData;

namespace Burrow.Resources;

public sealed class NativeResourceProvider : IAsyncResourceProvider {
  private int queued;
  private bool disposed;
  private readonly ConfigEntry<bool> enabled;
  private readonly ConfigEntry<bool> includePlayer;
  private readonly ConfigEntry<bool> includeChests;
  private readonly ConfigEntry<float> radius;
  private ZalraRia.Burrow.InventoryDecisionJournal? journal;
  private ZalraRia.Burrow.DurableInventoryParticipant? participant;
  private NativeBundleStore? store;
  private long world;
  private bool sessionFault;
  private volatile bool ledgerOpen;
  private readonly ConcurrentQueue<Action> work = new();
  private readonly int unityThread = Thread.CurrentThread.ManagedThreadId;
  private readonly HashSet<Inventory> heldInventories = [];
  private readonly ZalraRia.Burrow.ChestTakeRecovery salvageRecovery = new();
  private string actor = "";
  private readonly ConcurrentDictionary<string, byte> recorded = new(StringComparer.Ordinal);

  public NativeResourceProvider() {
    enabled = Plugin.Synced.Bind("8. Shared Materials", "Enabled", true
      , "Let other CyriBex mods, such as Wildroot planting, take materials from your inventory and nearby chests."
      , true);
    includePlayer = Plugin.Synced.Bind("8. Shared Materials", "Player Inventory", true
      , "Use the player's inventory before nearby chests.", true);
    includeChests = Plugin.Synced.Bind("8. Shared Materials", "Nearby Chests", true
      , "Use permitted, loaded chests that can be owned without interrupting another player.", true);
    radius = Plugin.Synced.Bind("8. Shared Materials", "Radius", 30f
      , new ConfigDescription("Nearby shared material range in meters.", new AcceptableValueRange<float>(0f, 50f)), true);
  }

  private static string Actor => Player.m_localPlayer
    ? Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture)
    : "";

  private bool Active(AsyncResourceContext context, bool recovery = false) => !disposed
    && (recovery || enabled.Value)
    && ZalraRia.Cyribex.Crucible.Plugin.IsReady
    && ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady
    && Player.m_localPlayer
    && (recovery || !Busy)
    && context.ActorId == Actor
    && context.WorldId == ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId
    && (recovery || context.SessionId == ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId);

  private bool Unavailable => disposed
    || !ZalraRia.Cyribex.Crucible.Plugin.IsReady
    || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady
    || !Player.m_localPlayer;

  private static bool Busy => Player.m_localPlayer.IsDead()
    || Player.m_localPlayer.IsTeleporting();

  private ResourceReservationResult Answer(AsyncResourceContext context, ZalraRia.Burrow.ReservationAnswers.Answer answer) {
    AsyncReservationState state = State(answer);
    return new ResourceReservationResult(state
      , state == AsyncReservationState.Rejected ? null : new Reservation(this, context, Key(context), state));
  }

  private sealed class RequestWait {
    internal double Started = -1d;
    internal double Deadline;
    internal readonly HashSet<Container> Awaiting = [];
    internal string LastReason = "";

    internal void Start() {
      if (Started >= 0d) return;
      Started = Time.realtimeSinceStartupAsDouble;
      Deadline = Started + 10d;
    }

    internal void Observe(Container chest, bool unready) {
      if (unready) Awaiting.Add(chest);
      else Awaiting.Remove(chest);
    }
  }

  private sealed class SourceReadiness {
    internal int Eligible;
    internal int Remote;
    internal int Unloaded;
    internal int Held;
    internal int InUse;
  }

  private static ResourceReservationResult Wait(double deadline)
    => new(Time.realtimeSinceStartupAsDouble < deadline ? AsyncReservationState.InProgress : AsyncReservationState.Rejected);

  private ResourceReservationResult Defer(RequestWait wait, string reason, int sources = 0, SourceReadiness? readiness = null) {
    ResourceReservationResult result = Wait(wait.Deadline);
    Diagnose(wait, result.State == AsyncReservationState.InProgress ? reason : reason + "_deadline"
      , sources, readiness);
    return result;
  }

  private void Diagnose(RequestWait wait, string reason, int sources = 0, SourceReadiness? readiness = null) {
    if (wait.LastReason == reason) return;
    wait.LastReason = reason;
    Plugin.Log.LogDebug("Burrow resources reason=" + reason
      + " elapsed=" + (Time.realtimeSinceStartupAsDouble - wait.Started).ToString("F2", CultureInfo.InvariantCulture)
      + " deadline=" + wait.Deadline.ToString("F2", CultureInfo.InvariantCulture)
      + " admission=" + (journal?.CanAdmit == true ? "open" : "closed")
      + " sources=" + sources.ToString()
      + " eligible=" + (readiness?.Eligible ?? 0).ToString()
      + " remote=" + (readiness?.Remote ?? 0).ToString()
      + " unloaded=" + (readiness?.Unloaded ?? 0).ToString()
      + " held=" + (readiness?.Held ?? 0).ToString()
      + " in_use=" + (readiness?.InUse ?? 0).ToString()
      + " unresolved=" + wait.Awaiting.Count.ToString());
  }

  private void Remember(string id) {
    if (journal?.Find(id) is not null) recorded[id] = 0;
  }

  private static string Key(AsyncResourceContext context)
    => Hash(Encoding.UTF8.GetBytes(context.ActorId + "\n" + context.WorldId + "\n"
      + context.SessionId + "\n" + context.RequestId));

  internal static string Hash(byte[] bytes) {
    using SHA256 digest = SHA256.Create();
    return BitConverter.ToString(digest.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }

  private bool Open() {
    if (!Player.m_localPlayer || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady) return false;
    // The same world and actor reuse the open journal; a session fault stays sticky until the
    // world or actor changes.
    if (journal is not null && world == ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId && actor == Actor) return !sessionFault;
    Close();
    world = ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId;
    actor = Actor;
    sessionFault = false;
    try {
      string owner = Hash(Encoding.UTF8.GetBytes(world.ToString(CultureInfo.InvariantCulture) + "\n" + actor));
      // The journal file name is a hash of world and player id, so each pair has its own ledger
      // under the BepInEx root.
      journal = new ZalraRia.Burrow.InventoryDecisionJournal(Path.Combine(Paths.BepInExRootPath, "Burrow.transactions", owner + ".bin"), 4096);
      store = new NativeBundleStore(journal, world, actor, true);
      participant = new ZalraRia.Burrow.DurableInventoryParticipant(journal, store
        , () => Time.realtimeSinceStartupAsDouble);
      RefreshLocks();
      // Preloading recorded ids lets NotQueued answers report known requests without touching the
      // journal off the Unity thread.
      foreach (ZalraRia.Burrow.InventoryDecisionRecord item in journal.Snapshot()) recorded[item.Id] = 0;
      ledgerOpen = true;
      return true;
    } catch (Exception ex) {
      sessionFault = true;
      Plugin.Log.LogError("Burrow resource recovery is unavailable: " + ex.GetType().Name);
      return false;
    }
  }

  private Task<T> Queue<T>(Func<T> action, T failure, Func<T, bool>? defer = null, int admissionLimit = 32, Func<T>? notQueued = null) {
    TaskCompletionSource<T> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    if (disposed) {
      completion.SetResult(notQueued is null ? failure : notQueued());
      return completion.Task;
    }
    // Admission counts queued plus retained work; a retained step keeps its slot until it finally
    // completes, so long waits count against the limit.
    if (Interlocked.Increment(ref queued) > admissionLimit) {
      Interlocked.Decrement(ref queued);
      completion.SetResult(notQueued is null ? failure : notQueued());
      return completion.Task;
    }
    Action? step = null;
    step = () => {
      bool retained = false;
      try {
        T result = disposed ? (notQueued is null ? failure : notQueued()) : action();
        // A deferred result re-enqueues the same closure, letting the request retry on a later
        // Tick while its TaskCompletionSource stays pending.
        if (!disposed && defer is not null && defer(result)) {
          retained = true;
          work.Enqueue(step);
        } else {
          completion.TrySetResult(result);
        }
      } catch (Exception ex) {
        Plugin.Log.LogError("Burrow resource operation retained for recovery: " + ex.GetType().Name);
        // Exceptions resolve to the caller's failure value rather than faulting the task.
        completion.TrySetResult(failure);
      } finally {
        // Decrement only when the step is finished; a retained step still occupies its admission
        // slot.
        if (!retained) Interlocked.Decrement(ref queued);
      }
    };
    work.Enqueue(step);
    return completion.Task;
  }

  public Task<int> GetAvailableAsync(AsyncResourceContext context, string itemId, CancellationToken cancellation) {
    RequestWait wait = new();
    return Queue(() => {
      wait.Start();
      // Zero is the answer for cancelled, inactive or unopened requests, so callers cannot tell
      // these apart from empty stock.
      if (cancellation.IsCancellationRequested || !Active(context) || !Open()) return 0;
      List<NativeSource> sources = Sources(true);
      SourceReadiness readiness = Readiness(wait);
      bool player = includePlayer.Value && NativeInventoryGuards.Held(Player.m_localPlayer.GetInventory(), true);
      // Returning -1 asks Queue to retry; after the deadline the count is computed anyway from
      // whatever sources are ready.
      if ((player || wait.Awaiting.Count > 0) && Time.realtimeSinceStartupAsDouble < wait.Deadline) {
        Diagnose(wait, "availability_wait", sources.Count, readiness);
        return -1;
      }
      Diagnose(wait, player || wait.Awaiting.Count > 0 ? "availability_deadline" : "availability_ready"
        , sources.Count, readiness);
      return ZalraRia.Burrow.AllocationPlanner.Available(itemId
        , [.. sources.Select(s => s.Snapshot())], new Dictionary<ZalraRia.Burrow.StackKey, int>());
    }, 0, result => result < 0, 24);
  }

  public Task<ResourceReservationResult> TryReserveAsync(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs, CancellationToken cancellation) {
    // Costs are copied at call time because the planner runs later on the Unity thread, after the
    // caller may have changed the list.
    ResourceCost[]? frozen = costs is null ? null : costs.ToArray();
    RequestWait wait = new();
    return Queue(() => {
      wait.Start();
      return Reserve(context, frozen!, cancellation, wait);
    }, new(AsyncReservationState.Unknown, new Reservation(this, context, Key(context), AsyncReservationState.Unknown))
      , result => result.State == AsyncReservationState.InProgress, 24
      , notQueued: () => {
        Plugin.Log.LogDebug("Burrow resources reason=not_queued admission=" + Volatile.Read(ref queued)
          + " ledger_open=" + (ledgerOpen && !disposed)
          + " recorded=" + recorded.ContainsKey(Key(context)));
        // Requests refused admission still report whether the ledger is open and whether this key
        // was already journaled, so a retried request can tell a recorded decision from a rejected
        // one.
        return Answer(context, NotQueued(ledgerOpen && !disposed, recorded.ContainsKey(Key(context))));
      });
  }

  private ResourceReservationResult Reserve(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs, CancellationToken cancellation, RequestWait wait) {
    if (costs == null) {
      Diagnose(wait, "invalid_costs");
      return new(AsyncReservationState.Rejected);
    }
    if (Unavailable || !Open()) {
      Diagnose(wait, "ledger_unavailable");
      return Answer(context, ZalraRia.Burrow.ReservationAnswers.Unavailable());
    }
    // Recovery mode skips the enabled, busy and session checks so an already journaled request
    // from an earlier session can still be resolved.
    if (!Active(context, true)) {
      Diagnose(wait, "context_mismatch");
      return new(AsyncReservationState.Rejected);
    }
    ResourceCost[] normalized = costs.Count == 0
      ? [] : [.. ZalraRia.Burrow.AllocationPlanner.Normalize(costs)];
    string fingerprint = Hash(Encoding.UTF8.GetBytes(string.Join("\n", normalized.Select(c => c.ItemId + "=" + c.Amount))));
    string id = Key(context);
    ZalraRia.Burrow.InventoryDecisionRecord? existing = journal!.Find(id);
    // An existing record makes the reservation idempotent: the same key with the same costs
    // returns the stored status, while different costs under the same key are rejected.
    if (existing is not null) {
      recorded[id] = 0;
      if (existing.Fingerprint != fingerprint) {
        Diagnose(wait, "fingerprint_mismatch");
        return new(AsyncReservationState.Rejected);
      }
      return Result(context, id, participant!.Status(id));
    }
    if (cancellation.IsCancellationRequested) {
      Diagnose(wait, "cancelled");
      return new(AsyncReservationState.Rejected);
    }
    // Busy is a temporary state, so for the current session it defers instead of rejecting.
    if (enabled.Value && context.SessionId == ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId && Busy) return Defer(wait, "actor_busy");
    if (!Active(context)) {
      Diagnose(wait, "inactive");
      return new(AsyncReservationState.Rejected);
    }
    if (HasBlockedStock(normalized)) return Defer(wait, "stock_held");
    if (Plugin.Instance?.Transfers?.IsLocked(Player.m_localPlayer.GetInventory()) == true
      || NativeInventoryGuards.ForeignInventoryHeld(Player.m_localPlayer.GetInventory(), true)) return Defer(wait, "player_held");
    if (!journal!.CanAdmit) {
      Diagnose(wait, "admission_closed");
      return new(AsyncReservationState.Rejected);
    }
    List<NativeSource> sources = Sources(true);
    ZalraRia.Burrow.AllocationPlan? allocation = null;
    if (normalized.Length > 0 && !ZalraRia.Burrow.AllocationPlanner.TryAllocate(normalized
      , [.. sources.Select(s => s.Snapshot())], new Dictionary<ZalraRia.Burrow.StackKey, int>(), out allocation)) {
          // Insufficient stock is retried while nearby chests may still load or change ownership;
          // AskNearby also requests that readiness.
          bool retry = includeChests.Value && float.IsFinite(radius.Value)
            && radius.Value >= 0f && radius.Value <= 50f
            && Burrow.Core.ContainerReadiness.AskNearby(radius.Value, Burrow.Core.ContainerUse.Reach, 1f);
        SourceReadiness readiness = Readiness(wait);
        bool unready = retry || readiness.Remote > 0 || readiness.Unloaded > 0
          || readiness.Held > 0 || readiness.InUse > 0 || wait.Awaiting.Count > 0;
        if (unready) return Defer(wait, "sources_unready", sources.Count, readiness);
        Diagnose(wait, "insufficient_stock", sources.Count, readiness);
        return new(AsyncReservationState.Rejected);
      }
    HashSet<string> needed = allocation is null ? [] : [.. allocation.Allocations.Select(a => a.SourceId)];
    List<NativeSource> included = [.. sources.Where(s => needed.Contains(s.Id))];
    // With nothing to allocate, for example empty costs, the player inventory is still journaled
    // so every reservation has at least one image.
    if (included.Count == 0) included.Add(new NativeSource(Player.m_localPlayer));
    NativeImage[] before = included.Select(s => s.Image()).ToArray();
    NativeImage[] after = before.Select(e => e.Copy()).ToArray();
    if (allocation is not null) {
      foreach (ZalraRia.Burrow.Allocation item in allocation.Allocations) {
        NativeImage target = after.Single(e => e.Id == item.SourceId);
        Inventory inventory = target.Load();
        // The source image must still match live inventory bytes; otherwise the snapshot the
        // allocation came from is stale and applying units to it could remove the wrong items.
        if (!NativeBundleStore.Bytes(inventory).SequenceEqual(target.Data)) return new(AsyncReservationState.Rejected);
        // Stack ids are "sourceId:slot", where slot = y * width + x, so text after the last colon
        // is the linear slot; for a width of 8, slot 19 maps to column 3, row 2.
        int slot = int.Parse(item.StackId[(item.StackId.LastIndexOf(':') + 1)..], CultureInfo.InvariantCulture);
        ItemData? stack = inventory.GetItemAt(slot % target.Width, slot / target.Width);
        // The revision hash covers the whole serialized item, so any change to the stack since
        // planning, not only its count, rejects the reservation instead of deducting from a
        // different item.
        if (stack is null || NativeSource.Revision(stack) != item.Revision || stack.m_stack < item.Units) {
          Diagnose(wait, "stack_changed", sources.Count);
          return new(AsyncReservationState.Rejected);
        }
        stack.m_stack -= item.Units;
        // Emptied stacks are removed so the post image carries no zero-count item.
        if (stack.m_stack == 0) inventory.GetAllItems().Remove(stack);
        target.Data = NativeBundleStore.Bytes(inventory);
      }
    }
    byte[] pre = NativeBundleStore.Encode(before);
    byte[] post = NativeBundleStore.Encode(after);
    // The store is bound to both images before Prepare so that commit, rollback and recovery can
    // rebuild either side from the journal id alone.
    store!.Bind(id, pre, post);
    double hold = HoldFor(normalized.Sum(c => c.Amount));
    // The request key is passed both as decision id and as source, which is why later code can
    // call store methods with record.Source and id interchangeably.
    ZalraRia.Burrow.InventoryDecision state = participant!.Prepare(id, id, fingerprint, pre, post, null, hold);
    Remember(id);
    if (state == ZalraRia.Burrow.InventoryDecision.Prepared) {
      // Only a Prepared decision gets a hold and refreshed locks; other outcomes leave the
      // inventories unlocked.
      store.Hold(id, false, hold); RefreshLocks();
    } else if (state == ZalraRia.Burrow.InventoryDecision.Rejected) Diagnose(wait, "prepare_rejected", sources.Count);
    return Result(context, id, state);
  }

  private SourceReadiness Readiness(RequestWait wait) {
    SourceReadiness readiness = new();
    float max = radius.Value;
    Player player = Player.m_localPlayer;
    if (!includeChests.Value || !float.IsFinite(max) || max < 0f || max > 50f) return readiness;
    foreach (Container chest in Burrow.Core.ContainerScan.All()) {
      if (!chest || Vector3.Distance(player.transform.position, chest.transform.position) > max
        || !Burrow.Core.ContainerScan.MayBecomeUsable(chest, Burrow.Core.ContainerUse.Reach)) continue;
      readiness.Eligible++;
      bool remote = !chest.m_nview.IsOwner();
      bool uninitialized = chest.m_lastRevision == uint.MaxValue;
      bool held = IsLocked(chest.GetInventory()) || NativeInventoryGuards.Held(chest.GetInventory(), true)
        || NativeInventoryGuards.ForeignHold(chest.m_nview);
      bool inUse = Burrow.Core.ContainerScan.InUseByAnother(chest);
      if (remote) readiness.Remote++;
      if (uninitialized) readiness.Unloaded++;
      if (held) readiness.Held++;
      if (inUse) readiness.InUse++;
      wait.Observe(chest, remote || uninitialized || held || inUse);
    }
    return readiness;
  }

  internal int TakeItem(Container chest, ItemData listed, Action deliver) {
    // Return codes: 0 paid, 1 busy or held, 2 item changed or gone, 3 unavailable. Inventory work
    // must run on the Unity thread.
    if (Thread.CurrentThread.ManagedThreadId != unityThread || disposed || chest == null || listed == null || deliver == null) return 3;
    if (Unavailable || Busy || !Open()) return 3;
    string? pending = salvageRecovery.PendingId;
    // A pending salvage must finish before any new take starts, whatever the chest or item asked
    // for.
    if (pending is not null) return ContinueSalvage(chest, pending, deliver);
    if (!Burrow.Integration.ChestSalvageLink.Reachable(chest)) return 3;
    Player player = Player.m_localPlayer;
    if (IsLocked(chest.GetInventory()) || NativeInventoryGuards.Held(chest.GetInventory(), true)
      || NativeInventoryGuards.ForeignHold(chest.m_nview)
      || Plugin.Instance?.Transfers?.IsLocked(player.GetInventory()) == true
      || NativeInventoryGuards.Held(player.GetInventory(), true)) return 1;
    if (!Burrow.Core.ContainerScan.Claim(chest)) return 1;
    Inventory inventory = chest.GetInventory();
    Vector2i slot = listed.m_gridPos;
    ItemData actual = inventory.GetItemAt(slot.x, slot.y);
    if (actual == null || !TakeIdentity(actual).SequenceEqual(TakeIdentity(listed))
      || Mathf.Abs(actual.m_durability - listed.m_durability) > .015f) return 2;
    if (!journal!.CanAdmit) return 3;
    NativeImage before = new NativeSource(chest, player).Image();
    Inventory proof = before.Load();
    // Proof is a round-trip of the chest image; a mismatch means the encoding cannot faithfully
    // reproduce the chest, so no decision is written.
    if (!NativeBundleStore.Bytes(proof).SequenceEqual(before.Data)) return 3;
    ItemData removed = proof.GetItemAt(slot.x, slot.y);
    if (removed == null) return 2;
    proof.GetAllItems().Remove(removed);
    NativeImage after = before.Copy();
    after.Data = NativeBundleStore.Bytes(proof);
    byte[] pre = NativeBundleStore.Encode([before]);
    byte[] post = NativeBundleStore.Encode([after]);
    // A fresh GUID makes every take a distinct decision, unlike reservations, which are keyed by
    // request.
    string id = Hash(Encoding.UTF8.GetBytes("salvage\n" + actor + "\n" + world + "\n"
      + ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId + "\n" + Guid.NewGuid().ToString("N")));
    store!.Bind(id, pre, post);
    int paid = ZalraRia.Burrow.ChestItemTake.Run(participant!, id, Hash(TakeIdentity(listed)), pre, post
      , () => store.Hold(id, true, 10), deliver, out ZalraRia.Burrow.InventoryDecision state);
    // Recovery records the outcome and callback so an undelivered item can be paid on a later take
    // or Tick.
    salvageRecovery.Observe(id, paid, deliver);
    if (state == ZalraRia.Burrow.InventoryDecision.Committed
      || state == ZalraRia.Burrow.InventoryDecision.RolledBack
      || state == ZalraRia.Burrow.InventoryDecision.Rejected) store.Release(id);
    RefreshLocks();
    return paid;
  }

  private int ContinueSalvage(Container chest, string id, Action deliver) {
    Inventory inventory = chest.GetInventory();
    if (inventory is null || store is null || participant is null || !store.Contains(id, inventory))
      return 1;
    ZalraRia.Burrow.InventoryDecision decision = participant.Commit(id);
    bool delivered = false;
    try {
      delivered = salvageRecovery.Pay(participant, id, decision, deliver);
    } catch (Exception ex) {
      Plugin.Log.LogWarning("Burrow chest salvage delivery: " + ex.GetType().Name);
    } finally {
      if (decision == ZalraRia.Burrow.InventoryDecision.Committed
        || decision == ZalraRia.Burrow.InventoryDecision.RolledBack
        || decision == ZalraRia.Burrow.InventoryDecision.Rejected) store.Release(id);
      RefreshLocks();
    }
    // Delivery or a commit counts as success; Deferred maps to busy, RolledBack to item changed,
    // and anything else to unavailable.
    return delivered || decision == ZalraRia.Burrow.InventoryDecision.Committed ? 0
      : decision == ZalraRia.Burrow.InventoryDecision.Deferred ? 1
      : decision == ZalraRia.Burrow.InventoryDecision.RolledBack ? 2 : 3;
  }

  private static byte[] TakeIdentity(ItemData item) {
    ItemData held = item.Clone();
    held.m_equipped = false;
    held.m_durability = 0;
    ZPackage package = new();
    Burrow.Shared.ItemPacket.Write(package, held);
    return package.GetArray();
  }

  private ResourceReservationResult Result(AsyncResourceContext context, string id, ZalraRia.Burrow.InventoryDecision state) {
    AsyncReservationState status = Map(state);
    return new(status, status == AsyncReservationState.Rejected || status == AsyncReservationState.RolledBack
      ? null : new Reservation(this, context, id, status));
  }

  private bool HasBlockedStock(IReadOnlyList<ResourceCost> costs) {
    if (costs.Count == 0) return false;
    Player player = Player.m_localPlayer;
    if (includePlayer.Value && NativeInventoryGuards.Held(player.GetInventory())
      && BlocksCost(player.GetInventory())) return true;
    float max = radius.Value;
    if (!includeChests.Value || !float.IsFinite(max) || max < 0f || max > 50f) return false;
    IReadOnlyCollection<Container> nearby = Burrow.Core.ContainerScan.All();
    foreach (ZalraRia.Burrow.InventoryDecisionRecord record in journal!.Snapshot().Where(record =>
      record.State == ZalraRia.Burrow.InventoryDecision.Prepared
      || record.State == ZalraRia.Burrow.InventoryDecision.CommitUnknown
      || record.State == ZalraRia.Burrow.InventoryDecision.Committed && !store!.ReceiptConfirmed(record.Source))) {
      if (!store!.Permitted(record.Source, max)) continue;
      foreach (Inventory? inventory in store.Inventories(record.Source)) {
        if (inventory is not null && IsLocked(inventory) && nearby.Any(chest => chest
          && chest.m_nview && chest.m_nview.IsValid() && chest.m_nview.IsOwner()
          && chest.GetInventory() == inventory) && BlocksCost(inventory)) return true;
      }
    }
    return false;

    // Held stock blocks the request only when it contains an item whose prefab name matches a
    // requested cost.
    bool BlocksCost(Inventory inventory) => inventory.GetAllItems().Any(item => item.m_stack > 0 && item.m_dropPrefab
      && item.m_worldLevel >= Game.m_worldLevel && costs.Any(cost => cost.ItemId == item.m_dropPrefab.name));
  }

  internal static AsyncReservationState Map(ZalraRia.Burrow.InventoryDecision state) => state switch {
    ZalraRia.Burrow.InventoryDecision.Committed => AsyncReservationState.Committed,
    ZalraRia.Burrow.InventoryDecision.RolledBack => AsyncReservationState.RolledBack,
    ZalraRia.Burrow.InventoryDecision.Prepared => AsyncReservationState.Reserved,
    _ => state == ZalraRia.Burrow.InventoryDecision.Rejected ? AsyncReservationState.Rejected : AsyncReservationState.Unknown
  };

  private Task<AsyncReservationState> Act(AsyncResourceContext context, string id, int operation, CancellationToken cancellation) {
    return Queue(() => {
      if (!Active(context, true) || !Open()) return AsyncReservationState.Unknown;
      if (Key(context) != id) return AsyncReservationState.Rejected;
      // Commit with cancellation requested becomes a rollback while the decision is still only
      // prepared.
      if (operation == 1 && cancellation.IsCancellationRequested
        && participant!.Status(id) == ZalraRia.Burrow.InventoryDecision.Prepared) operation = 2;
      if (operation == 1) {
        // A prepared reservation is rolled back instead of committed if sharing was disabled or
        // its sources are no longer permitted within the radius.
        if (participant!.Status(id) == ZalraRia.Burrow.InventoryDecision.Prepared
          && (!enabled.Value || !store!.Permitted(id, radius.Value))) {
          participant.Rollback(id);
          store!.Release(id);
          RefreshLocks();
          return AsyncReservationState.RolledBack;
        }
        store!.Hold(id, true, 10);
      }
      ZalraRia.Burrow.InventoryDecision state = operation == 1 ? participant!.Commit(id)
        : operation == 2 ? participant!.Rollback(id) : participant!.Status(id);
      if (state == ZalraRia.Burrow.InventoryDecision.Committed
        || state == ZalraRia.Burrow.InventoryDecision.RolledBack) store!.Release(id);
      RefreshLocks();
      return Map(state);
    }, AsyncReservationState.Unknown);
  }

  public void Tick() {
    if (Thread.CurrentThread.ManagedThreadId != unityThread) throw new InvalidOperationException("Native inventory operations require Unity Update.");
    if (journal == null && !sessionFault && Player.m_localPlayer && ZalraRia.Cyribex.Crucible.Plugin.IsReady && ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady) Open();
    // At most 8 steps per frame, and only those queued before this Tick, because retained steps
    // re-enqueue themselves.
    int maximum = Math.Min(8, work.Count);
    for (int i = 0; i < maximum && work.TryDequeue(out Action? item); i++) item();
    if (journal == null || store == null || sessionFault) return;
    if (!Player.m_localPlayer || Actor != actor || ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId != world) {
      Close();
      return;
    }
    try {
      participant!.Expire();
      // Snapshot is copied because Commit and Release may change journal records during the loop.
      foreach (ZalraRia.Burrow.InventoryDecisionRecord record in journal.Snapshot().ToArray()) {
        if (record.State == ZalraRia.Burrow.InventoryDecision.RolledBack)
          store.Release(record.Source);
        else if (record.State == ZalraRia.Burrow.InventoryDecision.CommitUnknown
          || record.State == ZalraRia.Burrow.InventoryDecision.Committed
          && !store.ReceiptConfirmed(record.Source)) {
          store.Hold(record.Source, true, 10);
          ZalraRia.Burrow.InventoryDecision state = participant.Commit(record.Id);
          if (state == ZalraRia.Burrow.InventoryDecision.Committed) store.Release(record.Source);
          if (salvageRecovery.Waiting(record.Id)) {
            try {
              salvageRecovery.Pay(participant, record.Id, state);
            } catch (Exception ex) {
              Plugin.Log.LogWarning("Burrow chest salvage delivery: " + ex.GetType().Name);
            }
          }
        }
      }
      RefreshLocks();
    } catch (Exception ex) {
      sessionFault = true;
      Plugin.Log.LogError("Burrow retained unresolved resource state: " + ex.GetType().Name);
    }
  }

  private List<NativeSource> Sources(bool claim) {
    List<NativeSource> sources = [];
    Player player = Player.m_localPlayer;
    if (includePlayer.Value && !NativeInventoryGuards.Held(player.GetInventory(), true)) sources.Add(new(player));
    float max = radius.Value;
    if (!float.IsFinite(max) || max < 0f || max > 50f) return sources;
    if (includeChests.Value)
      foreach (Container chest in Burrow.Core.ContainerScan.Nearby(player.transform.position, max
        , Burrow.Core.ContainerUse.Reach)) {
        if (NativeInventoryGuards.Held(chest.GetInventory(), true)
          || NativeInventoryGuards.ForeignHold(chest.m_nview)) continue;
        if (claim && !Burrow.Core.ContainerScan.Claim(chest)) continue;
        sources.Add(new(chest, player));
        // Sources are capped at 32, player first and then chests in scan order.
        if (sources.Count >= 32) break;
      }
    return sources;
  }
  private void RefreshLocks() {
    heldInventories.Clear();
    if (journal == null || store == null) return;
    // Locked inventories are those with a prepared, unresolved or unconfirmed committed decision.
    foreach (ZalraRia.Burrow.InventoryDecisionRecord record in journal.Snapshot().Where(r => r.State == ZalraRia.Burrow.InventoryDecision.Prepared || r.State == ZalraRia.Burrow.InventoryDecision.CommitUnknown || r.State == ZalraRia.Burrow.InventoryDecision.Committed && !store.ReceiptConfirmed(r.Source)))
      foreach (Inventory inventory in store.Inventories(record.Source)) if (inventory != null) heldInventories.Add(inventory);
  }
  public bool IsLocked(Inventory inventory) => heldInventories.Contains(inventory);

  private void Close() {
    salvageRecovery.Clear();
    ledgerOpen = false;
    journal?.Dispose(); journal = null;
    store = null; participant = null; heldInventories.Clear(); recorded.Clear();
  }

  public void Dispose() {
    disposed = true;
    while (work.TryDequeue(out Action? item)) item();
    Close();
  }

  private sealed class Reservation(NativeResourceProvider owner, AsyncResourceContext context, string id, AsyncReservationState state) : IAsyncResourceReservation {
    public AsyncResourceContext Identity { get; } = context;
    public AsyncReservationState State { get; private set; } = state;
    private bool disposed;
    private async Task<AsyncReservationState> Action(int operation, CancellationToken cancellation) {
      AsyncReservationState result = await owner.Act(Identity, id, operation, cancellation).ConfigureAwait(false);
      State = result; return result;
    }
    public Task<AsyncReservationState> CommitAsync(CancellationToken cancellation) => Action(1, cancellation);
    public Task<AsyncReservationState> RollbackAsync(CancellationToken cancellation) => Action(2, cancellation);
    public Task<AsyncReservationState> GetStatusAsync(CancellationToken cancellation) => Action(0, cancellation);
    /// <summary>
    /// Dropping a still reserved handle rolls it back without waiting.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; if (State == AsyncReservationState.Reserved) _ = RollbackAsync(CancellationToken.None); }
  }

  private sealed class NativeSource {
    public string Id;
    public Inventory Inventory;
    public double Distance;
    public bool Player;
    public NativeSource(global::Player player) {
      Id = "player:" + player.GetPlayerID().ToString();
      Inventory = player.GetInventory(); Player = true;
    }
    public NativeSource(Container chest, global::Player player) {
      string token = "";
      // Owners write a persistent chest token; other clients only derive its address from the ZDO.
      if (chest.m_nview.IsOwner())
        NativeBundleStore.WriteKeys(chest, zdo => token = NativeChestIdentity.Ensure(zdo));
      else
        token = NativeChestIdentity.Address(chest.m_nview.GetZDO());
      Id = "chest:" + token;
      Inventory = chest.GetInventory(); Distance = Vector3.Distance(player.transform.position, chest.transform.position);
    }
    public ZalraRia.Burrow.SourceSnapshot Snapshot() => new(Id, ZNet.GetUID().ToString(CultureInfo.InvariantCulture), Player, Distance, true,
      [.. Inventory.GetAllItems().Where(i => i.m_stack > 0 && i.m_dropPrefab && i.m_worldLevel >= Game.m_worldLevel)
        .Select(i => new ZalraRia.Burrow.ItemStackSnapshot(Id + ":" + (i.m_gridPos.y * Inventory.GetWidth() + i.m_gridPos.x).ToString(),
          i.m_dropPrefab!.name, i.m_stack, Revision(i), i.m_gridPos.y * Inventory.GetWidth() + i.m_gridPos.x))]);
    public static string Revision(ItemData item) {
      ZPackage package = new();
      Burrow.Shared.ItemPacket.Write(package, item);
      return Hash(package.GetArray());
    }
    public NativeImage Image() => new() { Id = Id, Width = Inventory.GetWidth(), Height = Inventory.GetHeight(), Data = NativeBundleStore.Bytes(Inventory) };
  }
}
