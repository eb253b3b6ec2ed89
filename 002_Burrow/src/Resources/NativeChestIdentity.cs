/*
 * Keeps a durable identity record on each native chest's ZDO and resolves string addresses back to
 * those ZDOs. Ensure may only be called by the ZDO's owner while a world id is available. It reads
 * or creates a ChestIdentity, enrolls the ZDO UID and any retained aliases, stores the encoding
 * under Key and reads it back to verify the write. Find looks ids up in a static index from UID
 * strings, tokens and aliases to ZDOs. That index is rebuilt on request, when the world changes,
 * or once half a second has passed, and a changed write by Ensure forces a rebuild on the next
 * lookup. Container then maps the resolved ZDO to a live Container.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Burrow.Core;
using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace Burrow.Resources
{
    /// <summary>The durable container↔ZDO identity index.</summary>
    internal static class NativeChestIdentity
    {
        internal const string Key = "burrow.chest-identity.v1";

        /// <summary>The current one-world native address.</summary>
        internal static long World =>
            ZNet.instance && ZalraRia.Cyribex.Crucible.Plugin.IsReady &&
            ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady ?
                ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId : 0L;

        private static ChestIdentity Read(ZDO zdo)
        {
            byte[] bytes = zdo.GetByteArray(Key, null);
            // A missing or empty array means no identity. Decoding is done against the current
            // World, and malformed data surfaces as InvalidDataException, which Rebuild and Find
            // catch.
            return bytes is { Length: > 0 } ? ChestIdentity.Read(bytes, World) : null;
        }

        /// <summary>
        /// Falls back to the raw UID string when nothing is stored, so an unenrolled chest still
        /// has an address, and Rebuild indexes that UID for every ZDO.
        /// </summary>
        internal static string Address(ZDO zdo) =>
            Read(zdo)?.Token ?? zdo.m_uid.ToString();

        internal static bool Matches(ZDO zdo, string id) =>
            Read(zdo)?.Matches(id) ?? false;

        /// <summary>
        /// Ensures a loaded native chest owned by this server has a durable
        /// identity, enrolls its pre-existing ZDO UID, and optionally merges
        /// retained addresses named by another record or a foreign container.
        /// </summary>
        internal static string Ensure(ZDO zdo,
            System.Collections.Generic.IEnumerable<string> retainedAliases = null)
        {
            // Only the owner writes, so two peers never race to store different identities on the
            // same ZDO.
            if (World == 0L || zdo == null || zdo.GetOwner() != ZNet.GetUID())
                throw new InvalidOperationException(
                    "Only the native chest owner can persist identity.");
            ChestIdentity identity = Read(zdo) ??
                ChestIdentity.Create(World, zdo.m_uid.ToString());
            // The current UID is always remembered, even on a fresh identity, so lookups by the
            // old UID keep resolving; aliases already matched are skipped.
            identity = identity.Remember(zdo.m_uid.ToString());
            if (retainedAliases != null)
                foreach (string alias in retainedAliases)
                    if (!identity.Matches(alias)) identity = identity.Remember(alias);

            byte[] encoded = identity.Encode();
            byte[] current = zdo.GetByteArray(Key, null);
            // The ZDO is written only when the stored bytes differ, so an identity that is already
            // up to date causes no write and no index rebuild.
            if (current == null || !current.SequenceEqual(encoded))
            {
                zdo.Set(Key, encoded);
                // Reading back confirms the Set took effect; a mismatch is raised as IOException
                // instead of returning a token that was never stored.
                if (!zdo.GetByteArray(Key, null).SequenceEqual(encoded))
                    throw new IOException("Native chest identity did not persist.");
                // Zero is always at or below the realtime clock, so the next Find rebuilds and
                // sees the new token and aliases.
                rebuildAt = 0;
            }
            return identity.Token;
        }

        /// <summary>
        /// One key may list several ZDOs, for example two chests that remember the same alias;
        /// ChestIdentity.Resolve chooses among them or rejects them.
        /// </summary>
        private static readonly Dictionary<string, List<ZDO>> index =
            new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
        private static long indexedWorld;
        private static double rebuildAt;

        private static void Add(string key, ZDO zdo)
        {
            if (!index.TryGetValue(key, out List<ZDO> exact))
                index[key] = exact = new List<ZDO>();
            if (!exact.Contains(zdo)) exact.Add(zdo);
        }

        private static void Rebuild()
        {
            index.Clear();
            indexedWorld = World;
            // The deadline is set when the rebuild starts, so the index is reused for half a
            // second unless refreshed or the world changes.
            rebuildAt = Time.realtimeSinceStartupAsDouble + 0.5;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                Add(zdo.m_uid.ToString(), zdo);
                try
                {
                    ChestIdentity identity = Read(zdo);
                    if (identity == null) continue;
                    Add(identity.Token, zdo);
                    foreach (string alias in identity.Aliases) Add(alias, zdo);
                }
                catch (InvalidDataException) { /* Scan fails closed later. */ }
            }
        }

        /// <summary>Exactly resolves one persistent native chest identity.</summary>
        internal static ZDO Find(
            string id, bool requirePersistent = true, bool refresh = false)
        {
            if (World == 0L || ZDOMan.instance == null || string.IsNullOrEmpty(id)) return null;
            if (refresh || indexedWorld != World || Time.realtimeSinceStartupAsDouble >= rebuildAt)
                Rebuild();
            if (!index.TryGetValue(id, out List<ZDO> candidates)) return null;
            try
            {
                // Candidates are kept only while ZDOMan still maps their UID to that same ZDO
                // instance, which drops stale references left in the index.
                return ChestIdentity.Resolve(
                    candidates.Where(z => ZDOMan.instance.GetZDO(z.m_uid) == z), id,
                    z => z.m_uid.ToString(), Read, requirePersistent);
            }
            catch (InvalidDataException)
            {
                // An ambiguous or malformed match is reported as no chest at all.
                return null;
            }
        }

        /// <summary>The live presence for an exact persistent native identity.</summary>
        internal static Container Container(
            string id, bool requirePersistent = true, bool refresh = false)
        {
            ZDO zdo = Find(id, requirePersistent, refresh);
            // The live Container is matched by reference equality of its view's ZDO, with
            // destroyed or invalid views skipped.
            return zdo == null ?
                null :
                ContainerScan.All().FirstOrDefault(c =>
                    c && c.m_nview && c.m_nview.IsValid() && c.m_nview.GetZDO() == zdo);
        }
    }
}
