namespace Burrow.Shared
{
    public static class SharedState
    {
        /// <summary>
        /// True while the local player has the chest open and another peer owns it: the chest is
        /// shared, and what the player changes in it goes to that owner as a transfer.
        /// </summary>
        public static bool IsViewing(Container container)
        {
            return container && InventoryGui.instance && InventoryGui.instance.m_currentContainer == container &&
                   container.m_nview && container.m_nview.IsValid() && !container.m_nview.IsOwner();
        }
    }
}
