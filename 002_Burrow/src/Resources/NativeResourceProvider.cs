/*
 * Pays resource costs for other mods out of the local player's inventory and nearby chests,
 * recording each payment in a durable per-world, per-player decision journal before inventories
 * change. Callers on any thread go through Queue, which wraps the work as closures on a concurrent
 * queue; Tick, on the Unity thread, runs up to eight of them per frame, opens the ledger on demand
 * and sweeps recovery. Reserve plans an allocation, builds before and after inventory images,
 * binds them in the store and prepares them with the participant; Reservation handles later call
 * Act to commit, roll back or query. Settled records feed a per-chest cleanup queue that releases
 * hold markers, reading archived history a file at a time when a source is no longer live.
 * Journal, store, participant, locks and cleanup state are shared by queued steps, Tick, TakeItem
 * and hold-change events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using Burrow.Core;
using Burrow.Reach;
using Burrow.Shared;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Contracts;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Burrow.Resources;

/// <summary>
/// Implements the asynchronous resource provider contract; every public query or reservation is
/// answered through a task that Tick completes.
/// </summary>
public sealed class NativeResourceProvider : IAsyncResourceProvider, IDisposable
{
    /// <summary>
    /// Filled from any thread by Queue and emptied by Tick and Dispose, so game state is read and
    /// changed only where those run.
    /// </summary>
    private readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
    /// <summary>
    /// Captured when the provider is built; Tick throws and TakeItem answers Unavailable when
    /// called from any other thread.
    /// </summary>
    private readonly int unityThread = Thread.CurrentThread.ManagedThreadId;
    /// <summary>
    /// Inventories touched by prepared, decided or unconfirmed committed records; RefreshLocks
    /// rebuilds the set and IsLocked reads it.
    /// </summary>
    private readonly HashSet<Inventory> heldInventories = new HashSet<Inventory>();
    /// <summary>
    /// Tracks a chest salvage take whose item delivery is still owed; while it reports a pending
    /// id, TakeItem only continues that take.
    /// </summary>
    private readonly ZalraRia.Burrow.ChestTakeRecovery salvageRecovery = new();
    /// <summary>
    /// Player id of the open ledger; Open compares it with the current Actor and reopens when they
    /// differ.
    /// </summary>
    private string actor = "";
    /// <summary>
    /// Steps admitted by Queue and not yet finished; a deferred step keeps its slot until it
    /// completes, so polling requests count against the admission limit.
    /// </summary>
    private int queued;
    private bool disposed;
    /// <summary>
    /// Used as a concurrent set of request ids the journal knows, live or settled; the not-queued
    /// answer reports whether the caller's request was already recorded.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> recorded = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
    private readonly ConfigEntry<bool> enabled;
    private readonly ConfigEntry<bool> includePlayer;
    private readonly ConfigEntry<bool> includeChests;
    private readonly ConfigEntry<float> radius;
    /// <summary>
    /// Sources whose settled before and after images are bound in the store, so a chest still
    /// carrying their hold marker can be released.
    /// </summary>
    private readonly HashSet<string> cleanupSources = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// One pending cleanup per chest; an entry for a different source on the same chest replaces
    /// the old one.
    /// </summary>
    private readonly Dictionary<Container, PendingCleanup> cleanupEntries = new Dictionary<Container, PendingCleanup>();
    /// <summary>
    /// Kept sorted by Due, earliest first, by ScheduleCleanup, so RetrySettledCleanup only inspects
    /// the head.
    /// </summary>
    private readonly LinkedList<PendingCleanup> cleanupQueue = new LinkedList<PendingCleanup>();
    /// <summary>
    /// True while cleanupQueue has entries; lets RetrySettledCleanup return at once when there is
    /// nothing queued.
    /// </summary>
    private bool cleanupPending;
    /// <summary>
    /// Earliest time the next cleanup pass may run; each pass pushes it RecoverySweep seconds
    /// ahead.
    /// </summary>
    private double cleanupWindow;
    /// <summary>
    /// Limits cleanup warnings to one per 300 seconds so a chest that keeps failing does not flood
    /// the log.
    /// </summary>
    private readonly RecoveryThrottle cleanupWarnings = new RecoveryThrottle(300.0);
    private InventoryDecisionJournal journal;
    private DurableInventoryParticipant participant;
    private NativeBundleStore store;
    private long world;
    /// <summary>
    /// Set when opening the ledger or a recovery sweep throws; Tick then stops sweeping and no
    /// longer opens a missing ledger on its own.
    /// </summary>
    private bool sessionFault;
    /// <summary>
    /// Volatile because the not-queued answer can read it on the caller's thread while Tick changes
    /// it.
    /// </summary>
    private volatile bool ledgerOpen;
    /// <summary>
    /// Last ContainerScan.LoadedVersion seen by a sweep; a change lifts the pacing so freshly
    /// loaded chests are recovered promptly.
    /// </summary>
    private int recoveryLoaded = -1;
    private double recoveryAt;
    /// <summary>
    /// Recovery backoff: each unresolved sweep doubles the delay from 0.25 s up to 5 s, giving
    /// 0.25, 0.5, 1, 2, 4, 5, 5 seconds.
    /// </summary>
    private const double RecoverySweep = 0.25;
    private const double RecoveryMaxDelay = 5;
    private double recoveryDelay;
    private string journalPath = "";
    /// <summary>
    /// Ids already committed when the ledger opened; once their receipt is confirmed they are
    /// appended to the durable receipt list, and a commit made through Act or RetryRecovery removes
    /// its id from this set.
    /// </summary>
    private HashSet<string> committedAtOpen = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Ids read from the durable receipt file at open; they select what gets archived and keep an
    /// id from being appended twice.
    /// </summary>
    private HashSet<string> durableReceipts = new HashSet<string>(StringComparer.Ordinal);
    // A gate waits this long for a busy provider before answering "no".
    private sealed class RequestWait
    {
        internal double Started = -1;
        internal double Deadline;
        internal readonly HashSet<Container> Awaiting = new();
        internal string LastReason = "";

        /// <summary>
        /// Only the first call sets the clock; a request first run at 100.0 has deadline 110.0, and
        /// reruns at 103.0 leave it there.
        /// </summary>
        internal void Start()
        {
            if (Started >= 0)
                return;
            Started = Time.realtimeSinceStartupAsDouble;
            Deadline = Started + 10;
        }

        /// <summary>
        /// Awaiting holds chests seen as unready in the latest readiness scan; a chest later seen
        /// ready is removed, so the count reflects the newest view.
        /// </summary>
        internal void Observe(Container chest, bool unready)
        {
            if (unready)
                Awaiting.Add(chest);
            else
                Awaiting.Remove(chest);
        }
    }

    /// <summary>
    /// Counts from one Readiness scan, used for the decision to wait and for the diagnostic log
    /// line.
    /// </summary>
    private sealed class SourceReadiness
    {
        internal int Eligible;
        internal int Remote;
        internal int Unloaded;
        internal int Held;
        internal int InUse;
    }

    /// <summary>
    /// A chest whose hold marker names a settled source and still needs releasing.
    /// </summary>
    private sealed class PendingCleanup
    {
        internal readonly Container Chest;
        internal readonly string Source;
        /// <summary>
        /// Created once and reused for every reinsertion, so the entry moves within cleanupQueue
        /// without allocating.
        /// </summary>
        internal readonly LinkedListNode<PendingCleanup> Node;
        internal double Due;
        /// <summary>
        /// Retry spacing for this entry; RetrySettledCleanup doubles it up to 16 seconds after each
        /// unsuccessful attempt.
        /// </summary>
        internal double Delay = RecoverySweep;
        /// <summary>
        /// Position in the archive file listing, kept between passes so each pass can read one
        /// further file.
        /// </summary>
        internal IEnumerator<string> Archives;

        internal PendingCleanup(Container chest, string source)
        {
            Chest = chest;
            Source = source;
            Node = new LinkedListNode<PendingCleanup>(this);
        }
    }

    /// <summary>
    /// Static, so it outlives Close and any new provider in the same process; a ledger path is
    /// archived at most once per run, compared ignoring case.
    /// </summary>
    internal static readonly HashSet<string> ArchivedThisRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Binds the synced shared-material settings and subscribes to hold-change events, which
    /// Dispose unsubscribes.
    /// </summary>
    public NativeResourceProvider()
    {
        enabled = Plugin.Synced.Bind("8. Shared Materials", "Enabled", true,
            "Let other CyriBex mods, such as Wildroot planting, take materials from your inventory and nearby chests.");
        includePlayer = Plugin.Synced.Bind("8. Shared Materials", "Player Inventory", true,
            "Use the player's inventory before nearby chests.");
        includeChests = Plugin.Synced.Bind("8. Shared Materials", "Nearby Chests", true,
            "Use permitted, loaded chests that can be owned without interrupting another player.");
        radius = Plugin.Synced.Bind("8. Shared Materials", "Radius", 30f,
            new ConfigDescription("Nearby shared material range in meters.", new AcceptableValueRange<float>(0f, 50f)));
        // Events for chests that appear before a ledger is open are ignored by OnHoldChanged; Open
        // replays them once the journal and store exist.
        HoldCleanupEvents.Subscribe(OnHoldChanged);
    }

    /// <summary>
    /// Empty string when there is no local player, so no context actor can match it.
    /// </summary>
    private static string Actor => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// With recovery set, a disabled setting, a dead or teleporting player and a different session
    /// id are tolerated, letting a reservation from an earlier session of the same world and player
    /// still be committed, rolled back or queried.
    /// </summary>
    private bool Active(AsyncResourceContext context, bool recovery = false) =>
        !disposed && (recovery || enabled.Value) &&
        CruciblePlugin.IsReady && CruciblePlugin.Session.AuthorityReady && Player.m_localPlayer != null &&
        (recovery || !Busy) &&
        context.ActorId == Actor && context.WorldId == CruciblePlugin.Session.WorldId &&
        (recovery || context.SessionId == CruciblePlugin.Session.SessionId);

    /// <summary>
    /// Narrower than Active: ignores the context and the enabled setting, and only checks that the
    /// plugin, the authority and a local player are present.
    /// </summary>
    private bool Unavailable => disposed || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady || Player.m_localPlayer == null;
    // Death and travel do not close the persistent ledger, but the body or its
    // loading skybox is not a safe gameplay inventory mutation target.
    private static bool Busy => Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting();
    /// <summary>
    /// Turns a fixed answer into a result; any state other than Rejected carries a handle keyed by
    /// the request, so the caller can ask again later.
    /// </summary>
    private ResourceReservationResult Answer(AsyncResourceContext context, ReservationAnswers.Answer answer)
    {
        var state = ReservationAnswers.State(answer);
        return new ResourceReservationResult(
            state,
            state == AsyncReservationState.Rejected ? null : new Reservation(this, context, Key(context), state));
    }

    /// <summary>
    /// No handle either way: before the deadline the caller is told the request is still in
    /// progress, after it the request is rejected.
    /// </summary>
    private static ResourceReservationResult Wait(double deadline)
    {
        return new ResourceReservationResult(
            Time.realtimeSinceStartupAsDouble < deadline ? AsyncReservationState.InProgress : AsyncReservationState.Rejected, null);
    }

    /// <summary>
    /// Past the deadline the logged reason gains a suffix, so "stock_held" becomes
    /// "stock_held_deadline".
    /// </summary>
    private ResourceReservationResult Defer(RequestWait wait, string reason, int sources = 0, SourceReadiness readiness = null)
    {
        var result = Wait(wait.Deadline);
        Diagnose(wait, result.State == AsyncReservationState.InProgress ? reason : reason + "_deadline", sources, readiness);
        return result;
    }

    // Report only a change in what is being waited on, with enough detail to
    // diagnose why.
    private void Diagnose(RequestWait wait, string reason, int sources = 0, SourceReadiness readiness = null)
    {
        // LastReason is per request, so a request that keeps polling for the same reason logs it
        // only once.
        if (wait.LastReason == reason)
            return;
        wait.LastReason = reason;
        Plugin.Log.LogDebug("Burrow resources reason=" + reason +
            " elapsed=" + (Time.realtimeSinceStartupAsDouble - wait.Started).ToString("F2", CultureInfo.InvariantCulture) +
            " deadline=" + wait.Deadline.ToString("F2", CultureInfo.InvariantCulture) +
            " admission=" + (journal?.CanAdmit ?? false ? "open" : "closed") +
            " sources=" + sources + " eligible=" + (readiness != null ? readiness.Eligible : 0) +
            " remote=" + (readiness != null ? readiness.Remote : 0) +
            " unloaded=" + (readiness != null ? readiness.Unloaded : 0) +
            " held=" + (readiness != null ? readiness.Held : 0) +
            " in_use=" + (readiness != null ? readiness.InUse : 0) +
            " unresolved=" + wait.Awaiting.Count);
    }

    /// <summary>
    /// Marks the id as recorded only once the journal holds it, live or settled, so the not-queued
    /// answer never claims a request the ledger lacks.
    /// </summary>
    private void Remember(string id)
    {
        if (journal != null && (journal.Find(id) != null || journal.TryGetSettled(id, out _, out _)))
            recorded[id] = 0;
    }

    /// <summary>
    /// The same actor, world, session and request always give the same id, so a repeated
    /// reservation finds its earlier record instead of paying twice.
    /// </summary>
    private static string Key(AsyncResourceContext context)
    {
        return Hash(Encoding.UTF8.GetBytes(context.ActorId + "\n" + context.WorldId + "\n" + context.SessionId + "\n" + context.RequestId));
    }

    /// <summary>
    /// Lowercase hexadecimal SHA-256, 64 characters long.
    /// </summary>
    internal static string Hash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var h = sha.ComputeHash(bytes);
        return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Returns true when a usable ledger is open for the current world and player, reusing the open
    /// one when neither changed.
    /// </summary>
    private bool Open()
    {
        if (Player.m_localPlayer == null || !CruciblePlugin.Session.AuthorityReady)
            return false;
        // With the same world and actor the ledger is kept, but a fault recorded after the journal
        // was created keeps answering false.
        if (journal != null && world == CruciblePlugin.Session.WorldId && actor == Actor)
            return !sessionFault;
        // Clears the previous player's or world's state before any field is reassigned.
        Close();
        world = CruciblePlugin.Session.WorldId;
        actor = Actor;
        sessionFault = false;
        try
        {
            // The file name hashes the world id and player id joined by a newline, so each player
            // in each world gets a separate ledger.
            var user = Hash(Encoding.UTF8.GetBytes(world.ToString(CultureInfo.InvariantCulture) + "\n" + actor));
            var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "Burrow.transactions", user + ".bin");
            journalPath = path;
            durableReceipts = new HashSet<string>(StringComparer.Ordinal);
            // A failed read leaves the empty set, so nothing is archived and every old commit
            // counts as not yet durable.
            try { durableReceipts = InventoryDecisionJournal.ReadDurable(path); }
            catch (Exception e) { Plugin.Log.LogWarning("Burrow durable receipt list unreadable: " + e.GetType().Name); }
            // Archive this ledger's settled history once per run, ahead of adopting it.
            if (ArchivedThisRun.Add(path))
            {
                var durable = durableReceipts;
                try
                {
                    // Only settled records whose ids are in the durable receipt list are moved out
                    // of the ledger; this runs before the journal is opened over the same path.
                    var n = InventoryDecisionJournal.ArchiveSettled(path, null, id => durable.Contains(id));
                    if (n > 0) Plugin.Log.LogInfo("Burrow archived " + n + " finished shared material payments.");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Burrow payment archive skipped: " + e.GetType().Name); }
            }
            journal = new InventoryDecisionJournal(path, 4096);
            // Captured before any commit in this session, so later commits can be told apart from
            // ones inherited from earlier runs.
            committedAtOpen = new HashSet<string>(
                journal.Snapshot().Where(r => r.State == InventoryDecision.Committed).Select(r => r.Id), StringComparer.Ordinal);
            store = new NativeBundleStore(journal, world, actor, true);
            participant = new DurableInventoryParticipant(journal, store, () => Time.realtimeSinceStartupAsDouble);
            // Locks are rebuilt from the loaded records before requests can see the ledger as
            // open.
            RefreshLocks();
            foreach (var record in journal.Snapshot())
                recorded[record.Id] = 0;
            foreach (var id in journal.SettledIds)
                recorded[id] = 0;
            // Set last, after locks and recorded ids are in place, so the not-queued answer never
            // reports an open ledger missing them.
            ledgerOpen = true;
            // Replayed only now because OnHoldChanged ignores events while journal or store is
            // null.
            HoldCleanupEvents.Replay(OnHoldChanged);
            return true;
        }
        catch (Exception e)
        {
            // If the journal was created before the failure, later calls for the same world and
            // player keep answering false; otherwise the next direct call tries the whole open
            // again.
            sessionFault = true;
            Plugin.Log.LogError("Burrow resource recovery is unavailable: " + e.GetType().Name);
            return false;
        }
    }
    /// <summary>
    /// Admits at most admissionLimit outstanding steps; with limit 24 and 24 in flight, the 25th
    /// call raises the count to 25, is turned away with notQueued or failure, and the count drops
    /// back.
    /// </summary>
    private Task<T> Queue<T>(Func<T> action, T failure, Func<T, bool> defer = null, int admissionLimit = 32, Func<T> notQueued = null)
    {
        // Continuations run asynchronously so an awaiting caller never resumes inside Tick on the
        // Unity thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (disposed)
        {
            completion.SetResult(notQueued != null ? notQueued() : failure);
            return completion.Task;
        }
        if (Interlocked.Increment(ref queued) > admissionLimit)
        {
            Interlocked.Decrement(ref queued);
            completion.SetResult(notQueued != null ? notQueued() : failure);
            return completion.Task;
        }
        Action step = null;
        // The step captures itself so a deferred result can re-enqueue the same closure; Tick's
        // budget is fixed before its loop, so a re-enqueued step waits for the next frame.
        step = () =>
        {
            var stepQueued = false;
            try
            {
                // After Dispose the action is skipped and the step completes with the not-queued
                // or failure value.
                var result = disposed ? (notQueued != null ? notQueued() : failure) : action();
                if (!disposed && defer != null && defer(result))
                {
                    stepQueued = true;
                    work.Enqueue(step);
                }
                else
                    completion.TrySetResult(result);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Burrow resource operation retained for recovery: " + e.GetType().Name);
                // A throwing action completes with the failure value and is never retried by the
                // queue itself.
                completion.TrySetResult(failure);
            }
            finally
            {
                // A re-enqueued step keeps its admission slot; only a step that completed its task
                // releases it.
                if (!stepQueued)
                    Interlocked.Decrement(ref queued);
            }
        };
        work.Enqueue(step);
        return completion.Task;
    }

    /// <summary>
    /// Answers how many units of an item the enabled sources hold, or 0 when the request is
    /// cancelled, the context does not match or no ledger opens.
    /// </summary>
    public Task<int> GetAvailableAsync(AsyncResourceContext context, string itemId, CancellationToken cancellation)
    {
        var wait = new RequestWait();
        return Queue(() =>
        {
            wait.Start();
            // Cancellation is seen only when a step runs; there is no callback on the token.
            if (cancellation.IsCancellationRequested || !Active(context) || !Open()) return 0;
            var sources = Sources(true);
            // Shared-reach chests are counted here too, up to the 32-source cap that Sources also
            // keeps.
            AddShared(sources);
            var readiness = Readiness(wait);
            // A held player inventory or an unresolved chest answers -1 until the
            // wait deadline.
            var waitingOnPlayer = includePlayer.Value && NativeInventoryGuards.Held(Player.m_localPlayer.GetInventory(), true);
            if ((waitingOnPlayer || wait.Awaiting.Count > 0) && Time.realtimeSinceStartupAsDouble < wait.Deadline)
            {
                Diagnose(wait, "availability_wait", sources.Count, readiness);
                // -1 is the defer signal for Queue, so callers never see it; the step is re-run
                // each frame until sources settle or the ten-second deadline passes.
                return -1;
            }
            // At the deadline it answers with whatever is currently counted, even if some sources
            // never became ready.
            Diagnose(wait, waitingOnPlayer || wait.Awaiting.Count > 0 ? "availability_deadline" : "availability_ready", sources.Count, readiness);
            // Counted against an empty reservation map, so stock already planned by other pending
            // requests is not subtracted here.
            return AllocationPlanner.Available(itemId, sources.Select(s => s.Snapshot()).ToArray(), new Dictionary<StackKey, int>());
        }, 0, c => c < 0, 24);
    }

    /// <summary>
    /// Reserves costs and answers Reserved, InProgress, Rejected, RolledBack, Committed or Unknown;
    /// InProgress results are never returned, they re-run each frame.
    /// </summary>
    public Task<ResourceReservationResult> TryReserveAsync(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs, CancellationToken cancellation)
    {
        // Copied at call time, so later changes to the caller's list cannot alter what is
        // fingerprinted or paid.
        var frozen = costs != null ? costs.ToArray() : null;
        var wait = new RequestWait();
        return Queue(() =>
        {
            wait.Start();
            return Reserve(context, frozen, cancellation, wait);
        }, new ResourceReservationResult(AsyncReservationState.Unknown,
                new Reservation(this, context, Key(context), AsyncReservationState.Unknown)),
            result => result.State == AsyncReservationState.InProgress, 24,
            notQueued: () =>
            {
                Plugin.Log.LogDebug("Burrow resources reason=not_queued admission=" + Volatile.Read(ref queued) +
                    " ledger_open=" + (ledgerOpen && !disposed) + " recorded=" + recorded.ContainsKey(Key(context)));
                // Used when the provider is disposed or the queue is full; the answer depends on
                // whether the ledger is open and whether this request was already recorded.
                return Answer(context, ReservationAnswers.NotQueued(ledgerOpen && !disposed, recorded.ContainsKey(Key(context))));
            });
    }

    /// <summary>
    /// Checks run in this order: identity, replay of an existing or settled record, cancellation,
    /// temporary blocks, then planning; a replay never depends on current stock.
    /// </summary>
    private ResourceReservationResult Reserve(AsyncResourceContext context, IReadOnlyList<ResourceCost> costs, CancellationToken cancellation, RequestWait wait)
    {
        if (costs == null)
        {
            Diagnose(wait, "invalid_costs");
            return new ResourceReservationResult(AsyncReservationState.Rejected, null);
        }
        if (Unavailable || !Open())
        {
            Diagnose(wait, "ledger_unavailable");
            return Answer(context, ReservationAnswers.Unavailable());
        }
        // Uses the relaxed check so a request from an earlier session can still learn its recorded
        // outcome below.
        if (!Active(context, true))
        {
            Diagnose(wait, "context_mismatch");
            return new ResourceReservationResult(AsyncReservationState.Rejected, null);
        }
        var normalized = costs.Count == 0 ? Array.Empty<ResourceCost>() : AllocationPlanner.Normalize(costs).ToArray();
        // Fingerprints the normalized costs as item=amount lines joined by newlines, so Wood 10
        // and Stone 5 hash as "Wood=10" and "Stone=5" in normalized order.
        var fingerprint = Hash(Encoding.UTF8.GetBytes(string.Join("\n", normalized.Select(c => c.ItemId + "=" + c.Amount))));
        var id = Key(context);
        var existing = journal.Find(id);
        if (existing != null)
        {
            recorded[id] = 0;
            // The same request id with different costs is refused rather than replaced.
            if (existing.Fingerprint != fingerprint)
            {
                Diagnose(wait, "fingerprint_mismatch");
                return new ResourceReservationResult(AsyncReservationState.Rejected, null);
            }
            return Result(context, id, participant.Status(id));
        }
        if (journal.TryGetSettled(id, out var settledFingerprint, out var settled))
        {
            recorded[id] = 0;
            if (settledFingerprint != fingerprint)
            {
                Diagnose(wait, "fingerprint_mismatch");
                return new ResourceReservationResult(AsyncReservationState.Rejected, null);
            }
            return Result(context, id, settled);
        }
        if (cancellation.IsCancellationRequested)
        {
            Diagnose(wait, "cancelled");
            return new ResourceReservationResult(AsyncReservationState.Rejected, null);
        }
        // Only a current-session request waits out death or teleport; any other falls to the full
        // Active check and is rejected.
        if (enabled.Value && context.SessionId == CruciblePlugin.Session.SessionId)
        {
            if (Busy)
                return Defer(wait, "actor_busy");
        }
        if (!Active(context)) { Diagnose(wait, "inactive"); return new ResourceReservationResult(AsyncReservationState.Rejected, null); }
        // Stock locked by another prepared payment may come back, so the request waits instead of
        // being rejected.
        if (HasBlockedStock(normalized))
            return Defer(wait, "stock_held");
        if ((Plugin.Instance?.Transfers?.IsLocked(Player.m_localPlayer.GetInventory()) ?? false) ||
            NativeInventoryGuards.ForeignInventoryHeld(Player.m_localPlayer.GetInventory(), true))
            return Defer(wait, "player_held");
        if (!journal.CanAdmit) { Diagnose(wait, "admission_closed"); return new ResourceReservationResult(AsyncReservationState.Rejected, null); }
        var sources = Sources(true);
        AllocationPlan plan = null;
        // An empty cost list skips planning and leaves plan null.
        if (normalized.Length > 0 && !AllocationPlanner.TryAllocate(normalized, sources.Select(s => s.Snapshot()).ToArray(), new Dictionary<StackKey, int>(), out plan))
        {
            // While nearby chests are still being asked for, or are not ready,
            // defer rather than answer "short".
            var limit = radius.Value;
            // AskNearby runs only when chests are enabled and the radius is a finite value from 0
            // to 50.
            var asking = includeChests.Value && !float.IsNaN(limit) && !float.IsInfinity(limit) && limit >= 0 && limit <= 50 &&
                ContainerReadiness.AskNearby(limit, ContainerUse.Reach, 1f);
            var readiness = Readiness(wait);
            // A shared-reach fetch in flight, or one just started for the missing amount, also
            // defers the answer.
            if (Reach.ReachShared.Busy || SharedPay(normalized, sources))
                return Defer(wait, "shared_pay", sources.Count, readiness);
            if (asking || readiness.Remote > 0 || readiness.Unloaded > 0 || readiness.Held > 0 || readiness.InUse > 0 || wait.Awaiting.Count > 0)
                return Defer(wait, "sources_unready", sources.Count, readiness);
            Diagnose(wait, "insufficient_stock", sources.Count, readiness);
            return new ResourceReservationResult(AsyncReservationState.Rejected, null);
        }
        // Only sources with at least one allocation are imaged and changed.
        var affected = plan == null ? new HashSet<string>() : new HashSet<string>(plan.Allocations.Select(a => a.SourceId));
        var selected = sources.Where(s => affected.Contains(s.Id)).ToArray();
        if (selected.Length == 0)
            selected = new[] { new NativeSource(Player.m_localPlayer) };
        var before = selected.Select(s => s.Image()).ToArray();
        var after = before.Select(e => e.Copy()).ToArray();
        if (plan != null)
        {
            foreach (var allocation in plan.Allocations)
            {
                var current = after.Single(e => e.Id == allocation.SourceId);
                var inv = current.Load();
                // Rejects when reloading the image does not reproduce its bytes, so the change
                // below is applied to a faithful copy.
                if (!NativeBundleStore.Bytes(inv).AsSpan().SequenceEqual(current.Data)) return new ResourceReservationResult(AsyncReservationState.Rejected, null);
                // Stack ids end in ":slot" with slot = y * width + x; on a width of 8, slot 19
                // gives column 3, row 2.
                var slot = int.Parse(allocation.StackId[(allocation.StackId.LastIndexOf(':') + 1)..], CultureInfo.InvariantCulture);
                var stack = inv.GetItemAt(slot % current.Width, slot / current.Width);
                // The item revision hash must still match the planned one, catching a stack
                // changed by another player since the snapshot.
                if (stack == null || NativeSource.Revision(stack) != allocation.Revision || stack.m_stack < allocation.Units)
                { Diagnose(wait, "stack_changed", sources.Count); return new ResourceReservationResult(AsyncReservationState.Rejected, null); }
                stack.m_stack -= allocation.Units;
                if (stack.m_stack == 0) inv.GetAllItems().Remove(stack);
                current.Data = NativeBundleStore.Bytes(inv);
            }
        }
        var oldBytes = NativeBundleStore.Encode(before);
        var newBytes = NativeBundleStore.Encode(after);
        // Bound before Prepare so the store knows both images for this id.
        store.Bind(id, oldBytes, newBytes);
        // Summed as long so many large amounts cannot overflow int.
        var hold = DurableInventoryParticipant.HoldFor(normalized.Sum(c => (long)c.Amount));
        var state = participant.Prepare(id, id, fingerprint, oldBytes, newBytes, null, hold);
        Remember(id);
        // A prepared payment writes hold markers and refreshes locks at once, so later requests
        // see these inventories as held.
        if (state == InventoryDecision.Prepared)
        { store.Hold(id, false, hold); RefreshLocks(); }
        else if (state == InventoryDecision.Rejected)
            Diagnose(wait, "prepare_rejected", sources.Count);
        return Result(context, id, state);
    }

    /// <summary>
    /// Scans every chest within the radius that may become usable and counts why each one is not
    /// ready yet; with chests off or an invalid radius the counts stay zero.
    /// </summary>
    private SourceReadiness Readiness(RequestWait wait)
    {
        var readiness = new SourceReadiness();
        var limit = radius.Value;
        var anchor = Player.m_localPlayer;
        if (!includeChests.Value || float.IsNaN(limit) || float.IsInfinity(limit) || limit < 0 || limit > 50)
            return readiness;
        foreach (var chest in ContainerScan.All())
        {
            if (!chest || Vector3.Distance(anchor.transform.position, chest.transform.position) > limit ||
                !ContainerScan.MayBecomeUsable(chest, ContainerUse.Reach))
                continue;
            readiness.Eligible++;
            var remote = !chest.m_nview.IsOwner();
            // m_lastRevision at its maximum value is treated as a chest whose contents have not
            // loaded.
            var unloaded = chest.m_lastRevision == uint.MaxValue;
            var held = IsLocked(chest.GetInventory()) || NativeInventoryGuards.Held(chest.GetInventory(), true) || NativeInventoryGuards.ForeignHold(chest.m_nview);
            // Another player's reach machinery hands this chest over when it
            // finishes; their use is not a mark against it here.
            var shared = Burrow.Core.ContainerScan.SharedReach(chest);
            var inUse = Burrow.Core.ContainerScan.InUseByAnother(chest) && !shared;
            if (remote && !shared) readiness.Remote++;
            if (unloaded) readiness.Unloaded++;
            if (held) readiness.Held++;
            if (inUse) readiness.InUse++;
            // A shared-reach chest never enters Awaiting, though it can still add to the Unloaded
            // and Held counts.
            wait.Observe(chest, !shared && (remote || unloaded || held || inUse));
        }
        return readiness;
    }

    /// <summary>
    /// Moves one listed chest item to the player through its own journal record; returns the amount
    /// paid or a ChestItemTake code.
    /// </summary>
    internal int TakeItem(Container chest, ItemData listed, Action deliver)
    {
        if (Thread.CurrentThread.ManagedThreadId != unityThread || disposed || chest == null || listed == null || deliver == null) return ChestItemTake.Unavailable;
        if (Unavailable || Busy || !Open()) return ChestItemTake.Unavailable;
        string? pending = salvageRecovery.PendingId;
        // An owed delivery is finished first, whichever chest the new request names.
        if (pending is not null) return ContinueSalvage(chest, pending, deliver);
        if (!Burrow.Integration.ChestSalvageLink.Reachable(chest)) return ChestItemTake.Unavailable;
        Player player = Player.m_localPlayer;
        if (IsLocked(chest.GetInventory()) || NativeInventoryGuards.Held(chest.GetInventory(), true)
            || NativeInventoryGuards.ForeignHold(chest.m_nview)
            || Plugin.Instance?.Transfers?.IsLocked(player.GetInventory()) == true
            || NativeInventoryGuards.Held(player.GetInventory(), true)) return ChestItemTake.Pending;
        // Claiming fails while another player owns the chest; the caller is told to try again.
        if (!Burrow.Core.ContainerScan.Claim(chest)) return ChestItemTake.Pending;
        Inventory inventory = chest.GetInventory();
        Vector2i slot = listed.m_gridPos;
        ItemData actual = inventory.GetItemAt(slot.x, slot.y);
        // Identity ignores equipped state and durability; durability may still differ by up to
        // 0.015 before the item counts as changed.
        if (actual == null || !TakeIdentity(actual).SequenceEqual(TakeIdentity(listed))
            || Mathf.Abs(actual.m_durability - listed.m_durability) > .015f) return ChestItemTake.Changed;
        if (!journal!.CanAdmit) return ChestItemTake.Unavailable;
        // The before image covers only the chest inventory.
        NativeImage before = new NativeSource(chest, player).Image();
        Inventory proof = before.Load();
        // Rejects when the chest's bytes do not survive a reload, as Reserve does.
        if (!NativeBundleStore.Bytes(proof).SequenceEqual(before.Data)) return ChestItemTake.Unavailable;
        ItemData removed = proof.GetItemAt(slot.x, slot.y);
        if (removed == null) return ChestItemTake.Changed;
        proof.GetAllItems().Remove(removed);
        NativeImage after = before.Copy();
        after.Data = NativeBundleStore.Bytes(proof);
        byte[] pre = NativeBundleStore.Encode([before]);
        byte[] post = NativeBundleStore.Encode([after]);
        // A fresh random GUID makes every take its own record, unlike Key, so repeating a take is
        // never treated as a replay.
        string id = Hash(Encoding.UTF8.GetBytes("salvage\n" + actor + "\n" + world + "\n"
            + ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId + "\n" + Guid.NewGuid().ToString("N")));
        store!.Bind(id, pre, post);
        int paid = ZalraRia.Burrow.ChestItemTake.Run(participant!, id, Hash(TakeIdentity(listed)), pre, post
            , () => store.Hold(id, true, 10), deliver, out ZalraRia.Burrow.InventoryDecision state);
        // Remembered even when nothing was paid, so a later call or Tick can finish an owed
        // delivery.
        salvageRecovery.Observe(id, paid, deliver);
        // Only terminal decisions release the store binding; Prepared or Decided records stay for
        // recovery.
        if (state == ZalraRia.Burrow.InventoryDecision.Committed
            || state == ZalraRia.Burrow.InventoryDecision.Aborted
            || state == ZalraRia.Burrow.InventoryDecision.Rejected) store.Release(id);
        RefreshLocks();
        return paid;
    }

    /// <summary>
    /// Commits the owed take and retries delivery; answers Pending until this chest's inventory is
    /// the one bound to the record.
    /// </summary>
    private int ContinueSalvage(Container chest, string id, Action deliver)
    {
        Inventory inventory = chest.GetInventory();
        if (inventory is null || store is null || participant is null || !store.Contains(id, inventory))
            return ChestItemTake.Pending;
        ZalraRia.Burrow.InventoryDecision decision = participant.Commit(id);
        bool delivered = false;
        try
        {
            // A delivery exception is logged and counts as not delivered; the release below still
            // runs.
            delivered = salvageRecovery.Pay(participant, id, decision, deliver);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Burrow chest salvage delivery: " + ex.GetType().Name);
        }
        finally
        {
            if (decision == ZalraRia.Burrow.InventoryDecision.Committed
                || decision == ZalraRia.Burrow.InventoryDecision.Aborted
                || decision == ZalraRia.Burrow.InventoryDecision.Rejected) store.Release(id);
            RefreshLocks();
        }
        // Delivery or a commit counts as success; RecoveryRequired maps to busy, Aborted to item
        // changed, and anything else to unavailable.
        return delivered || decision == ZalraRia.Burrow.InventoryDecision.Committed ? ChestItemTake.Taken
            : decision == ZalraRia.Burrow.InventoryDecision.RecoveryRequired ? ChestItemTake.Pending
            : decision == ZalraRia.Burrow.InventoryDecision.Aborted ? ChestItemTake.Changed : ChestItemTake.Unavailable;
    }

    /// <summary>
    /// Clears equipped state and durability on a clone before serializing, so those two never alter
    /// the identity bytes.
    /// </summary>
    private static byte[] TakeIdentity(ItemData item)
    {
        ItemData copy = item.Clone();
        copy.m_equipped = false;
        copy.m_durability = 0;
        ZPackage package = new();
        Burrow.Shared.ItemPacket.Write(package, copy);
        return package.GetArray();
    }

    /// <summary>
    /// RolledBack and Rejected results carry no handle, since nothing remains to commit or roll
    /// back.
    /// </summary>
    private ResourceReservationResult Result(AsyncResourceContext context, string id, InventoryDecision state)
    {
        var mapped = Map(state);
        return new ResourceReservationResult(mapped,
            mapped == AsyncReservationState.Rejected || mapped == AsyncReservationState.RolledBack ? null : new Reservation(this, context, id, mapped));
    }

    /// <summary>
    /// True when some requested item sits in an inventory another payment still holds, meaning the
    /// wanted stock may return soon.
    /// </summary>
    private bool HasBlockedStock(IReadOnlyList<ResourceCost> costs)
    {
        if (costs.Count == 0) return false;
        var p = Player.m_localPlayer;
        // Here the player's hold check uses the call without the second argument, unlike Sources.
        if (includePlayer.Value && NativeInventoryGuards.Held(p.GetInventory()) && Has(p.GetInventory())) return true;
        var limit = radius.Value;
        if (!includeChests.Value || float.IsNaN(limit) || float.IsInfinity(limit) || limit < 0 || limit > 50) return false;
        var chests = ContainerScan.All();
        // Covers the same record states as RefreshLocks, limited to sources the store permits
        // within the radius.
        foreach (var record in journal.Snapshot().Where(r => r.State == InventoryDecision.Prepared || r.State == InventoryDecision.Decided || r.State == InventoryDecision.Committed && !store.ReceiptConfirmed(r.Source)))
            if (store.Permitted(record.Source, limit))
                foreach (var inv in store.Inventories(record.Source))
                    if (inv != null && IsLocked(inv) && chests.Any(chest => chest && chest.m_nview && chest.m_nview.IsValid() && chest.m_nview.IsOwner() && chest.GetInventory() == inv) && Has(inv)) return true;
        return false;

        // Matches by drop prefab name against each cost id, skipping empty stacks and items below
        // the current world level.
        bool Has(Inventory inventory) =>
            inventory.GetAllItems().Any(item => item.m_stack > 0 && item.m_dropPrefab && item.m_worldLevel >= Game.m_worldLevel &&
                costs.Any(cost => cost.ItemId == item.m_dropPrefab.name));
    }

    /// <summary>
    /// Translates journal states into reservation states for callers.
    /// </summary>
    internal static AsyncReservationState Map(InventoryDecision state)
    {
        switch (state)
        {
            case InventoryDecision.Aborted: return AsyncReservationState.RolledBack;
            case InventoryDecision.Committed: return AsyncReservationState.Committed;
            case InventoryDecision.Prepared: return AsyncReservationState.Reserved;
            case InventoryDecision.Rejected: return AsyncReservationState.Rejected;
            // Decided and any other state map to Unknown.
            default: return AsyncReservationState.Unknown;
        }
    }
    /// <summary>
    /// Runs a handle's action on the queue: 0 queries, 1 commits, 2 rolls back; an id that does not
    /// equal the context's key is rejected.
    /// </summary>
    private Task<AsyncReservationState> Act(AsyncResourceContext context, string id, int operation, CancellationToken cancellation)
    {
        return Queue(() =>
        {
            if (!Active(context, true) || !Open()) return AsyncReservationState.Unknown;
            if (Key(context) != id) return AsyncReservationState.Rejected;
            // A commit cancelled while still prepared becomes a rollback.
            if (operation == 1 && cancellation.IsCancellationRequested && participant.Status(id) == InventoryDecision.Prepared) operation = 2;
            if (operation == 1)
            {
                if (participant.Status(id) == InventoryDecision.Prepared)
                {
                    // A disabled gate or a source outside the radius rolls the
                    // prepared payment back instead of committing it.
                    if (!enabled.Value || !store.Permitted(id, radius.Value))
                    {
                        var early = participant.Rollback(id);
                        if (early is InventoryDecision.Aborted or InventoryDecision.Committed)
                            ReleaseSettled(journal.Find(id)?.Source ?? id);
                        RefreshLocks();
                        return Map(early);
                    }
                }
                // Hold markers are refreshed before committing, so the touched inventories stay
                // held while the commit runs.
                store.Hold(id, true, 10);
            }
            var state = operation == 1 ? participant.Commit(id) : operation == 2 ? participant.Rollback(id) : participant.Status(id);
            // A commit made through a handle is not added to the durable receipt list by the
            // sweep.
            if (operation == 1) committedAtOpen.Remove(id);
            if (state is InventoryDecision.Committed or InventoryDecision.Aborted)
                ReleaseSettled(journal.Find(id)?.Source ?? id);
            RefreshLocks();
            return Map(state);
        }, AsyncReservationState.Unknown);
    }

    /// <summary>
    /// Called every Unity Update: runs queued work, keeps the ledger tied to the current world and
    /// player, retries cleanup and paces recovery sweeps.
    /// </summary>
    public void Tick()
    {
        if (Thread.CurrentThread.ManagedThreadId != unityThread) throw new InvalidOperationException("Native inventory operations require Unity Update.");
        // Opens lazily once the player and authority are ready, but not after a recorded fault.
        if (journal == null && !sessionFault && Player.m_localPlayer && CruciblePlugin.IsReady && CruciblePlugin.Session.AuthorityReady) Open();
        // At most eight steps per frame, and only those present before the loop, so re-enqueued
        // steps wait a frame.
        var budget = Math.Min(8, work.Count);
        for (var i = 0; i < budget && work.TryDequeue(out var step); i++) step();
        if (journal == null || store == null || sessionFault) return;
        // A changed actor or world never keeps the previous ledger open.
        if (!Player.m_localPlayer || Actor != actor || CruciblePlugin.Session.WorldId != world) { Close(); return; }
        RetrySettledCleanup();
        // Pace recovery sweeps; a newly loaded chest bumps LoadedVersion and
        // clears the pacing.
        var now = Time.realtimeSinceStartupAsDouble;
        // Skips the sweep until recoveryAt unless a new chest has loaded since the last one.
        if (now < recoveryAt && ContainerScan.LoadedVersion == recoveryLoaded) return;
        if (ContainerScan.LoadedVersion != recoveryLoaded) recoveryDelay = 0;
        recoveryLoaded = ContainerScan.LoadedVersion;
        try
        {
            // Expires stale prepared records before states are read.
            participant.Expire();
            var unresolved = false;
            List<string> settled = null;
            // Aborted and receipt-confirmed committed records only need hold cleanup; decided and
            // unconfirmed committed records are pushed toward commit.
            foreach (var record in journal.Snapshot())
                if (record.State == InventoryDecision.Aborted) RegisterCleanup(record.Source);
                else if (record.State == InventoryDecision.Committed && store.ReceiptConfirmed(record.Source))
                {
                    RegisterCleanup(record.Source);
                    // A commit made since open goes to the fixed receipt list once.
                    if (committedAtOpen.Contains(record.Id) && !durableReceipts.Contains(record.Id))
                        (settled ??= new List<string>()).Add(record.Id);
                }
                else if (record.State == InventoryDecision.Decided || record.State == InventoryDecision.Committed)
                {
                    if (!Busy) foreach (var chest in store.RecoveryChests(record.Source))
                        if (!chest.m_nview.IsOwner()) ContainerClaim.ClaimForRecovery(chest, record.Source);
                    store.Hold(record.Source, true, 10);
                    var state = participant.Commit(record.Id);
                    if (state == InventoryDecision.Committed) { ReleaseSettled(record.Source); committedAtOpen.Remove(record.Id); }
                    else unresolved = true;
                    // An owed salvage delivery is retried with whatever state the commit reached.
                    if (salvageRecovery.Waiting(record.Id))
                    {
                        try
                        {
                            salvageRecovery.Pay(participant, record.Id, state);
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("Burrow chest salvage delivery: " + ex.GetType().Name);
                        }
                    }
                }
            if (settled != null)
            {
                // Ids join durableReceipts only after the append succeeds; on failure they are
                // tried again next sweep.
                try { InventoryDecisionJournal.AppendDurable(journalPath, settled); foreach (var id in settled) durableReceipts.Add(id); }
                catch (Exception e) { Plugin.Log.LogWarning("Burrow durable receipt list not written: " + e.GetType().Name); }
            }
            RetrySettledCleanup();
            RefreshLocks();
            // Unresolved sweeps double the delay from 0.25 s up to 5 s; a clean sweep resets it
            // and waits 0.25 s.
            recoveryDelay = unresolved ? Math.Min(RecoveryMaxDelay, Math.Max(RecoverySweep, recoveryDelay * 2)) : 0;
            recoveryAt = now + (unresolved ? recoveryDelay : RecoverySweep);
        }
        catch (Exception e)
        {
            // After a fault Tick still drains the queue but stops sweeping until the ledger closes
            // and reopens.
            sessionFault = true;
            Plugin.Log.LogError("Burrow retained unresolved resource state: " + e.GetType().Name);
        }
    }
    /// <summary>
    /// Counts cleanup entries taken off the queue; Close does not reset it.
    /// </summary>
    internal int CleanupAttempts { get; private set; }

    /// <summary>
    /// Counts archive files read for cleanup; Close does not reset it.
    /// </summary>
    internal int CleanupArchiveReads { get; private set; }

    private void DropCleanup(Container chest)
    {
        // A plain reference check, so the entry of a destroyed chest is removed too.
        if (chest is null || !cleanupEntries.TryGetValue(chest, out var entry)) return;
        // The node is unlinked while being processed, so it is removed from the queue only when
        // still linked.
        if (entry.Node.List != null) cleanupQueue.Remove(entry.Node);
        entry.Archives?.Dispose();
        cleanupEntries.Remove(chest);
        cleanupPending = cleanupQueue.Count > 0;
    }

    /// <summary>
    /// Drops only the live entry for its chest, so a stale entry cannot remove a newer one for
    /// another source.
    /// </summary>
    private void DropCleanup(PendingCleanup entry)
    {
        if (cleanupEntries.TryGetValue(entry.Chest, out var live) && live == entry) DropCleanup(entry.Chest);
    }

    /// <summary>
    /// Inserts by walking back from the tail; with dues 1.0, 2.0, 3.0, a new 2.0 lands after the
    /// existing 2.0, keeping equal dues in arrival order.
    /// </summary>
    private void ScheduleCleanup(PendingCleanup entry, double due)
    {
        if (entry.Node.List != null) cleanupQueue.Remove(entry.Node);
        entry.Due = due;
        var after = cleanupQueue.Last;
        while (after != null && after.Value.Due > due) after = after.Previous;
        if (after == null) cleanupQueue.AddFirst(entry.Node);
        else cleanupQueue.AddAfter(after, entry.Node);
        cleanupPending = true;
    }

    /// <summary>
    /// True when the journal lists the source as settled, committed or aborted, even if it is not a
    /// registered cleanup source.
    /// </summary>
    private bool ArchivedSource(string source)
    {
        return journal != null && journal.TryGetSettled(source, out _, out var state) &&
            (state == InventoryDecision.Committed || state == InventoryDecision.Aborted);
    }

    /// <summary>
    /// Reacts to a chest's hold marker appearing or going away; only markers for registered or
    /// settled sources are queued for release.
    /// </summary>
    private void OnHoldChanged(Container chest, bool present)
    {
        if (!present || !chest) { DropCleanup(chest); return; }
        if (journal == null || store == null || disposed) return;
        // The marker on the chest's ZDO names the source that placed the hold; an empty value
        // means no hold.
        var source = chest.m_nview?.GetZDO()?.GetString("burrow.resource-hold", "") ?? "";
        if (source.Length == 0 || (!cleanupSources.Contains(source) && !ArchivedSource(source))) { DropCleanup(chest); return; }
        // An entry left for another source on the same chest is dropped.
        if (cleanupEntries.TryGetValue(chest, out var pending) && pending.Source != source)
        {
            DropCleanup(chest);
            pending = null;
        }
        if (pending == null) cleanupEntries[chest] = pending = new PendingCleanup(chest, source);
        pending.Delay = RecoverySweep;
        // Each new sighting restarts backoff and makes the entry due at once.
        ScheduleCleanup(pending, Time.realtimeSinceStartupAsDouble);
    }

    /// <summary>
    /// Adding a source again does nothing, so each source is registered once per open ledger.
    /// </summary>
    private void RegisterCleanup(string source)
    {
        if (!cleanupSources.Add(source)) return;
        // A scan started before settlement may miss a newly loaded chest, so
        // registered anchors are offered again.
        foreach (var chest in HoldCleanupEvents.ForSource(source)) OnHoldChanged(chest, true);
    }

    private void ReleaseSettled(string source)
    {
        RegisterCleanup(source);
        RetrySettledCleanup();
    }

    /// <summary>
    /// Works through due entries: drops those whose marker is gone or changed, releases holds on
    /// owned chests, and reschedules the rest with backoff.
    /// </summary>
    private void RetrySettledCleanup()
    {
        if (!cleanupPending) return;
        var now = Time.realtimeSinceStartupAsDouble;
        // Due retries share recovery's notification window.
        if (now < cleanupWindow || cleanupQueue.First.Value.Due > now) return;
        cleanupWindow = now + RecoverySweep;
        var archiveBudget = 1;
        // At most four entries per pass, which bounds the work done in one frame.
        for (var guard = 0; guard < 4 && cleanupQueue.First != null && cleanupQueue.First.Value.Due <= now; guard++)
        {
            var entry = cleanupQueue.First.Value;
            cleanupQueue.RemoveFirst();
            CleanupAttempts++;
            var mustReschedule = false;
            try
            {
                var chest = entry.Chest;
                var view = chest ? chest.m_nview : null;
                if (view == null || !view.IsValid() || view.GetZDO()?.GetString("burrow.resource-hold", "") != entry.Source)
                {
                    DropCleanup(entry);
                    continue;
                }
                if (view.IsOwner())
                {
                    // Only one archive read is spent per pass.
                    if (!cleanupSources.Contains(entry.Source) && archiveBudget == 0)
                    {
                        // The archive read is spent, so this entry goes back as due now and the
                        // pass ends.
                        ScheduleCleanup(entry, now);
                        break;
                    }
                    if (!cleanupSources.Contains(entry.Source)) mustReschedule = BindArchivedCleanup(entry, ref archiveBudget);
                    // An entry that is not owned, or whose release is not yet seen, falls through
                    // to rescheduling.
                    if (cleanupSources.Contains(entry.Source) && store.ReleaseObserved(chest, entry.Source)) { DropCleanup(entry); continue; }
                }
            }
            catch (Exception e)
            {
                // A thrown read restarts the archive listing on the next attempt.
                entry.Archives?.Dispose();
                entry.Archives = null;
                if (cleanupWarnings.TryEnter(now)) Plugin.Log.LogWarning("Burrow retained pending hold cleanup: " + e.GetType().Name);
            }
            if (cleanupEntries.TryGetValue(entry.Chest, out var live) && live == entry)
            {
                // After an archive read the entry returns in 0.25 s without growing its delay;
                // otherwise delay runs 0.25, 0.5, 1 up to 16 seconds.
                ScheduleCleanup(entry, now + (mustReschedule ? RecoverySweep : entry.Delay));
                if (!mustReschedule) entry.Delay = Math.Min(16, entry.Delay * 2);
            }
        }
        cleanupPending = cleanupQueue.Count > 0;
    }

    // Reads at most one archive file per call, resuming where the last call
    // stopped, so a growing archive is never rescanned in one pass.
    private bool BindArchivedCleanup(PendingCleanup entry, ref int budget)
    {
        if (!journal.TryGetSettled(entry.Source, out var fingerprint, out var state)) return false;
        var archiveRoot = Path.Combine(Path.GetDirectoryName(journalPath), "archive");
        if (entry.Archives == null)
        {
            if (!Directory.Exists(archiveRoot)) return false;
            // Files named after the journal file with an extra suffix ending in .bin, in an
            // archive folder beside it.
            var files = Directory.EnumerateFiles(archiveRoot, Path.GetFileName(journalPath) + ".*.bin");
            entry.Archives = files.GetEnumerator();
        }
        if (!entry.Archives.MoveNext())
        {
            // At the end of the listing the enumerator is dropped, so a later call lists the files
            // again from the start.
            entry.Archives.Dispose(); entry.Archives = null; return false;
        }
        budget--;
        CleanupArchiveReads++;
        try
        {
            var archived = InventoryDecisionJournal.ReadArchived(entry.Archives.Current).FirstOrDefault(r =>
                r.Id == entry.Source && r.Source == entry.Source && r.Fingerprint == fingerprint && r.State == state);
            if (archived != null)
            {
                // Binding the archived images registers the source, so the next pass can release
                // the chest's hold.
                store.Bind(archived.Source, archived.Before, archived.After);
                cleanupSources.Add(archived.Source);
                entry.Archives.Dispose(); entry.Archives = null;
            }
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
        {
            if (cleanupWarnings.TryEnter(Time.realtimeSinceStartupAsDouble)) Plugin.Log.LogWarning("Burrow retained archived hold cleanup: " + e.GetType().Name);
        }
        return true;
    }

    /// <summary>
    /// Starts a shared-reach fetch for the first cost the sources cannot cover and reports whether
    /// one began; needing 10 Wood with 6 available asks for 4.
    /// </summary>
    private bool SharedPay(ResourceCost[] costs, List<NativeSource> sources)
    {
        if (costs == null || costs.Length == 0 || Burrow.Reach.ReachShared.Busy)
            return false;
        var snapshots = sources.Select(s => s.Snapshot()).ToArray();
        var reserved = new Dictionary<StackKey, int>();
        foreach (var cost in costs)
        {
            if (cost == null || cost.Amount <= 0)
                continue;
            // Each check uses the same empty reservation map, so costs are counted separately.
            var available = AllocationPlanner.Available(cost.ItemId, snapshots, reserved);
            var missing = cost.Amount - available;
            if (missing > 0 && Burrow.Reach.ReachShared.Begin(
                i => i != null && i.m_dropPrefab && i.m_dropPrefab.name == cost.ItemId && !(i.m_worldLevel < Game.m_worldLevel),
                missing, null))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Adds unheld shared-reach chests without claiming them, stopping at 32 sources.
    /// </summary>
    private void AddShared(List<NativeSource> sources)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        foreach (var chest in Reach.ReachCount.SharedSnapshots())
        {
            if (sources.Count >= 32) return;
            if (!NativeInventoryGuards.Held(chest.GetInventory(), true) &&
                !NativeInventoryGuards.ForeignHold(chest.m_nview))
                sources.Add(new NativeSource(chest, p));
        }
    }

    /// <summary>
    /// Lists the player first, then nearby chests, up to 32 in all; an invalid radius leaves only
    /// the player.
    /// </summary>
    private List<NativeSource> Sources(bool claim)
    {
        var result = new List<NativeSource>();
        var p = Player.m_localPlayer;
        if (includePlayer.Value && !NativeInventoryGuards.Held(p.GetInventory(), true)) result.Add(new NativeSource(p));
        var limit = radius.Value;
        if (float.IsNaN(limit) || float.IsInfinity(limit) || limit < 0 || limit > 50) return result;
        if (includeChests.Value)
            foreach (var chest in ContainerScan.Nearby(p.transform.position, limit, ContainerUse.Reach))
            {
                if (NativeInventoryGuards.Held(chest.GetInventory(), true) ||
                    NativeInventoryGuards.ForeignHold(chest.m_nview))
                    continue;
                // With claim set, a chest whose claim fails is skipped.
                if (!claim || ContainerScan.Claim(chest)) result.Add(new NativeSource(chest, p));
                if (result.Count >= 32) break;
            }
        return result;
    }

    /// <summary>
    /// Handle handed to callers; each action goes through Act on the queue, and State holds the
    /// last answer.
    /// </summary>
    private sealed class Reservation : IAsyncResourceReservation, IDisposable
    {
        private readonly NativeResourceProvider owner;
        private readonly string id;
        private bool disposed;

        public AsyncResourceContext Identity { get; }
        public AsyncReservationState State { get; private set; }

        public Reservation(NativeResourceProvider owner, AsyncResourceContext context, string id, AsyncReservationState state)
        {
            this.owner = owner;
            Identity = context;
            this.id = id;
            State = state;
        }

        private async Task<AsyncReservationState> Action(int operation, CancellationToken cancellation)
        {
            var state = await owner.Act(Identity, id, operation, cancellation).ConfigureAwait(false);
            State = state;
            return state;
        }

        public Task<AsyncReservationState> CommitAsync(CancellationToken cancellation) => Action(1, cancellation);

        public Task<AsyncReservationState> RollbackAsync(CancellationToken cancellation) => Action(2, cancellation);

        public Task<AsyncReservationState> GetStatusAsync(CancellationToken cancellation) => Action(0, cancellation);

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Disposing an unfinished reservation starts a rollback without waiting for its
            // result.
            if (State == AsyncReservationState.Reserved)
                _ = RollbackAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// One inventory the planner may draw from, with an id such as "player:&lt;id&gt;" or
    /// "chest:&lt;address&gt;".
    /// </summary>
    private sealed class NativeSource
    {
        public string Id;
        public Inventory Inventory;
        public double Distance;
        public bool Player;

        public NativeSource(Player player) { Id = "player:" + player.GetPlayerID(); Inventory = player.GetInventory(); Player = true; }
        public NativeSource(Container chest, Player player)
        {
            var address = "";
            // The owner makes sure the chest identity keys are written; other clients only read
            // the address already stored.
            if (chest.m_nview.IsOwner())
                NativeBundleStore.WriteKeys(chest, z => address = NativeChestIdentity.Ensure(z));
            else
                address = NativeChestIdentity.Address(chest.m_nview.GetZDO());
            Id = "chest:" + address; Inventory = chest.GetInventory(); Distance = Vector3.Distance(player.transform.position, chest.transform.position);
        }
        public SourceSnapshot Snapshot()
        {
            // Other clients may change the same stored chest, so the observable
            // item contents are part of revalidation.
            return new SourceSnapshot(Id, ZNet.GetUID().ToString(CultureInfo.InvariantCulture), Player, Distance, true,
                Inventory.GetAllItems().Where(i => i.m_stack > 0 && i.m_dropPrefab && !(i.m_worldLevel < Game.m_worldLevel)).Select(i =>
                    new ItemStackSnapshot(Id + ":" + (i.m_gridPos.y * Inventory.GetWidth() + i.m_gridPos.x), i.m_dropPrefab.name, i.m_stack, Revision(i), i.m_gridPos.y * Inventory.GetWidth() + i.m_gridPos.x)).ToArray());
        }
        /// <summary>
        /// Hash of the item's full serialized form, so any change to the item alters its revision.
        /// </summary>
        public static string Revision(ItemDrop.ItemData item)
        {
            var package = new ZPackage();
            ItemPacket.Write(package, item);
            return Hash(package.GetArray());
        }
        /// <summary>
        /// Captures the inventory's size and bytes, the form stored as before and after in the
        /// journal.
        /// </summary>
        public NativeImage Image() => new NativeImage { Id = Id, Width = Inventory.GetWidth(), Height = Inventory.GetHeight(), Data = NativeBundleStore.Bytes(Inventory) };
    }
    public bool IsLocked(Inventory inventory) => heldInventories.Contains(inventory);
    /// <summary>
    /// Rebuilt from scratch from decided, prepared and unconfirmed committed records, the same rule
    /// HasBlockedStock uses.
    /// </summary>
    private void RefreshLocks()
    {
        heldInventories.Clear();
        if (journal == null || store == null) return;
        foreach (var record in journal.Snapshot().Where(r => r.State == InventoryDecision.Decided || r.State == InventoryDecision.Prepared || (r.State == InventoryDecision.Committed && !store.ReceiptConfirmed(r.Source))))
            foreach (var inventory in store.Inventories(record.Source))
                if (inventory != null) heldInventories.Add(inventory);
    }

    /// <summary>
    /// Retries recovery of one journal record and returns "UnknownRecord", or "&lt;id&gt;:
    /// &lt;state&gt; &lt;binding failure&gt;" for diagnostics.
    /// </summary>
    internal string RetryRecovery(string id)
    {
        if (!Open())
            return "UnknownRecord";
        var record = journal.Find(id);
        if (record == null)
            return "UnknownRecord";
        var state = participant.RetryRecovery(id);
        if (state == InventoryDecision.Committed)
        {
            ReleaseSettled(record.Source);
            // A durable commit-plus-restart must not count again when the
            // bounded receipt list records this payment.
            committedAtOpen.Remove(id);
        }
        else if (state == InventoryDecision.Aborted)
            ReleaseSettled(record.Source);
        RefreshLocks();
        return id + ": " + state + " " + store.BindingFailure;
    }

    /// <summary>
    /// Drops every per-ledger structure; ArchivedThisRun, durableReceipts, committedAtOpen and
    /// journalPath are left for the next Open to replace.
    /// </summary>
    private void Close()
    {
        salvageRecovery.Clear();
        foreach (var pending in cleanupEntries.Values)
            pending.Archives?.Dispose();
        cleanupEntries.Clear(); cleanupQueue.Clear(); cleanupPending = false; cleanupWindow = 0;
        cleanupSources.Clear(); recoveryAt = 0; recoveryDelay = 0; recoveryLoaded = -1; ledgerOpen = false;
        journal?.Dispose(); journal = null; store = null; participant = null; heldInventories.Clear(); recorded.Clear();
    }
    // Plugin disable can leave an outstanding request; never touch game state
    // after its owner has been detached by Unity.
    public void Dispose()
    {
        if (disposed) return;
        // Unsubscribed first, then disposed is set, so remaining queued steps finish with their
        // not-queued or failure value without touching the game.
        HoldCleanupEvents.Unsubscribe(OnHoldChanged);
        disposed = true;
        while (work.TryDequeue(out var step)) step();
        Close();
    }
}
