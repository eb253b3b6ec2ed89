using BepInEx.Configuration;
using UnityEngine;

namespace Burrow.Core;

public static class Keys
{
    /// <summary>Down this frame; an unbound key never is.</summary>
    public static bool Pressed(ConfigEntry<KeyboardShortcut> key)
        => key.Value.MainKey != KeyCode.None && key.Value.IsDown();

    /// <summary>The player is typing: into the chat or a text box.</summary>
    public static bool TextInputActive => (Chat.instance && Chat.instance.HasFocus()) || TextInput.IsVisible();
}

public static class HoverText
{
    /// <summary>Only containers the player may open: its access, and the wards it heeds.</summary>
    public static bool CanSee(Container container)
    {
        Player player = Player.m_localPlayer;
        return player && container.CheckAccess(player.GetPlayerID()) && ContainerScan.WardAllows(container, player.GetPlayerID());
    }
}
