/*
 * Plans which storage stacks will pay a set of material costs. It also keeps a persistent chest
 * identity and runs item takes through a prepare and commit flow. Normalize merges the costs,
 * Sources checks the snapshots and orders them, and Free subtracts holds from a stack's units.
 * TryAllocate walks the costs greedily over those ordered sources. ChestIdentity ties a world and
 * a generated token to native aliases and stores them in a SHA-256-checked binary form.
 * ChestItemTake delivers only once a commit is confirmed, and ChestTakeRecovery keeps pending
 * deliveries until a later state allows them to be paid.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Contracts;
namespace ZalraRia.Burrow {
public static class AllocationPlanner {
    /// <summary>
    /// Merges duplicate items into one total each, in ordinal key order, so the output order is
    /// stable; for example [wood 3, stone 2, wood 4] becomes [stone 2, wood 7]. A null or empty
    /// list throws, a null or non-positive entry throws, and the checked sum throws
    /// OverflowException past int.MaxValue.
    /// </summary>
    public static IReadOnlyList<ResourceCost> Normalize(IReadOnlyList<ResourceCost> costs) {
        if (costs == null || costs.Count == 0) throw new System.ArgumentException("At least one material cost is required.");
        var totals = new SortedDictionary<string,int>(System.StringComparer.Ordinal);
        foreach (var cost in costs) {
            if (cost == null || cost.Amount <= 0) throw new System.ArgumentException("Invalid material cost.");
            IdentityText.Validate(cost.ItemId);
            totals.TryGetValue(cost.ItemId, out var current);
            totals[cost.ItemId]=checked(current+cost.Amount);
        }
        return System.Array.AsReadOnly(totals.Select(p=> new ResourceCost(p.Key,p.Value)).ToArray());
    }
    static SourceSnapshot[] Sources(IReadOnlyList<SourceSnapshot> sources) {
        if (sources==null) throw new System.ArgumentNullException(nameof(sources));
        var byId=new Dictionary<string,SourceSnapshot>(System.StringComparer.Ordinal);
        foreach (var source in sources) {
            if (source==null) throw new System.ArgumentException("Missing storage snapshot.");
            // The same id may appear more than once only if Same accepts the pair; the first
            // snapshot is the one kept.
            if (byId.TryGetValue(source.Id,out var existing)) { if (!existing.Same(source)) throw new System.ArgumentException("Conflicting storage identity."); }
            else byId.Add(source.Id,source);
        }
        var stackIds=new HashSet<string>(System.StringComparer.Ordinal);
        // Stack ids must be unique across eligible sources only; stacks in ineligible sources are
        // never checked.
        foreach (var source in byId.Values.Where(s=>s.Eligible)) foreach (var stack in source.Stacks) if (!stackIds.Add(stack.Id)) throw new System.ArgumentException("Stack identity exists in multiple sources.");
        // Orders player sources first, then by ascending Distance, then by ordinal id, so
        // allocation drains the player before nearer chests before farther ones.
        return byId.Values.Where(s=>s.Eligible).OrderBy(s=>s.IsPlayer ? 0 : 1).ThenBy(s=>s.Distance).ThenBy(s=>s.Id,System.StringComparer.Ordinal).ToArray();
    }
    static int Free(SourceSnapshot source,ItemStackSnapshot stack,IReadOnlyDictionary<StackKey,int> holds) {
        if (holds==null) throw new System.ArgumentNullException(nameof(holds));
        holds.TryGetValue(new StackKey(source.Id,stack.Id),out var held); if (held<0) throw new System.ArgumentException("Negative material hold.");
        // A missing hold counts as 0. Holding at or above the unit count gives 0, never a
        // negative: 10 units with 3 held gives 7, and with 12 held gives 0.
        return held>=stack.Units ? 0 : stack.Units-held;
    }
    public static int Available(string item,IReadOnlyList<SourceSnapshot> sources,IReadOnlyDictionary<StackKey,int> holds) {
        IdentityText.Validate(item); int total=0;
        // Runs the full Sources validation, so conflicting or duplicated snapshots throw even when
        // only one item is asked about.
        foreach (var source in Sources(sources)) foreach (var stack in source.Stacks.Where(s=>s.ItemId==item)) total=checked(total+Free(source,stack,holds));
        return total;
    }
    /// <summary>
    /// On success the plan holds the normalized costs and allocations in cost, source and slot
    /// order. On failure it returns false with plan null, and the allocations gathered for earlier
    /// costs are dropped.
    /// </summary>
    public static bool TryAllocate(IReadOnlyList<ResourceCost> costs,IReadOnlyList<SourceSnapshot> sources,IReadOnlyDictionary<StackKey,int> holds,out AllocationPlan plan) {
        var normalized=Normalize(costs); var orderedSources=Sources(sources); var allocations=new List<Allocation>(); plan=null;
        foreach (var cost in normalized) {
            var remaining=cost.Amount;
            foreach (var source in orderedSources) {
                foreach (var stack in source.Stacks.Where(s=>s.ItemId==cost.ItemId).OrderBy(s=>s.Slot).ThenBy(s=>s.Id,System.StringComparer.Ordinal)) {
                    // Takes the smaller of what is still needed and what the stack has free. With
                    // 5 needed and stacks of 3 and 4 free, it records 3, then 2, and stops.
                    var take=System.Math.Min(remaining,Free(source,stack,holds)); if (take<=0) continue; allocations.Add(new Allocation(source,stack,take)); remaining-=take; if (remaining==0) break;
                }
                if (remaining==0) break;
            }
            // A single cost that can't be covered in full fails the whole request; partial plans
            // are never returned.
            if (remaining!=0) return false;
        }
        plan=new AllocationPlan(normalized,allocations); return true;
    }
}
/// <summary>
/// The token is "persistent:" plus a 32-hex GUID that is fixed at creation. Aliases collect the
/// native ids the chest has been seen under.
/// </summary>
public sealed class ChestIdentity {
    public const int MaximumAliases=512,MaximumBytes=32*1024;
    public long World {get;} public string Token {get;} readonly string[] aliases;
    public System.Collections.Generic.IReadOnlyList<string> Aliases=>System.Array.AsReadOnly(aliases);
    ChestIdentity(long world,string token,string[] aliases){World=world;Token=token;this.aliases=aliases;}
    public static ChestIdentity Create(long world,string nativeId) => new ChestIdentity(world,"persistent:"+System.Guid.NewGuid().ToString("N"),new[]{nativeId}).Validate();
    /// <summary>
    /// Substring(11) skips the 11-character "persistent:" prefix. It requires 1 to 512 distinct,
    /// well-formed aliases and a nonzero world, and throws InvalidDataException otherwise.
    /// </summary>
    ChestIdentity Validate() { if (World==0 || Token==null || !Token.StartsWith("persistent:",System.StringComparison.Ordinal) || !System.Guid.TryParseExact(Token.Substring(11),"N",out _) || aliases.Length<1 || aliases.Length>MaximumAliases || aliases.Distinct(System.StringComparer.Ordinal).Count()!=aliases.Length || aliases.Any(a=>!NativeId(a))) throw new System.IO.InvalidDataException("Invalid native chest identity."); return this; }
    /// <summary>
    /// Accepts "A:B" only in canonical form: a long, then a nonzero uint with no sign or spaces.
    /// The text must equal its own re-rendering, so "-3:42" passes while "+1:5", "007:5" and "1:0"
    /// fail.
    /// </summary>
    static bool NativeId(string value) { var parts=value?.Split(':'); return parts!=null&&parts.Length==2&&long.TryParse(parts[0],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out _)&&uint.TryParse(parts[1],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var seed)&&seed!=0&&value==long.Parse(parts[0],System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+seed.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    public bool Matches(string value) => Token==value || System.Array.IndexOf(aliases,value)>=0;
    /// <summary>
    /// A known alias returns the same instance. A new alias yields a new, validated copy, which
    /// throws once the alias count would pass the maximum.
    /// </summary>
    public ChestIdentity Remember(string nativeId) => System.Array.IndexOf(aliases,nativeId)>=0 ? this : new ChestIdentity(World,Token,aliases.Concat(new[]{nativeId}).ToArray()).Validate();
    /// <summary>
    /// Writes version 1, world, token, alias count and aliases, then appends a SHA-256 of those
    /// bytes. The writer leaves the stream open so the hash can follow its disposal, and the size
    /// bound is checked after the hash is added.
    /// </summary>
    public byte[] Encode() { Validate(); using var memory=new System.IO.MemoryStream(); using (var writer=new System.IO.BinaryWriter(memory,System.Text.Encoding.UTF8,true)) { writer.Write(1); writer.Write(World); writer.Write(Token); writer.Write(aliases.Length); foreach (var alias in aliases) writer.Write(alias); } var body=memory.ToArray(); using(var sha=System.Security.Cryptography.SHA256.Create()) memory.Write(sha.ComputeHash(body),0,32); if (memory.Length>MaximumBytes) throw new System.IO.InvalidDataException("Chest identity exceeds bound."); return memory.ToArray(); }
    public static ChestIdentity Read(byte[] bytes,long world) {
        // 49 is the smallest possible encoding: 4 version bytes, 8 world bytes, a 1-byte
        // empty-string prefix, a 4-byte count and 32 hash bytes.
        if (bytes==null||bytes.Length<49||bytes.Length>MaximumBytes) throw new System.IO.InvalidDataException("Chest identity byte bound.");
        // The checksum is verified before any field is parsed, so a corrupted body is never read.
        var body=bytes.Take(bytes.Length-32).ToArray(); using(var sha=System.Security.Cryptography.SHA256.Create()) if (!sha.ComputeHash(body).SequenceEqual(bytes.Skip(body.Length))) throw new System.IO.InvalidDataException("Chest identity checksum.");
        using var input=new System.IO.MemoryStream(body,false); using var reader=new System.IO.BinaryReader(input,System.Text.Encoding.UTF8);
        // The stored world must equal the caller's, so an identity copied from another world is
        // rejected.
        if (reader.ReadInt32()!=1||reader.ReadInt64()!=world) throw new System.IO.InvalidDataException("Chest identity world or version.");
        var token=reader.ReadString(); int count=reader.ReadInt32(); if (count<1||count>MaximumAliases) throw new System.IO.InvalidDataException("Chest alias bound."); var aliases=new string[count]; for (int i=0;i<count;i++) aliases[i]=reader.ReadString(); if (input.Position!=input.Length) throw new System.IO.InvalidDataException("Chest identity trailing bytes.");
        return new ChestIdentity(world,token,aliases).Validate();
    }
    /// <summary>
    /// Matches each source by raw native id or through its identity, and returns null as soon as a
    /// second match appears. With requirePersistent, a sole match found only by native id, without
    /// its identity's token or alias, also returns null.
    /// </summary>
    public static T Resolve<T>(System.Collections.Generic.IEnumerable<T> sources,string requested,System.Func<T,string> nativeId,System.Func<T,ChestIdentity> identity,bool requirePersistent=true) where T:class {
        T chosen=null; ChestIdentity chosenIdentity=null;
        foreach (var source in sources) {
            var entryIdentity=identity(source);
            if (nativeId(source) != requested && entryIdentity?.Matches(requested) != true) continue;
            if (chosen!=null) return null;
            chosen=source; chosenIdentity=entryIdentity;
        }
        return chosen==null||(requirePersistent&&chosenIdentity?.Matches(requested)!=true)?null:chosen;
    }
}
public static class ChestItemTake {
    public const int Taken=0,Pending=1,Changed=2,Unavailable=3;
    static readonly byte[] SalvageMetadata=new byte[]{1};
    /// <summary>
    /// True only for records whose metadata is exactly the single marker byte that Run attaches.
    /// </summary>
    public static bool IsSalvage(InventoryDecisionRecord record) => record!=null&&record.Metadata.Length==1&&record.Metadata[0]==SalvageMetadata[0];
    /// <summary>
    /// Prepares, runs decide, then commits. A throwing decide rolls back and gives Unavailable.
    /// Committed, or RecoveryRequired where Applied reports true, delivers and gives Taken. Any
    /// other RecoveryRequired gives Pending, Aborted gives Changed, and everything else gives
    /// Unavailable.
    /// </summary>
    public static int Run(DurableInventoryParticipant participant,string id,string fingerprint,byte[] before,byte[] after,System.Action decide,System.Action deliver,out InventoryDecision state) {
        if (participant==null) throw new System.ArgumentNullException(nameof(participant));
        if (deliver==null) throw new System.ArgumentNullException(nameof(deliver));
        state=participant.Prepare(id,id,fingerprint,before,after,SalvageMetadata,DurableInventoryParticipant.HoldSeconds);
        if (state!=InventoryDecision.Prepared) return Unavailable;
        try { decide?.Invoke(); } catch (System.Exception) { state=participant.Rollback(id); return Unavailable; }
        state=participant.Commit(id);
        if (state==InventoryDecision.Committed || (state==InventoryDecision.RecoveryRequired && participant.Applied(id))) { deliver(); return Taken; }
        if (state==InventoryDecision.RecoveryRequired) return Pending;
        return state==InventoryDecision.Aborted ? Changed : Unavailable;
    }
}
public sealed class ChestTakeRecovery {
    readonly System.Collections.Generic.Dictionary<string,System.Action> waiting=new System.Collections.Generic.Dictionary<string,System.Action>(System.StringComparer.Ordinal);
    /// <summary>
    /// Returns the first key in dictionary enumeration order, or null when nothing is waiting.
    /// </summary>
    public string PendingId { get { foreach (var pair in waiting) return pair.Key; return null; } }
    public bool Waiting(string id) => id!=null&&waiting.ContainsKey(id);
    public void Clear() => waiting.Clear();
    /// <summary>
    /// Stores a delivery only for Pending with a callback; any other code removes the id, so a
    /// later Taken or Changed clears it. A repeated Pending replaces the stored callback.
    /// </summary>
    public void Observe(string id,int code,System.Action deliver) { if (code==ChestItemTake.Pending && deliver!=null) waiting[id]=deliver; else waiting.Remove(id); }
    public bool Pay(DurableInventoryParticipant participant,string id,InventoryDecision state,System.Action prefer=null) {
        if (participant==null) throw new System.ArgumentNullException(nameof(participant));
        // Pays only if the id is waiting and the state meets the same success rule Run uses. The
        // entry is removed before the callback runs, so a throwing callback still leaves nothing
        // waiting.
        if (!waiting.TryGetValue(id,out var deliver)||!(state==InventoryDecision.Committed || (state==InventoryDecision.RecoveryRequired && participant.Applied(id)))) return false;
        waiting.Remove(id); (prefer??deliver)(); return true;
    }
}
}
