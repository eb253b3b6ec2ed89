using Burrow.Core;
using Burrow.Integration;

namespace Burrow.Stow
{
    public static partial class StowModule
    {
        /// <summary>
        /// Every frame: the feed source key and the favourite keys.
        /// </summary>
        public static void Tick()
        {
            if (!StowSettings.Enabled.Value) return;
            if (Keys.Pressed(StowSettings.FeedSourceKey)) FeedSources.ToggleOpen();
            if (Keys.Pressed(StowSettings.FavouriteItemKey)) Favourites.ToggleItem();
            if (Keys.Pressed(StowSettings.FavouriteSlotKey)) Favourites.ToggleSlot();
        }
    }
}
