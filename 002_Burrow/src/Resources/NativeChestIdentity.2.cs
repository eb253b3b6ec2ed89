using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;
using Burrow.Core;

namespace Burrow.Resources;

/// <summary>
/// Gives each chest a lasting token plus aliases, stored on its ZDO, and resolves ids to ZDOs and
/// containers through a cached index.
/// </summary>
internal static class NativeChestIdentity
{
    internal const string Key = "burrow.chest-identity.v1";
    private static readonly Dictionary<string, List<ZDO>> index = new(StringComparer.Ordinal);
    private static long indexedWorld;
    private static double rebuildAt;
    /// <summary>
    /// A World of 0 means no ready authority session. Every lookup and Ensure refuses to run in
    /// that state.
    /// </summary>
    internal static long World => ZNet.instance && ZalraRia.Cyribex.Crucible.Plugin.IsReady &&
        ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady
        ? ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId : 0;

    private static ChestIdentity Read(ZDO zdo)
    {
        byte[] bytes = zdo.GetByteArray(Key);
        return bytes is { Length: > 0 } ? ChestIdentity.Read(bytes, World) : null;
    }

    /// <summary>
    /// Falls back to the raw ZDO uid when the chest has no stored identity.
    /// </summary>
    internal static string Address(ZDO zdo) => Read(zdo)?.Token ?? zdo.m_uid.ToString();

    internal static bool Matches(ZDO zdo, string id) => Read(zdo)?.Matches(id) == true;

    internal static string Ensure(ZDO zdo, IEnumerable<string> retainedAliases = null)
    {
        // Only the ZDO owner may write, so two peers never write competing identities.
        if (World == 0 || zdo == null || zdo.GetOwner() != ZNet.GetUID())
            throw new InvalidOperationException("Only the native chest owner can persist identity.");
        ChestIdentity identity = Read(zdo) ?? ChestIdentity.Create(World, zdo.m_uid.ToString());
        // The current uid is always remembered as an alias, so lookups by uid still resolve after
        // the identity exists.
        identity = identity.Remember(zdo.m_uid.ToString());
        if (retainedAliases != null)
            foreach (string alias in retainedAliases)
                if (!identity.Matches(alias))
                    identity = identity.Remember(alias);
        byte[] encoded = identity.Encode();
        byte[] current = zdo.GetByteArray(Key);
        if (current == null || !current.SequenceEqual(encoded))
        {
            zdo.Set(Key, encoded);
            // The value is read back to confirm that the write took effect. Setting rebuildAt to 0
            // forces the next Find to reindex.
            if (!zdo.GetByteArray(Key).SequenceEqual(encoded))
                throw new System.IO.IOException("Native chest identity did not persist.");
            rebuildAt = 0;
        }

        return identity.Token;
    }

    private static void Add(string key, ZDO zdo)
    {
        if (!index.TryGetValue(key, out List<ZDO> values)) index[key] = values = new List<ZDO>();
        if (!values.Contains(zdo)) values.Add(zdo);
    }

    /// <summary>
    /// The index is rebuilt at most every 0.5 seconds unless a refresh is forced or the world
    /// changes. ZDOs with unreadable identity data are indexed by uid only.
    /// </summary>
    private static void Rebuild()
    {
        index.Clear();
        indexedWorld = World;
        rebuildAt = Time.realtimeSinceStartupAsDouble + 0.5;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            Add(zdo.m_uid.ToString(), zdo);
            try
            {
                ChestIdentity identity = Read(zdo);
                if (identity == null) continue;
                Add(identity.Token, zdo);
                foreach (string alias in identity.Aliases)
                    Add(alias, zdo);
            }
            catch (System.IO.InvalidDataException) { }
        }
    }

    internal static ZDO Find(string id, bool requirePersistent = true, bool refresh = false)
    {
        if (World == 0 || ZDOMan.instance == null || string.IsNullOrEmpty(id)) return null;
        if (refresh || indexedWorld != World || Time.realtimeSinceStartupAsDouble >= rebuildAt) Rebuild();
        if (!index.TryGetValue(id, out List<ZDO> matches)) return null;
        try
        {
            // Cached entries are kept only while ZDOMan still holds that same ZDO instance.
            // Ambiguous data yields null.
            return ChestIdentity.Resolve(
                matches.Where(zdo => ZDOMan.instance.GetZDO(zdo.m_uid) == zdo),
                id, zdo => zdo.m_uid.ToString(), Read, requirePersistent);
        }
        catch (System.IO.InvalidDataException) { return null; }
    }

    internal static Container Container(string id, bool requirePersistent = true, bool refresh = false)
    {
        ZDO zdo = Find(id, requirePersistent, refresh);
        return zdo == null ? null : ContainerScan.All().FirstOrDefault(c =>
            c && c.m_nview && c.m_nview.IsValid() && c.m_nview.GetZDO() == zdo);
    }
}
