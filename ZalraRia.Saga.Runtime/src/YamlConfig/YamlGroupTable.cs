using System.Collections.Generic;

namespace YamlConfig
{
    /// The declared nesting relation shared by every entry of one document.
    /// <para>
    /// Membership is set inclusion: a name may be listed by several groups,
    /// and groups may list other groups. Names compare case-insensitively.
    /// </para>
    public sealed class YamlGroupTable
    {
        /// <summary>
        /// Group to its listed names, in declared order; a name listed twice stays twice, and
        /// Expand and Resolve drop the repeat.
        /// </summary>
        private readonly Dictionary<string, List<string>> members =
            new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);

        // Reverse edges of the same relation: member → the groups listing it.
        private readonly Dictionary<string, List<string>> parents =
            new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);

        /// Group names in first-declared order.
        public IReadOnlyCollection<string> Names
        {
            get { return members.Keys; }
        }

        public bool IsGroup(string name)
        {
            return members.ContainsKey(name);
        }

        /// <summary>
        /// Adding to an existing group appends to its list rather than replacing it.
        /// </summary>
        public void Add(string group, IEnumerable<string> names)
        {
            List<string> declared;
            if (!members.TryGetValue(group, out declared))
            {
                declared = new List<string>();
                members.Add(group, declared);
            }

            foreach (string name in names)
            {
                declared.Add(name);
                List<string> owners;
                if (!parents.TryGetValue(name, out owners))
                {
                    owners = new List<string>();
                    parents.Add(name, owners);
                }

                owners.Add(group);
            }
        }

        /// Every group that contains <c>name</c>, its parents' parents included,
        /// each once.
        public IReadOnlyList<string> Resolve(string name)
        {
            List<string> result = new List<string>();
            // Breadth-first, so nearer groups come first. The start name is never marked seen, so
            // it is returned only through a cycle: with A listing B and B listing A, Resolve("A")
            // gives B, A. An unknown name gives an empty list.
            HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            Queue<string> pending = new Queue<string>();
            pending.Enqueue(name);
            while (pending.Count > 0)
            {
                string current = pending.Dequeue();
                List<string> owners;
                if (!parents.TryGetValue(current, out owners))
                {
                    continue;
                }

                foreach (string owner in owners)
                {
                    if (seen.Add(owner))
                    {
                        result.Add(owner);
                        pending.Enqueue(owner);
                    }
                }
            }

            return result;
        }

        /// Every entry reachable through <c>group</c>, in declared order, each
        /// once; a name that is not a group yields only itself.
        public IReadOnlyList<string> Expand(string group)
        {
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            Expand(group, seen, result);
            return result;
        }

        private void Expand(string name, HashSet<string> seen, List<string> result)
        {
            // Marking before descending stops repeats and cycles: with g = [a, h, a] and h = [b,
            // g], Expand("g") gives a, b.
            if (!seen.Add(name))
            {
                return;
            }

            List<string> declared;
            if (!members.TryGetValue(name, out declared))
            {
                result.Add(name);
                return;
            }

            foreach (string member in declared)
            {
                Expand(member, seen, result);
            }
        }
    }
}
