/*
 * Keeps the local player's inventory locked while shared chest transfers are unresolved, and
 * drives each transfer through a per-world, per-player journal. Send checks the preconditions,
 * escrows the items and admits a TransferRequest into the ledger. Tick then runs Pass on the Unity
 * thread, which reconciles intents in ledger order, polls the server through the Crucible request
 * client, prepares and commits settlements, and fires the owed callback. IsLocked answers from the
 * shared held, fault and verified state. Open must succeed before any of this. Close resets
 * everything when the player or world changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Burrow.Core;
using Burrow.Resources;
using Burrow.Shared;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Burrow.SharedTransfers {
    sealed class SharedTransferClient : IDisposable {
        /// <summary>
        /// Filled by the ProfileLoad patch while PlayerProfile.LoadPlayerData runs, so Open and
        /// IsLocked ignore a player whose profile is still loading.
        /// </summary>
        static readonly HashSet<Player> loadingProfiles = new HashSet<Player>();
        /// <summary>
        /// Captured at construction, so the client must be created on the Unity thread for
        /// AssertThread to pass.
        /// </summary>
        readonly int unityThread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Caches one NativeBundleStore per journal; bound records which journal sources have
        /// already been bound into that store.
        /// </summary>
        Dictionary<InventoryDecisionJournal, NativeBundleStore> stores = new Dictionary<InventoryDecisionJournal, NativeBundleStore>();
        Dictionary<InventoryDecisionJournal, HashSet<string>> bound = new Dictionary<InventoryDecisionJournal, HashSet<string>>();
        /// <summary>
        /// Roots of intents already proven finished; Evaluate and Pass skip them, and they are
        /// cleared whenever the ledger is reopened.
        /// </summary>
        readonly HashSet<string> verified = new HashSet<string>(StringComparer.Ordinal);
        TransferClientLedger ledger;
        Player player;
        long world;
        string actor = "";
        /// <summary>
        /// pendingRoot names the intent the in-flight RPC belongs to, so a reply is never recorded
        /// against a different intent.
        /// </summary>
        Task<OperationResult<TransferReceipt>> pending;
        Action<ZPackage> granted;
        Action<string> refused;
        /// <summary>
        /// Root of the single intent whose granted or refused callback is still owed; empty means
        /// none.
        /// </summary>
        string callbackRoot = "";
        string pendingRoot = "";
        /// <summary>
        /// held starts true so the inventory stays locked until a pass or evaluation clears it.
        /// </summary>
        bool disposed, opening, held = true, fault, evaluated;
        readonly TransferRetry retry = new TransferRetry();
        readonly TransferPassGate passes = new TransferPassGate();
        readonly TransferPassGate reopen = new TransferPassGate();
        /// <summary>
        /// Starting at -1 makes the first Tick see a generation change and force a pass.
        /// </summary>
        long seenGeneration = -1, retrySession = -1;
        double nextWarning, callbackAt;
        internal SharedTransferClient() { }
        static string Actor(Player value) => value.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        void AssertThread() { if (Thread.CurrentThread.ManagedThreadId != unityThread) throw new InvalidOperationException("Shared inventory work requires Unity Update."); }
        /// <summary>
        /// Same player, world and actor with no fault reuses the ledger. After a fault it waits for
        /// the reopen gate, then rebuilds the ledger and clears the caches. Any identity change
        /// closes everything and adopts the new identity.
        /// </summary>
        bool Open() {
            if (disposed || opening || !Player.m_localPlayer || loadingProfiles.Contains(Player.m_localPlayer)) return false;
            var current = Player.m_localPlayer;
            var currentWorld = NativeChestIdentity.World;
            if (currentWorld == 0 || current.GetPlayerID() == 0) return false;
            if (ReferenceEquals(current, player) && currentWorld == world && Actor(current) == actor) {
                if (!fault) return ledger != null;
                if (!reopen.Due(Time.realtimeSinceStartupAsDouble, false)) return false;
                ledger?.Dispose(); ledger = null; stores.Clear(); bound.Clear(); verified.Clear(); evaluated = false; held = true;
            } else {
                Close(); player = current; world = currentWorld; actor = Actor(current); held = true;
            }
            // While opening is set, IsLocked reports locked without re-entering Open.
            opening = true;
            try {
                // The hash of the world and actor joined by a newline gives each pair its own
                // journal directory under the BepInEx root.
                var hash = TransferWire.Hash(world.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" + actor);
                ledger = new TransferClientLedger(Path.Combine(Paths.BepInExRootPath, "Burrow.shared-transfers", hash));
                // An intent stored for another actor or world throws here, which faults and leaves
                // the ledger unusable until the next reopen.
                foreach (var intent in ledger.All) if (intent.Request.Actor != actor || intent.Request.World != world) throw new InvalidDataException("Requester journal scope mismatch.");
                if (fault) Plugin.Log?.LogWarning("Burrow shared transfer journal reopened; reconciling durable intents before releasing inventory.");
                fault = false; passes.Wake();
                return true;
            } catch (Exception error) { Fault(error); return false; } finally { opening = false; }
        }
        /// <summary>
        /// Only the local player's own inventory is ever locked. If Open fails, the result is the
        /// fault flag, so only a recorded fault keeps the lock.
        /// </summary>
        internal bool IsLocked(Inventory inventory) {
            if (disposed || !Player.m_localPlayer || loadingProfiles.Contains(Player.m_localPlayer) || !ReferenceEquals(inventory, Player.m_localPlayer.GetInventory())) return false;
            if (opening) return true;
            AssertThread();
            if (!Open()) return fault;
            // The first query after opening runs a cheap check that does no reconciling.
            if (!evaluated) Evaluate();
            return fault || held || ledger.Incomplete.Count > 0;
        }
        /// <summary>
        /// Any unverified intent that is not Committed with a confirmed final receipt holds the
        /// inventory and stops the scan. While a callback is owed, held keeps the value Send gave
        /// it.
        /// </summary>
        void Evaluate() {
            evaluated = true;
            try {
                foreach (var intent in ledger.All) if (!verified.Contains(intent.Root)) {
                    if (intent.Record.State == InventoryDecision.Committed && ledger.FinalReceiptConfirmed(intent, Store)) verified.Add(intent.Root);
                    else { held = true; return; }
                }
                if (callbackRoot.Length == 0) held = ledger.Incomplete.Count > 0;
            } catch (Exception error) { Fault(error); }
        }
        /// <summary>
        /// Container and slot are ignored; any unresolved shared state locks the whole inventory.
        /// </summary>
        internal bool IsPending(Container container, Vector2i slot) => Player.m_localPlayer && IsLocked(Player.m_localPlayer.GetInventory());
        internal void Send(Container container, string rpc, Vector2i slot, Action<ZPackage> writeBody, Action<ZPackage> onGranted, Action<string> onRefused, Vector2i? targetSlot = null) {
            AssertThread();
            // Once retries are exhausted, starting a new transfer rearms them.
            if (retry.Exhausted) retry.Rearm(Time.realtimeSinceStartupAsDouble);
            if (!Open() || held || !ledger.CanAdmit || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady || CruciblePlugin.Session.WorldId != world || !player || player.IsDead() || player.IsTeleporting() || !player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner() || !container || !container.m_nview || !container.m_nview.IsValid() || container.GetInventory() == null || NativeInventoryGuards.Held(player.GetInventory(), true)) { Refuse(onRefused, "denied"); return; }
            var admitted = false;
            try {
                // The root is a fresh GUID. The request id is that GUID's first eight bytes,
                // masked to a non-negative long.
                var id = Guid.NewGuid(); var request = ChestRequests.NewRequest(BitConverter.ToInt64(id.ToByteArray(), 0) & long.MaxValue); writeBody(request);
                // Expected is the SHA-256 of the chest inventory's encoded bytes at send time.
                byte[] expected; using (var digest = SHA256.Create()) expected = digest.ComputeHash(NativeBundleStore.Bytes(container.GetInventory()));
                var typed = new TransferRequest { Root = id.ToString("N"), Actor = actor, World = world, Session = CruciblePlugin.Session.SessionId, Chest = NativeChestIdentity.Address(container.m_nview.GetZDO()), Kind = rpc, Body = request.GetArray(), Expected = expected };
                var source = SharedTransferItems.Image(player.GetInventory(), actor);
                var settlement = SharedTransferItems.Escrow(typed, source, player);
                var target = targetSlot ?? ChestOps.NoSlot;
                SharedTransferItems.CheckTakeCapacity(typed, container.GetInventory(), source, player, target);
                // admitted is set before ledger.Admit, so a throw from Admit or later faults
                // instead of refusing, because the journal may already hold the intent.
                admitted = true; passes.Wake(); ledger.Admit(typed, NativeBundleStore.Encode(new[] { source }), NativeBundleStore.Encode(new[] { settlement }), target.x, target.y); held = true; callbackRoot = typed.Root; granted = onGranted; refused = onRefused; callbackAt = Time.realtimeSinceStartupAsDouble; retry.Reset();
            } catch (Exception error) { if (admitted || ledger.Incomplete.Count > 0) Fault(error); else Refuse(onRefused, "bad"); }
        }
        /// <summary>
        /// BeforeChanged reacts only to sources named "shared.settle." plus a root. Single throws
        /// unless exactly one intent matches. bound is seeded with the records present at creation,
        /// so later calls bind only records that appear afterwards.
        /// </summary>
        IInventoryImageStore Store(InventoryDecisionJournal journal) {
            if (!stores.TryGetValue(journal, out var store)) {
                store = new NativeBundleStore(journal, world, actor, false);
                stores.Add(journal, store);
                store.BeforeChanged = (source, inventory, original) => {
                    if (!source.StartsWith("shared.settle.", StringComparison.Ordinal)) return;
                    var intent = ledger.All.Single(i => "shared.settle." + i.Root == source);
                    SharedTransferItems.NativePickup(intent, ledger.Outcome(intent), inventory, original);
                };
                bound.Add(journal, new HashSet<string>(journal.Snapshot().Select(r => r.Source), StringComparer.Ordinal));
            }
            foreach (var record in journal.Snapshot()) if (bound[journal].Add(record.Source)) store.Bind(record.Source, record.Before, record.After);
            return store;
        }
        /// <summary>
        /// A pass counts as settled when the pending RPC finished or the session generation
        /// changed. After the pass, the gate is marked working if anything moved or is outstanding;
        /// otherwise it stalls until the retry's next time.
        /// </summary>
        internal void Tick() {
            AssertThread();
            if (disposed) return;
            if (!Player.m_localPlayer || !ZNet.instance || ZNet.instance.GetWorld() == null) { Close(); return; }
            if (!Open()) return;
            var now = Time.realtimeSinceStartupAsDouble;
            var settled = pending != null && pending.IsCompleted;
            var generation = CruciblePlugin.Session.Generation;
            if (generation != seenGeneration) { seenGeneration = generation; settled = true; }
            if (!passes.Due(now, settled)) return;
            var verifiedBefore = verified.Count; var incompleteBefore = ledger.Incomplete.Count;
            Pass();
            if (ledger == null) return;
            if (!fault) reopen.Wake();
            if (!held || pending != null || callbackRoot.Length > 0 || verified.Count != verifiedBefore || ledger.Incomplete.Count != incompleteBefore) passes.Working(now);
            else passes.Stalled(now, retry.NextAt);
        }
        /// <summary>
        /// Intents are handled in ledger order, and the pass stops at the first one that cannot
        /// finish, so later intents wait behind it. A Prepared intent with an outcome builds its
        /// settlement once from the current inventory and then commits it. One without an outcome
        /// is polled.
        /// </summary>
        void Pass() {
            try {
                evaluated = true; held = false;
                var all = ledger.All;
                for (var index = 0; index < all.Count; ++index) {
                    var intent = all[index];
                    if (verified.Contains(intent.Root)) continue;
                    if (intent.Record.State == InventoryDecision.Committed && ledger.FinalReceiptConfirmed(intent, Store)) { verified.Add(intent.Root); continue; }
                    held = true;
                    var decision = ledger.Reconcile(intent, Store);
                    if (decision == InventoryDecision.Committed) { verified.Add(intent.Root); Notify(intent); }
                    else if (decision != InventoryDecision.Prepared) return;
                    else if (ledger.HasOutcome(intent)) {
                        if (ledger.Settlement(intent) == null) {
                            var source = SharedTransferItems.Image(player.GetInventory(), actor);
                            if (!SharedTransferItems.Settlement(intent, ledger.Outcome(intent), source, player, out var settlement)) return;
                            ledger.PrepareSettlement(intent, NativeBundleStore.Encode(new[] { source }), NativeBundleStore.Encode(new[] { settlement }));
                        }
                        if (ledger.CommitSettlement(intent, Store) != InventoryDecision.Committed) return; verified.Add(intent.Root); Notify(intent);
                    } else { Poll(intent); return; }
                }
                // Reaching this point means every intent finished this pass.
                held = ledger.Incomplete.Count > 0;
            } catch (Exception error) { Fault(error); }
        }
        /// <summary>
        /// Once the timeout passes (2 seconds if the setting is absent; for example, sent at 100.0,
        /// it fires at 102.0), the caller is refused but the intent stays and polling continues.
        /// Only a completed reply for this intent that RecordOutcome accepts resets the retry.
        /// Anything else counts as a failure, and exhaustion leads to GiveUp.
        /// </summary>
        void Poll(TransferClientIntent intent) {
            var now = Time.realtimeSinceStartupAsDouble;
            if (callbackRoot == intent.Root && now - callbackAt >= (SharedSettings.RequestTimeout?.Value ?? 2f)) { Messages.Center("$burrow_shared_noanswer"); Unanswered(intent); }
            if (pending != null) {
                if (!pending.IsCompleted) return;
                var completed = pending; pending = null;
                if (pendingRoot == intent.Root && !completed.IsCanceled && !completed.IsFaulted) {
                    var result = completed.Result;
                    if (result.State == OperationState.Completed && result.Reply != null && ledger.RecordOutcome(intent, result.Reply)) { retry.Reset(); return; }
                }
                if (retry.Failed(now)) GiveUp(intent);
            }
            var session = CruciblePlugin.Session.Generation;
            // A new session generation rearms exhausted retries.
            if (session != retrySession) { retrySession = session; if (retry.Exhausted) retry.Rearm(now); }
            if (!retry.Due(now) || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady || CruciblePlugin.Session.WorldId != world) return;
            pendingRoot = intent.Root;
            pending = CruciblePlugin.RequestClient.InvokeAsync<TransferRequest, TransferReceipt>("cyribex.burrow.transfer", intent.Request, CancellationToken.None);
        }
        /// <summary>
        /// The intent stays in the ledger; only the owed callback is released.
        /// </summary>
        void GiveUp(TransferClientIntent intent) {
            Plugin.Log?.LogWarning("Burrow shared transfer: no answer after 8 attempts; retained until reconnect or the next transfer.");
            Messages.Center("$burrow_shared_noanswer");
            Unanswered(intent);
        }
        /// <summary>
        /// The callback is cleared before it is invoked, so a later Notify for the same root does
        /// nothing.
        /// </summary>
        void Unanswered(TransferClientIntent intent) {
            if (callbackRoot != intent.Root) return;
            var refusedCallback = refused;
            callbackRoot = ""; granted = null; refused = null;
            try { if (refusedCallback != null) refusedCallback("denied"); } catch (Exception error) { Warn(error); }
        }
        /// <summary>
        /// An Applied disposition passes the reply payload to granted. Any other disposition
        /// refuses with the server's reason. Callbacks are captured and cleared first.
        /// </summary>
        void Notify(TransferClientIntent intent) {
            if (callbackRoot != intent.Root) return;
            var grantedCallback = granted; var refusedCallback = refused; callbackRoot = ""; granted = null; refused = null; held = ledger.Incomplete.Count > 0;
            var reply = ledger.Outcome(intent);
            try { if (reply.Disposition == TransferDisposition.Applied) { if (grantedCallback != null) grantedCallback(new ZPackage(reply.Payload)); } else Refuse(refusedCallback, reply.Reason); }
            catch (Exception error) { Warn(error); }
        }
        /// <summary>
        /// Only "chestfull" gets its own message; every other reason shows the generic denial.
        /// </summary>
        static void Refuse(Action<string> callback, string reason) { Messages.Center(reason == "chestfull" ? "$burrow_shared_chestfull" : "$burrow_shared_denied"); if (callback != null) callback(reason); }
        /// <summary>
        /// Logs at most once per 10 seconds, and only the exception type name.
        /// </summary>
        void Warn(Exception error) { if (Time.realtimeSinceStartupAsDouble < nextWarning) return; nextWarning = Time.realtimeSinceStartupAsDouble + 10; Plugin.Log?.LogWarning("Burrow shared transfer retained for recovery: " + error.GetType().Name); }
        /// <summary>
        /// The infinite stall blocks reopening until Tick wakes the gate.
        /// </summary>
        void Fault(Exception error) { fault = true; held = true; reopen.Stalled(Time.realtimeSinceStartupAsDouble, double.PositiveInfinity); Warn(error); }
        /// <summary>
        /// Returns to the constructed state, with held true and the gates woken.
        /// </summary>
        void Close() {
            ledger?.Dispose(); ledger = null; stores.Clear(); bound.Clear(); verified.Clear(); player = null; world = 0; actor = ""; pending = null; pendingRoot = ""; callbackRoot = ""; granted = null; refused = null; fault = false; held = true; evaluated = false; retry.Reset(); retrySession = -1; passes.Wake(); reopen.Wake(); seenGeneration = -1;
        }
        /// <summary>
        /// disposed makes Open, Tick and IsLocked return early from then on.
        /// </summary>
        public void Dispose() { disposed = true; Close(); }

        /// <summary>
        /// The finalizer removes the player even when loading throws, and returns the same
        /// exception so it still propagates.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
        internal static class ProfileLoad {
            static void Prefix(Player __0) => loadingProfiles.Add(__0);
            static Exception Finalizer(Player __0, Exception __exception) { loadingProfiles.Remove(__0); return __exception; }
        }
    }
}
