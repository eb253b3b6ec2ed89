using Burrow.Core;
using UnityEngine;

namespace Burrow.Stow
{
    /// <summary>The container the stow keys act on: the one open in the inventory window.</summary>
    public static class StowTargets
    {
        static readonly string NoOpen = Language.Add("burrow_stow_noopen", "Open a container first.");

        public static Container Open => InventoryGui.IsVisible() ? InventoryGui.instance.m_currentContainer : null;

        public static void SayNoOpen() => Messages.Center(NoOpen);

        public static string Name(Container container) => Language.Localize(container.m_name);
    }

    public static class StowWords
    {
        /// <summary>
        /// The token's word with {0} filled: "$burrow_stow_feedsource_on" and "Chest" give "Chest
        /// is now a feed source."
        /// </summary>
        public static string Format(string token, string arg) => string.Format(Language.Localize(token), arg);
    }

    public static class StowSprites
    {
        static Sprite bin;

        // The art is missing, so the bin is a blank placeholder.
        public static Sprite Bin
        {
            get
            {
                if (bin == null)
                    bin = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                return bin;
            }
        }
    }
}
