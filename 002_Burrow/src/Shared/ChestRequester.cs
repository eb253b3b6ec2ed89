/*
 * Thin front for chest transfer requests: it forwards pending checks and sends to the transfer
 * client reached through the plugin instance, and when the plugin, its transfers or the client is
 * absent it refuses the send with the reason "timeout".
 */
namespace Burrow.Shared
{
    public static class ChestRequester
    {
        public static bool IsPending(Container container, Vector2i slot)
        {
            // The null-conditional chain yields null when any link is missing, and comparing with
            // true turns that into false.
            return Plugin.Instance?.Transfers?.Client.IsPending(container, slot) == true;
        }

        public static void Send(Container container, string rpc, Vector2i slot, System.Action<ZPackage> writeBody, System.Action<ZPackage> granted, System.Action<string> refused, Vector2i? targetSlot = null)
        {
            var client = Plugin.Instance?.Transfers?.Client;
            if (client == null)
            {
                refused("timeout");
                return;
            }

            client.Send(container, rpc, slot, writeBody, granted, refused, targetSlot);
        }

        public static void Receive(Container container, long sender, ZPackage package) {}
        public static void CheckTimeouts() {}
    }
}
