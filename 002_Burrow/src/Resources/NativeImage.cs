/*
 * Holds a serialized inventory's bytes and grid size, and rebuilds a fresh Inventory from them,
 * passing each item's durability through SavedDurability.Exact.
 */
using ZalraRia.Burrow;
using UnityEngine;

namespace Burrow.Resources;

sealed class NativeImage
{
    internal string Id;
    internal int Width, Height;
    internal byte[] Data;
    /// <summary>
    /// Data is cloned, so edits to either copy's bytes leave the other unchanged.
    /// </summary>
    internal NativeImage Copy() => new NativeImage { Id = Id, Width = Width, Height = Height, Data = (byte[])Data.Clone() };
    internal Inventory Load()
    {
        Inventory inventory = new("Burrow payment snapshot", null, Width, Height);
        inventory.Load(new ZPackage(Data));
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) item.m_durability = SavedDurability.Exact(item.m_durability);
        return inventory;
    }
}
