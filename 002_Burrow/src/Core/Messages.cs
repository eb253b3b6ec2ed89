using ZalraRia.Burrow;
using ZalraRia.Cyribex.Crucible.UI;

namespace Burrow.Core;

public static class Messages
{
    // With the kit's UI active the message goes out as the product's notice;
    // otherwise it is shown through MessageHud.
    public static void Center(string text) => Show(MessageHud.MessageType.Center, text);

    public static void TopLeft(string text) => Show(MessageHud.MessageType.TopLeft, text);

    static void Show(MessageHud.MessageType type, string text)
    {
        // Nothing is shown before the HUD exists, or for null or empty text.
        if (MessageHud.instance == null || string.IsNullOrEmpty(text)) return;
        // Localized before either path, so "$" tokens are resolved in both.
        var localized = Language.Localize(text);
        var source = Plugin.Source;
        // Center goes out as a Result notice; TopLeft goes out as a Status notice.
        if (source is { IsActive: true } && CrucibleUiPlugin.Active)
            KitNotices.Show(source, new(localized,
                type == MessageHud.MessageType.Center
                    ? KitNoticeKind.Result : KitNoticeKind.Status));
        else
            MessageHud.instance.ShowMessage(type, localized);
    }
}
