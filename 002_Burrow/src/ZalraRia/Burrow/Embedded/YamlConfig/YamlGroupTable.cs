using System;
using System.Collections.Generic;

namespace ZalraRia.Burrow.Embedded.YamlConfig
{
    /// <summary>
    /// Group-membership indexer. A name is either an ordinary entry or a GROUP that
    /// lists the entries it stands for. A group may hold groups; Expand returns every
    /// terminal name under a group, Resolve every group a name belongs to. Both walks
    /// carry a visited set, so a self-including group terminates.
    /// </summary>
    public sealed class YamlGroupTable
    {
        // Keys are compared case-insensitively.
        private readonly Dictionary<string, List<string>> members =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // member name -> the groups that directly contain it.
        private readonly Dictionary<string, List<string>> parents =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every name declared as a group.
        /// A name that is only someone's member is not here (and IsGroup says no for it).
        /// </summary>
        public IReadOnlyCollection<string> Names => members.Keys;

        public bool IsGroup(string name)
        {
            // True for a group declared with no members as well.
            return members.ContainsKey(name);
        }

        /// <summary>
        /// Declares <paramref name="group"/> as containing <paramref name="names"/>, in
        /// the order given; a second declaration for the same group adds on. Each name
        /// handed in is taken as given: nothing is trimmed, lower-cased, nor split here.
        /// </summary>
        public void Add(string group, IEnumerable<string> names)
        {
            // Calling Add with no names still declares the group. It then counts as a group and
            // expands to nothing, not to itself.
            if (!members.TryGetValue(group, out List<string>? list))
            {
                list = new List<string>();
                members.Add(group, list);
            }
            foreach (string name in names)
            {
                // Duplicates are kept here. A name added twice is listed twice and gets the group
                // as a parent twice. The walks below drop the repeats.
                list.Add(name);
                if (!parents.TryGetValue(name, out List<string>? container))
                {
                    container = new List<string>();
                    parents.Add(name, container);
                }
                container.Add(group);
            }
        }

        /// <summary>
        /// Every group <paramref name="name"/> is a member of, directly OR through a chain
        /// of groups, breadth-first, each group once. Empty for a name that belongs to no group.
        /// </summary>
        public IReadOnlyList<string> Resolve(string name)
        {
            var result = new List<string>();
            // The starting name is never marked seen. So a group that contains itself, directly or
            // through a cycle, shows up in its own result.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>();
            queue.Enqueue(name);
            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                if (!parents.TryGetValue(current, out List<string>? container))
                {
                    // A name no group lists ends its branch. For such a starting name the result
                    // is empty.
                    continue;
                }
                foreach (string parent in container)
                {
                    if (seen.Add(parent))
                    {
                        result.Add(parent);
                        queue.Enqueue(parent);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Expands a referenced value to the entry names it guards, nested groups
        /// included, each terminal once in first-seen order. A name that is no group
        /// is its own single result.
        /// </summary>
        public IReadOnlyList<string> Expand(string group)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Expand(group, seen, result);
            return result;
        }

        /// <summary>
        /// The recursion goes as deep as groups nest.
        /// </summary>
        private void Expand(string name, HashSet<string> seen, List<string> result)
        {
            // The seen check comes before the group check. A terminal reached twice is added once,
            // and a cycle stops at the first revisit.
            if (!seen.Add(name))
            {
                return;
            }
            // Example: A = {B, C} and B = {C, D}. Expand("A") visits B, then C, then D, and skips
            // C the second time, giving [C, D].
            if (!members.TryGetValue(name, out List<string>? list))
            {
                result.Add(name);
                return;
            }
            foreach (string member in list)
            {
                Expand(member, seen, result);
            }
        }
    }
}
