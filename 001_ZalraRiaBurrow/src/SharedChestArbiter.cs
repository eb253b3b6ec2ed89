/*
 * Decides how many units a request may take from one chest slot. ExactTake is all or nothing: a
 * slot of 5 with a request of 8 gives 0, while PartialTake gives 5. A null expected name matches
 * any named slot, and a null slot name matches nothing.
 */
using System;

namespace ZalraRia.Burrow
{
    public static class SharedChestArbiter
    {
        public static int ExactTake(string slotName, int slotStack, string requestedName, int requestedAmount) { return SameKind(slotName, requestedName) && requestedAmount > 0 && slotStack >= requestedAmount ? requestedAmount : 0; }
        public static int PartialTake(string slotName, int slotStack, string requestedName, int requestedAmount)
        {
            return SameKind(slotName, requestedName) && requestedAmount > 0 && slotStack > 0 ? Math.Min(requestedAmount, slotStack) : 0;
        }
        public static bool SameKind(string slotName, string expectedName) { return slotName != null && (expectedName == null || string.Equals(slotName, expectedName, StringComparison.Ordinal)); }
    }
}
