// Stand-in for Crucible's traffic between peers (ZalraRia.Cyribex.Crucible), over the game's link
// (stubs/Game/Net.cs): the server gives a joining client its session (world and session id; the client
// is not the authority), a client's operations run on the server's handlers, and peer commands run on the
// named peer's; each reply comes back encoded by the operation's codec.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// PeerLink keeps outgoing calls in a table keyed by a rising counter. Each entry holds the
    /// target peer and a callback that settles the caller's Task. Send adds an entry and invokes
    /// Crucible.Call, and the receiving peer's Call answers through Crucible.Reply. Reply removes
    /// the entry before running its callback, so a reply whose entry is gone is dropped. Connected
    /// must run for a peer before any Send to it, since it registers the three handlers, and Left
    /// settles that peer's remaining calls. A negative state from the far side surfaces as an
    /// exception.
    /// </summary>
    static class PeerLink
    {
        static long lastCall;
        static readonly Dictionary<long, (ZNetPeer Peer, Action<int, byte[]> Done)> calls = new Dictionary<long, (ZNetPeer, Action<int, byte[]>)>();

        internal static void Connected(ZNetPeer peer)
        {
            peer.m_rpc.Register("Crucible.Session", Session);
            peer.m_rpc.Register("Crucible.Call", Call);
            peer.m_rpc.Register("Crucible.Reply", Reply);
            if (!ZNet.instance.IsServer())
            {
                Plugin.Session.IsAuthority = false;
                Plugin.Session.AuthorityReady = false;
                return;
            }
            var pkg = new ZPackage();
            pkg.Write(Plugin.Session.WorldId);
            pkg.Write(Plugin.Session.SessionId);
            peer.m_rpc.Invoke("Crucible.Session", pkg);
        }

        /// <summary>The peer's unanswered calls give Unavailable; a client without its server has no authority.</summary>
        internal static void Left(ZNetPeer peer)
        {
            foreach (var call in calls.Where(c => c.Value.Peer == peer).ToList())
            {
                calls.Remove(call.Key);
                call.Value.Done((int)OperationState.Unavailable, null);
            }
            if (!ZNet.instance.IsServer()) Plugin.Session.AuthorityReady = false;
        }

        static void Session(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance.IsServer()) return;
            Plugin.Session.WorldId = pkg.ReadLong();
            Plugin.Session.SessionId = pkg.ReadString();
            Plugin.Session.AuthorityReady = true;
        }

        /// <summary>A connected peer by uid, or (null) a client's server.</summary>
        internal static ZNetPeer Find(string uid) => ZNet.instance?.GetPeers().FirstOrDefault(p => p.IsReady() &&
            (uid == null ? !ZNet.instance.IsServer() : p.m_uid.ToString(CultureInfo.InvariantCulture) == uid));

        internal static Task<OperationResult<TRep>> Send<TContext, TReq, TRep>(ZNetPeer peer, OperationTable<TContext> table, bool command,
            string id, string actor, string requestId, TReq request, CancellationToken cancellation)
        {
            IOperationCodec<TReq, TRep> codec = table.Codec<TReq, TRep>(id);
            if (peer == null || codec == null) return Task.FromResult(new OperationResult<TRep>(OperationState.Unavailable, default));
            var source = new TaskCompletionSource<OperationResult<TRep>>();
            var pkg = new ZPackage();
            long call = ++lastCall;
            pkg.Write(call); pkg.Write(command); pkg.Write(id); pkg.Write(actor); pkg.Write(requestId);
            try { pkg.Write(codec.EncodeRequest(request)); }
            catch (Exception error) { return Task.FromException<OperationResult<TRep>>(error); }
            calls[call] = (peer, (state, reply) =>
            {
                try
                {
                    if (state < 0) throw new InvalidOperationException(id + " failed on peer " + peer.m_uid);
                    source.TrySetResult(new OperationResult<TRep>((OperationState)state,
                        (OperationState)state == OperationState.Completed ? codec.DecodeReply(reply) : default));
                }
                catch (Exception error) { source.TrySetException(error); }
            });
            cancellation.Register(() => source.TrySetCanceled());
            peer.m_rpc.Invoke("Crucible.Call", pkg);
            return source.Task;
        }

        /// <summary>
        /// Runs another peer's call: an operation only on the authority, with that peer as sender; a
        /// command from the server counts as verified.
        /// </summary>
        static void Call(ZRpc rpc, ZPackage pkg)
        {
            ZNetPeer peer = ZNet.instance.GetPeers().First(p => p.m_rpc == rpc);
            long call = pkg.ReadLong();
            bool command = pkg.ReadBool();
            string id = pkg.ReadString(), actor = pkg.ReadString(), requestId = pkg.ReadString();
            byte[] request = pkg.ReadByteArray();
            CrucibleSession session = Plugin.Session;
            var identity = new OperationIdentity(requestId, session.WorldId);
            void Done(int state, byte[] reply)
            {
                var answer = new ZPackage();
                answer.Write(call); answer.Write(state); answer.Write(reply ?? new byte[0]);
                rpc.Invoke("Crucible.Reply", answer);
            }
            try
            {
                bool found = command
                    ? Plugin.Services.PeerCommands.Run(id, new PeerCommandContext(false, !ZNet.instance.IsServer(), session, identity), request, Done)
                    : session.IsAuthority && Plugin.Services.Operations.Run(id, new AuthorityContext(actor, session, false,
                        peer.m_uid.ToString(CultureInfo.InvariantCulture), identity), request, Done);
                if (!found) Done((int)OperationState.Unavailable, null);
            }
            catch (Exception) { Done(-1, null); }
        }

        static void Reply(ZRpc rpc, ZPackage pkg)
        {
            long call = pkg.ReadLong();
            int state = pkg.ReadInt();
            byte[] reply = pkg.ReadByteArray();
            if (calls.TryGetValue(call, out var entry))
            {
                calls.Remove(call);
                entry.Done(state, reply);
            }
        }
    }
}
