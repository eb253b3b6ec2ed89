using System.Linq;
using BepInEx.Bootstrap;

namespace Burrow.Integration
{
    /// <summary>
    /// Epic Loot keeps its own item data in each item's custom data, which every Burrow move and
    /// comparison keeps (ItemPacket, ItemCompatibility), so nothing needs changing on either side.
    /// Register runs in Start, once every add-on has loaded, and notes the link in the log.
    /// </summary>
    public static class EpicLootLink
    {
        public static void Register()
        {
            if (Chainloader.PluginInfos.Values.Any(info => info.Metadata != null && info.Metadata.Name == "Epic Loot"))
                Plugin.Log.LogInfo("Burrow: Epic Loot found; its items keep their custom data in every Burrow move.");
        }
    }
}
