namespace Burrow.Reach;

/// <summary>The ingredients of a cost as ReachPayment settles them.</summary>
public static class Requirements
{
    // A requirement without an item names nothing to pay. No requirement is skipped for the
    // station.
    public static bool Skipped(CraftingStation station, Piece.Requirement requirement) =>
        requirement == null || requirement.m_resItem == null;

    // The shared name, which Inventory.CountItems counts by.
    public static string Name(Piece.Requirement requirement) =>
        requirement.m_resItem.m_itemData.m_shared.m_name;
}
