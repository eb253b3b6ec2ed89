using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Burrow.Capacity;

public static class ContainerTemplate
{
    /// <summary>
    /// While the size file is missing or still the default, writes it: the default "chests" size,
    /// then the scene's container prefabs with their vanilla sizes, as comments to copy from.
    /// </summary>
    public static void GenerateIfDefault()
    {
        ContainerSizeFile file = CapacityModule.Set;
        if (file == null || !file.IsDefault)
        {
            return;
        }

        StringBuilder text = new StringBuilder(ContainerSizeFile.DefaultText).Append("# The containers of this game and their vanilla sizes:\n");
        foreach (KeyValuePair<string, Container> pair in ContainerPrefabs.All().OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            text.Append("# ").Append(pair.Key).Append(": ").Append(VanillaSizes.Remember(pair.Key, pair.Value)).Append('\n');
        }

        // An unchanged listing is not written again, so the file watch does not fire for nothing.
        if (text.ToString() != file.Text)
        {
            file.Write(text.ToString());
        }
    }
}
