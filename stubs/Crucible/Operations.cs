// Stand-in for the Crucible framework's operation and peer-command layer (ZalraRia.Cyribex.Crucible).
// On the authority a request goes through its codec to the handler registered for its id, and the reply
// back through the codec; a client's requests, and commands for another peer, go over the link (Net.cs).
// A Pending execution is polled once a frame until it settles; the caller's Task completes then.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    using Version = System.Version;

    /// <summary>
    /// Handlers sit in an OperationTable under their id, each with its codec. Call runs a handler
    /// on this peer and passes the request and reply through an encode then decode round trip. When
    /// the handler answers Pending, Call adds a step to OperationPump, so the Task settles on a
    /// later frame, or is cancelled when a step finds the token set. Run serves other peers: it
    /// decodes their bytes, goes through Call, and hands the state and encoded reply to a callback.
    /// RequestClient and PeerCommandClient pick the local table or PeerLink.Send by whether this
    /// peer is the authority or the target.
    /// </summary>
    public sealed class OperationDescriptor
    {
        public string Id { get; }
        public Version Version { get; }
        public OperationDescriptor(string id, Version version) { Id = id; Version = version; }
    }

    public interface IOperationCodec<TReq, TRep>
    {
        byte[] EncodeRequest(TReq request);
        TReq DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TRep reply);
        TRep DecodeReply(byte[] bytes);
    }

    public enum OperationState { Completed, Rejected, RecoveryRequired, Unavailable }

    /// <summary>What a handler answers: settled (Completed, Rejected, RecoveryRequired) or Pending.</summary>
    public sealed class OperationExecution<T>
    {
        internal OperationState State;
        internal T Reply;
        internal Func<OperationExecution<T>> Next;
        public static OperationExecution<T> Success(T reply) => new OperationExecution<T> { State = OperationState.Completed, Reply = reply };
        public static OperationExecution<T> Rejected(string code) => new OperationExecution<T> { State = OperationState.Rejected };
        public static OperationExecution<T> RecoveryRequired() => new OperationExecution<T> { State = OperationState.RecoveryRequired };
        public static OperationExecution<T> Pending(Func<OperationExecution<T>> poll) => new OperationExecution<T> { Next = poll };
    }

    public sealed class OperationResult<T>
    {
        public OperationState State { get; }
        public T Reply { get; }
        public OperationResult(OperationState state, T reply) { State = state; Reply = reply; }
    }

    public sealed class OperationIdentity
    {
        public string RequestId { get; }
        public long WorldId { get; }
        public OperationIdentity(string requestId, long worldId) { RequestId = requestId; WorldId = worldId; }
    }

    /// <summary>What the authority knows of a request: who asked, from which peer, in which session.</summary>
    public sealed class AuthorityContext
    {
        public string ActorId { get; }
        public CrucibleSession Session { get; }
        public bool IsLocal { get; }
        public string SenderId { get; }
        public OperationIdentity Identity { get; }
        public bool DecisionMade { get; private set; }
        public AuthorityContext(string actorId, CrucibleSession session, bool isLocal, string senderId, OperationIdentity identity)
        {
            ActorId = actorId; Session = session; IsLocal = isLocal; SenderId = senderId; Identity = identity;
        }
        public void MarkDecisionMade() => DecisionMade = true;
    }

    public sealed class PeerCommandContext
    {
        public bool IsLocal { get; }
        public bool ServerConnectionVerified { get; }
        public CrucibleSession Session { get; }
        public OperationIdentity Identity { get; }
        public bool DecisionMade { get; private set; }
        public PeerCommandContext(bool isLocal, bool serverConnectionVerified, CrucibleSession session, OperationIdentity identity)
        {
            IsLocal = isLocal; ServerConnectionVerified = serverConnectionVerified; Session = session; Identity = identity;
        }
        public void MarkDecisionMade() => DecisionMade = true;
    }

    /// <summary>Handlers by operation id, one per id.</summary>
    public sealed class OperationTable<TContext>
    {
        readonly Dictionary<string, object> handlers = new Dictionary<string, object>(StringComparer.Ordinal);
        readonly Dictionary<string, Action<TContext, byte[], Action<int, byte[]>>> remote = new Dictionary<string, Action<TContext, byte[], Action<int, byte[]>>>();

        public IDisposable Register<TReq, TRep>(ProductRegistration owner, OperationDescriptor descriptor,
            IOperationCodec<TReq, TRep> codec, Func<TContext, TReq, OperationExecution<TRep>> handler)
        {
            var entry = (codec, handler);
            handlers.Add(descriptor.Id, entry);
            // Another peer's call: its encoded request in, the state (-1: the handler failed) and encoded reply out.
            remote[descriptor.Id] = (context, bytes, done) => Call<TReq, TRep>(descriptor.Id, codec.DecodeRequest(bytes), context, CancellationToken.None)
                .ContinueWith(t => done(t.Status == TaskStatus.RanToCompletion ? (int)t.Result.State : -1,
                    t.Status == TaskStatus.RanToCompletion && t.Result.State == OperationState.Completed ? codec.EncodeReply(t.Result.Reply) : null),
                    TaskContinuationOptions.ExecuteSynchronously);
            return new Undo(() => { if (handlers.TryGetValue(descriptor.Id, out object e) && e.Equals(entry)) { handlers.Remove(descriptor.Id); remote.Remove(descriptor.Id); } });
        }

        internal IOperationCodec<TReq, TRep> Codec<TReq, TRep>(string id) => handlers.TryGetValue(id, out object found) &&
            found is ValueTuple<IOperationCodec<TReq, TRep>, Func<TContext, TReq, OperationExecution<TRep>>> entry ? entry.Item1 : null;

        internal bool Run(string id, TContext context, byte[] request, Action<int, byte[]> done)
        {
            if (!remote.TryGetValue(id, out var run)) return false;
            run(context, request, done);
            return true;
        }

        internal Task<OperationResult<TRep>> Call<TReq, TRep>(string id, TReq request, TContext context, CancellationToken cancellation)
        {
            if (!handlers.TryGetValue(id, out object found) ||
                !(found is ValueTuple<IOperationCodec<TReq, TRep>, Func<TContext, TReq, OperationExecution<TRep>>> entry))
                return Task.FromResult(new OperationResult<TRep>(OperationState.Unavailable, default));
            var (codec, handler) = entry;
            var source = new TaskCompletionSource<OperationResult<TRep>>();
            OperationExecution<TRep> execution = null;
            bool Step()
            {
                try
                {
                    if (cancellation.IsCancellationRequested) { source.TrySetCanceled(); return true; }
                    execution = execution == null ? handler(context, codec.DecodeRequest(codec.EncodeRequest(request))) : execution.Next();
                    if (execution.Next != null) return false;
                    source.TrySetResult(new OperationResult<TRep>(execution.State, execution.State == OperationState.Completed
                        ? codec.DecodeReply(codec.EncodeReply(execution.Reply)) : default));
                }
                catch (Exception error) { source.TrySetException(error); }
                return true;
            }
            if (!Step()) OperationPump.Steps.Add(Step);
            return source.Task;
        }
    }

    sealed class Undo : IDisposable
    {
        Action action;
        public Undo(Action action) { this.action = action; }
        public void Dispose() { action?.Invoke(); action = null; }
    }

    /// <summary>Polls pending executions once a frame.</summary>
    sealed class OperationPump : UnityEngine.MonoBehaviour
    {
        internal static readonly List<Func<bool>> Steps = new List<Func<bool>>();
        void Update()
        {
            foreach (Func<bool> step in Steps.ToArray())
                if (step()) Steps.Remove(step);
        }
    }

    static class LocalPeer
    {
        internal static string Uid => ZNet.GetUID().ToString(CultureInfo.InvariantCulture);
        internal static string Actor => Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture) : "";
    }

    /// <summary>Sends an operation to the authority (this peer, or the server a client joined), as the local player.</summary>
    public sealed class RequestClient
    {
        public Task<OperationResult<TRep>> InvokeAsync<TReq, TRep>(string operationId, TReq request, CancellationToken cancellation)
        {
            var session = Plugin.Session;
            if (!session.IsAuthority)
                return PeerLink.Send<AuthorityContext, TReq, TRep>(session.AuthorityReady ? PeerLink.Find(null) : null, Plugin.Services.Operations,
                    false, operationId, LocalPeer.Actor, Guid.NewGuid().ToString("N"), request, cancellation);
            var context = new AuthorityContext(LocalPeer.Actor, session, true, LocalPeer.Uid,
                new OperationIdentity(Guid.NewGuid().ToString("N"), session.WorldId));
            return Plugin.Services.Operations.Call<TReq, TRep>(operationId, request, context, cancellation);
        }
    }

    /// <summary>Sends a command to a peer by its uid: this one or a connected one; others give Unavailable.</summary>
    public sealed class PeerCommandClient
    {
        public Task<OperationResult<TRep>> SendAsync<TReq, TRep>(string targetPeerUid, string commandId, string requestId, TReq request, CancellationToken cancellation)
        {
            if (targetPeerUid != LocalPeer.Uid)
                return PeerLink.Send<PeerCommandContext, TReq, TRep>(PeerLink.Find(targetPeerUid), Plugin.Services.PeerCommands,
                    true, commandId, "", requestId, request, cancellation);
            var session = Plugin.Session;
            var context = new PeerCommandContext(true, true, session, new OperationIdentity(requestId, session.WorldId));
            return Plugin.Services.PeerCommands.Call<TReq, TRep>(commandId, request, context, cancellation);
        }
    }
}
