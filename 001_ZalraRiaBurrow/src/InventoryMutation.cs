/*
 * Holds the step kinds for changing an inventory image and the plan that allocation produces: the
 * costs together with the per-stack allocations chosen for them, each copied into a read-only
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Burrow
{
    public enum ImageStep { SetCount, Remove, Replace, Add }
    public sealed class AllocationPlan
    {
        public IReadOnlyList<ResourceCost> Costs { get; }
        public IReadOnlyList<Allocation> Allocations { get; }
        internal AllocationPlan(IEnumerable<ResourceCost> costs, IEnumerable<Allocation> allocations)
        {
            Costs = Array.AsReadOnly(costs.ToArray());
            Allocations = Array.AsReadOnly(allocations.ToArray());
        }
    }
}
