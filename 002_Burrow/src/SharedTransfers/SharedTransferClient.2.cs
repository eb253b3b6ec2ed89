using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Burrow.Core;
using Burrow.Resources;
using Burrow.Shared;
using BepInEx;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Burrow.SharedTransfers;

internal sealed class SharedTransferClient : IDisposable
{
    private static readonly HashSet<Player> loadingProfiles = new();
    private readonly int unityThread = Thread.CurrentThread.ManagedThreadId;
    private readonly Dictionary<InventoryDecisionJournal, NativeBundleStore> stores = new();
    private readonly Dictionary<InventoryDecisionJournal, HashSet<string>> bound = new();
    private readonly ISet<string> verified = new HashSet<string>(StringComparer.Ordinal);
    private TransferClientLedger? ledger;
    private Player? player;
    private long world;
    private string actor = "";
    private Action<ZPackage>? granted;
    private Action<string>? refused;
    private string callbackRoot = "";
    private Task<OperationResult<TransferReceipt>>? pending;
    private string pendingRoot = "";
    private bool disposed;
    private bool opening;
    private bool held = true;
    private bool fault;
    private bool evaluated;
    private readonly TransferRetry retry = new();
    private long retrySession = -1L;
    private double nextWarning;
    private double callbackAt;

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
    internal static class ProfileLoad
    {
        /// <summary>
        /// Profiles being loaded are tracked so lock checks and opening never run against
        /// half-loaded player data.
        /// </summary>
        private static void Prefix(Player __0) => loadingProfiles.Add(__0);
        private static Exception? Finalizer(Player __0, Exception __exception)
        {
            // Runs as a finalizer so the player is removed even when loading throws; the exception
            // is passed on unchanged.
            loadingProfiles.Remove(__0);
            return __exception;
        }
    }

    private static string Actor(Player value)
        => value.GetPlayerID().ToString(CultureInfo.InvariantCulture);

    private void AssertThread()
    {
        if (Thread.CurrentThread.ManagedThreadId != unityThread)
            throw new InvalidOperationException("Shared inventory work requires Unity Update.");
    }

    private bool Open()
    {
        if (disposed || opening || !Player.m_localPlayer || loadingProfiles.Contains(Player.m_localPlayer)) return false;
        var local = Player.m_localPlayer;
        var currentWorld = NativeChestIdentity.World;
        if (currentWorld == 0 || local.GetPlayerID() == 0) return false;
        // The same player, world and actor reuse the open ledger, so switching character or world
        // closes and reopens a separate journal.
        if (ReferenceEquals(local, player) && currentWorld == world && Actor(local) == actor)
            return ledger != null && !fault;
        Close();
        player = local;
        world = currentWorld;
        actor = Actor(local);
        held = true;
        opening = true;
        try
        {
            // The journal directory is named by a hash of world and actor, giving each character
            // and world its own ledger.
            var scopeId = TransferWire.Hash(world.ToString(CultureInfo.InvariantCulture) + "\n" + actor);
            ledger = new TransferClientLedger(Path.Combine(Paths.BepInExRootPath, "Burrow.shared-transfers", scopeId));
            // A ledger holding another actor's or world's requests is rejected outright rather
            // than replayed into this inventory.
            foreach (var owned in ledger.All)
                if (owned.Request.Actor != actor || owned.Request.World != world)
                    throw new InvalidDataException("Requester journal scope mismatch.");
            return true;
        }
        catch (Exception error)
        {
            fault = true;
            Warn(error);
            return false;
        }
        finally
        {
            opening = false;
        }
    }

    internal bool IsLocked(Inventory inventory)
    {
        if (disposed || !Player.m_localPlayer || loadingProfiles.Contains(Player.m_localPlayer)
            || !ReferenceEquals(inventory, Player.m_localPlayer.GetInventory())) return false;
        // While the ledger is opening the inventory counts as locked, which also stops reentry
        // into Open.
        if (opening) return true;
        AssertThread();
        // When opening fails the lock follows the fault flag: locked after an error, unlocked when
        // there is simply no world or player yet.
        if (!Open()) return fault;
        if (!evaluated) Evaluate();
        return fault || held || ledger!.Incomplete.Count > 0;
    }

    private void Evaluate()
    {
        evaluated = true;
        try
        {
            foreach (var owned in ledger!.All)
            {
                if (verified.Contains(owned.Root)) continue;
                if (owned.Record.State == InventoryDecision.Applied
                    && ledger.FinalReceiptConfirmed(owned, Store))
                { verified.Add(owned.Root); continue; }
                held = true;
                return;
            }
            // While a callback is still awaited the hold is left set, even if no intents remain
            // incomplete.
            if (callbackRoot.Length == 0) held = ledger.Incomplete.Count > 0;
        }
        catch (Exception error)
        {
            held = true;
            Warn(error);
        }
    }

    internal bool IsPending(Container container, Vector2i slot)
        => Player.m_localPlayer && IsLocked(Player.m_localPlayer.GetInventory());

    internal void Send(Container container, string rpc, Vector2i slot, Action<ZPackage> writeBody,
        Action<ZPackage>? onGranted, Action<string>? onRefused, Vector2i? targetSlot = null)
    {
        AssertThread();
        // An exhausted retry budget is rearmed when the player tries a new transfer.
        if (retry.Exhausted) retry.Rearm(Time.realtimeSinceStartupAsDouble);
        if (!Open() || held || !ledger!.CanAdmit || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady
            || CruciblePlugin.Session.WorldId != world || !player || player.IsDead() || player.IsTeleporting()
            || !player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner()
            || !container || !container.m_nview || !container.m_nview.IsValid()
            || container.GetInventory() == null || NativeInventoryGuards.Held(player.GetInventory(), true))
        { Refuse(onRefused, "denied"); return; }
        var committed = false;
        try
        {
            var root = Guid.NewGuid();
            // The request id is the first eight bytes of the root GUID with the sign bit cleared,
            // so it is always non-negative.
            var body = ChestRequests.NewRequest(BitConverter.ToInt64(root.ToByteArray(), 0) & long.MaxValue);
            writeBody(body);
            byte[] hash;
            // The chest contents are hashed so the server can check the transfer against the chest
            // state this client saw.
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(NativeBundleStore.Bytes(container.GetInventory()));
            var request = new TransferRequest
            {
                Root = root.ToString("N"),
                Actor = actor,
                World = world,
                Session = CruciblePlugin.Session.SessionId,
                Chest = NativeChestIdentity.Address(container.m_nview.GetZDO()),
                Kind = rpc,
                Body = body.GetArray(),
                Expected = hash
            };
            var beforeImage = SharedTransferItems.Image(player.GetInventory(), actor);
            var afterImage = SharedTransferItems.Escrow(request, beforeImage, player);
            var target = targetSlot ?? ChestOps.NoSlot;
            SharedTransferItems.CheckTakeCapacity(request, container.GetInventory(), beforeImage, player, target);
            // From here on a failure is treated as possibly journaled, since the admission below
            // may have written to disk before throwing.
            committed = true;
            ledger!.Admit(request, NativeBundleStore.Encode(new[] { beforeImage }), NativeBundleStore.Encode(new[] { afterImage }),
                target.x, target.y);
            held = true;
            callbackRoot = request.Root;
            granted = onGranted;
            refused = onRefused;
            callbackAt = Time.realtimeSinceStartupAsDouble;
            retry.Reset();
        }
        catch (Exception error)
        {
            // A failure after admission began may have left a journal entry and escrowed items, so
            // the client faults and keeps the inventory locked for recovery instead of reporting a
            // plain refusal.
            if (committed || ledger!.Incomplete.Count > 0) { fault = true; held = true; Warn(error); }
            else Refuse(onRefused, "bad");
        }
    }

    private IInventoryImageStore Store(InventoryDecisionJournal journal)
    {
        if (!stores.TryGetValue(journal, out var store))
        {
            store = new NativeBundleStore(journal, world, actor, allowDedicated: false);
            stores.Add(journal, store);
            store.BeforeChanged = (source, inventory, original) =>
            {
                if (!source.StartsWith("shared.settle.", StringComparison.Ordinal)) return;
                // Settle sources are tied to exactly one journaled intent; Single throws if none
                // or several match, which the caller's catch turns into a held fault.
                var intent = ledger!.All.Single(i => "shared.settle." + i.Root == source);
                SharedTransferItems.NativePickup(intent, ledger.Outcome(intent), inventory, original);
            };
            // Sources already present when the store is created are recorded as bound without
            // calling Bind; only records appearing later are bound below.
            bound.Add(journal, new HashSet<string>(journal.Snapshot().Select(r => r.Source), StringComparer.Ordinal));
        }
        foreach (var record in journal.Snapshot())
            if (bound[journal].Add(record.Source))
                store.Bind(record.Source, record.Before, record.After);
        return store;
    }

    internal void Tick()
    {
        AssertThread();
        if (disposed) return;
        if (!Player.m_localPlayer || !ZNet.instance || ZNet.instance.GetWorld() == null) { Close(); return; }
        if (!Open()) return;
        try
        {
            // Marking as evaluated here stops IsLocked from running its own pass after a tick has
            // already decided the hold state.
            evaluated = true;
            // The hold is cleared optimistically and set again as soon as any intent is found
            // unverified.
            held = false;
            var intents = ledger!.All;
            for (var index = 0; index < intents.Count; index++)
            {
                var intent = intents[index];
                if (verified.Contains(intent.Root)) continue;
                if (intent.Record.State == InventoryDecision.Applied
                    && ledger.FinalReceiptConfirmed(intent, Store))
                { verified.Add(intent.Root); continue; }
                held = true;
                // Only the first unresolved intent is worked on per tick; every early return below
                // leaves the rest untouched and the inventory held.
                var decision = ledger.Reconcile(intent, Store);
                if (decision == InventoryDecision.Applied)
                {
                    verified.Add(intent.Root);
                    Notify(intent);
                    continue;
                }
                if (decision != InventoryDecision.Pending)
                    return;
                if (ledger.HasOutcome(intent))
                {
                    // A settlement image is prepared once and journaled before commit, so a retry
                    // after interruption reuses the same before and after images rather than
                    // recomputing them from a changed inventory.
                    if (ledger.Settlement(intent) == null)
                    {
                        var before = SharedTransferItems.Image(player!.GetInventory(), actor);
                        if (!SharedTransferItems.Settlement(intent, ledger.Outcome(intent), before, player, out var after))
                            return;
                        ledger.PrepareSettlement(intent, NativeBundleStore.Encode(new[] { before }),
                            NativeBundleStore.Encode(new[] { after }));
                    }
                    if (ledger.CommitSettlement(intent, Store) == InventoryDecision.Applied)
                    { verified.Add(intent.Root); Notify(intent); continue; }
                    return;
                }
                Poll(intent);
                return;
            }
            held = ledger.Incomplete.Count > 0;
        }
        catch (Exception error)
        {
            held = true;
            Warn(error);
        }
    }

    private void Poll(TransferClientIntent intent)
    {
        var now = Time.realtimeSinceStartupAsDouble;
        // The timeout defaults to two seconds; the waiting caller is told "denied" but the intent
        // stays journaled and keeps polling.
        if (callbackRoot == intent.Root && now - callbackAt >= (SharedSettings.RequestTimeout?.Value ?? 2f))
        {
            Messages.Center("$burrow_shared_noanswer");
            Unanswered(intent);
        }
        if (pending != null)
        {
            if (!pending.IsCompleted) return;
            var completed = pending;
            pending = null;
            // A result is accepted only for the intent it was sent for; a cancelled, faulted,
            // unrecorded or mismatched reply counts as a failed attempt.
            if (pendingRoot == intent.Root && !completed.IsCanceled && !completed.IsFaulted)
            {
                var result = completed.Result;
                if (result.State == OperationState.Completed && result.Reply != null
                    && ledger!.RecordOutcome(intent, result.Reply))
                { retry.Reset(); return; }
            }
            if (retry.Failed(now)) GiveUp(intent);
        }
        var current = CruciblePlugin.Session.Generation;
        // A new session generation rearms an exhausted retry budget, so a reconnect resumes
        // polling.
        if (current != retrySession)
        {
            retrySession = current;
            if (retry.Exhausted) retry.Rearm(now);
        }
        if (!retry.Due(now) || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady
            || CruciblePlugin.Session.WorldId != world) return;
        pendingRoot = intent.Root;
        pending = CruciblePlugin.RequestClient!.InvokeAsync<TransferRequest, TransferReceipt>(
            "cyribex.burrow.transfer", intent.Request, CancellationToken.None);
    }
    private void GiveUp(TransferClientIntent intent)
    {
        Plugin.Log?.LogWarning("Burrow shared transfer: no answer after " + 8
            + " attempts; retained until reconnect or the next transfer.");
        Messages.Center("$burrow_shared_noanswer");
        Unanswered(intent);
    }

    private void Unanswered(TransferClientIntent intent)
    {
        // Callbacks fire at most once: fields are cleared before invoking so a throwing or
        // reentrant callback cannot trigger them again.
        if (callbackRoot != intent.Root) return;
        var callback = refused;
        callbackRoot = ""; granted = null; refused = null;
        try { callback?.Invoke("denied"); } catch (Exception e) { Warn(e); }
    }

    private void Notify(TransferClientIntent intent)
    {
        if (callbackRoot != intent.Root) return;
        var won = granted; var lost = refused;
        callbackRoot = ""; granted = null; refused = null;
        // Recomputed here because the intent just applied may have been the last incomplete one.
        held = ledger!.Incomplete.Count > 0;
        var outcome = ledger.Outcome(intent);
        try
        {
            if (outcome.Disposition == TransferDisposition.Applied)
                won?.Invoke(new ZPackage(outcome.Payload));
            else
                Refuse(lost, outcome.Reason);
        }
        catch (Exception error)
        {
            Warn(error);
        }
    }
    private static void Refuse(Action<string>? callback, string reason)
    {
        Messages.Center(reason == "chestfull" ? "$burrow_shared_chestfull" : "$burrow_shared_denied");
        callback?.Invoke(reason);
    }
    private void Warn(Exception error)
    {
        // Warnings are rate-limited to one every ten seconds, and only the exception type is
        // logged.
        if (Time.realtimeSinceStartupAsDouble < nextWarning) return;
        nextWarning = Time.realtimeSinceStartupAsDouble + 10;
        Plugin.Log?.LogWarning("Burrow shared transfer retained for recovery: " + error.GetType().Name);
    }

    private void Close()
    {
        ledger?.Dispose();
        ledger = null;
        stores.Clear();
        bound.Clear();
        verified.Clear();
        player = null;
        world = 0;
        actor = "";
        pending = null;
        pendingRoot = "";
        callbackRoot = "";
        granted = null; refused = null;
        fault = false;
        // After closing, the state starts held so nothing is unlocked until the next ledger has
        // been evaluated.
        held = true;
        evaluated = false;
        retry.Reset();
        retrySession = -1L;
    }
    public void Dispose()
    {
        disposed = true;
        Close();
    }
}
