/*
 * Declares the decision states and the narrow contracts an inventory checkpoint depends on:
 * capturing, applying and saving a byte image per source, confirming receipts, rebasing images,
 * reporting flushed decisions and reporting recovery codes. Every member of these contracts is
 * keyed by a source identity string.
 */
using ZalraRia.Cyribex.Contracts;

namespace ZalraRia.Burrow
{
    public enum InventoryDecision { Rejected, Prepared, Decided, Committed, Aborted, RecoveryRequired }
    public interface IInventoryImageStore
    {
        bool IsBound(string source);
        byte[] Capture(string source);
        void Apply(string source, byte[] image);
        void Save(string source);
    }
    public interface IInventoryCheckpointStore
    {
        bool ReceiptConfirmed(string source);
    }
    public interface IInventoryImageRebase
    {
        bool TryRebase(string source, out byte[] before, out byte[] after);
        void Rebind(string source, byte[] before, byte[] after);
    }
    public interface IInventoryDecisionObserver
    {
        void DecisionFlushed(InventoryDecisionRecord record);
    }
    public interface IInventoryRecoveryDiagnostics
    {
        void RecoveryRequired(string code);
    }
}
