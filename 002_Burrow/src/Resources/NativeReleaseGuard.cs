/*
 * Reports whether a tracked chest for the source may still carry a resource-hold marker, answering
 * true when that cannot be settled.
 */
using Burrow.Core;

namespace Burrow.Resources;

internal static class NativeReleaseGuard
{
    internal static bool MayHaveHold(string source)
    {
        try
        {
            return ContainerScan.AnyTracked(source,
                static (chest, marker) =>
                {
                    var view = chest.m_nview;
                    // A missing or invalid view counts as no hold.
                    if (view == null || !view.IsValid())
                    {
                        return false;
                    }
                    var zdo = view.GetZDO();
                    // A valid view without a ZDO counts as a possible hold.
                    if (zdo is null)
                    {
                        return true;
                    }
                    // Also true if the view or ZDO changed during the check, since the read may be
                    // stale.
                    return zdo.GetString("burrow.resource-hold", string.Empty) == marker
                        || chest.m_nview != view || !view.IsValid() || !ReferenceEquals(view.GetZDO(), zdo);
                });
        }
        catch
        {
            // Any exception counts as a possible hold.
            return true;
        }
    }
}
