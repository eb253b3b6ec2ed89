using System;

namespace ZalraRia.Burrow
{
    public enum HeldWrite { Allow, Refuse, Defer, Neutral }
    public static class InventoryHoldRules
    {
        public const int MaxDeferred = 256;
        public static readonly string[] Guarded = { "AddItem", "RemoveItem", "RemoveAll", "RemoveOneItem", "RemoveItemByName", "MoveItemToThis", "MoveAll" };
        public static HeldWrite Classify(string method, bool returnsVoid) { return Classify(method, returnsVoid, false); }
        /// <summary>
        /// Load, and any write made while a load is under way, always passes; only the listed
        /// writes that run outside a load are held back.
        /// </summary>
        public static HeldWrite Classify(string method, bool returnsVoid, bool insideLoad)
        {
            if (insideLoad || method == "Load") return HeldWrite.Allow;
            if (Array.IndexOf(Guarded, method) < 0) return HeldWrite.Allow;
            // A guarded write that returns a value is refused rather than delayed, since a delayed
            // call could not give its caller a result.
            if (!returnsVoid) return HeldWrite.Refuse;
            return method == "MoveAll" || method == "MoveItemToThis" ? HeldWrite.Neutral : HeldWrite.Defer;
        }
    }
}
