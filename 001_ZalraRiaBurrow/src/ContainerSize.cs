using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Burrow {
// A chest or backpack size request. Exact pins width and rows as written; the
// keyword forms resolve against whatever the container's own size is, because
// a size written down now can't know what different versions will build.
public readonly struct ContainerSizeSpec {
    public const int InventoryColumns = 8;

    ContainerSizeSpec(ContainerSizeKind kind,int width,int height){Kind=kind;Width=width;Height=height;}
    public ContainerSizeKind Kind {get;}
    public int Width {get;}
    public int Height {get;}

    public static ContainerSizeSpec Exact(int width,int height){
        if (width<1||height<1) throw new ArgumentOutOfRangeException(nameof(width),"width and height must be at least 1");
        return new ContainerSizeSpec(ContainerSizeKind.Exact,width,height);
    }
    public static ContainerSizeSpec Double => new ContainerSizeSpec(ContainerSizeKind.Double,0,0);
    public static ContainerSizeSpec Vanilla => new ContainerSizeSpec(ContainerSizeKind.Vanilla,0,0);
    public static ContainerSizeSpec Wide => new ContainerSizeSpec(ContainerSizeKind.Wide,0,0);

    // "WIDTHxROWS" (case-insensitive x), or a word. Never throws: a bad word
    // costs one container's default size, not a save.
    public static bool TryParse(string text,out ContainerSizeSpec spec,out string error){
        // On failure the spec stays Vanilla, so callers can use it without checking.
        spec=Vanilla; error="";
        string raw=(text??"").Trim();
        if (raw.Equals("double",StringComparison.OrdinalIgnoreCase)){spec=Double;return true;}
        if (raw.Equals("wide",StringComparison.OrdinalIgnoreCase)){spec=Wide;return true;}
        if (raw.Equals("vanilla",StringComparison.OrdinalIgnoreCase)) return true;
        // NumberStyles.None rejects signs and spaces inside numbers; x>0 rejects input that starts
        // with x.
        int x=raw.IndexOfAny(new[]{'x','X'});
        if (x>0
            && int.TryParse(raw.Substring(0,x).Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out int width)
            && int.TryParse(raw.Substring(x+1).Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out int rows)
            && width>=1 && rows>=1){
            spec=Exact(width,rows);
            return true;
        }
        // The raw text is echoed so the player can see the exact entry that failed.
        error="'"+raw+"' is not a size: write wide, double, vanilla or WIDTHxROWS (for example 6x4)";
        return false;
    }

    // The width and rows this request makes of the container's own.
    public (int width,int height) Resolve(int vanillaWidth,int vanillaHeight){
        switch (Kind){
            case ContainerSizeKind.Exact:
                return (Width,Height);
            case ContainerSizeKind.Double:
                // Zero rows from the container still doubles to 2, never 0.
                return (vanillaWidth,Math.Max(1,vanillaHeight)*2);
            case ContainerSizeKind.Wide: {
                // Containers already wider than the inventory keep their width and double their
                // rows.
                if (vanillaWidth>InventoryColumns) return (vanillaWidth,Math.Max(1,vanillaHeight)*2);
                int cells=Math.Max(1,vanillaWidth)*Math.Max(1,vanillaHeight)*2;
                // Twice the cells rounded up to whole rows of 8: a 5x2 chest gives 20 cells, which
                // becomes 8x3.
                return (InventoryColumns,(cells+InventoryColumns-1)/InventoryColumns);
            }
            default:
                return (vanillaWidth,vanillaHeight);
        }
    }

    // A container that cannot shrink to fit still must show everything it holds.
    public static (int width,int height) Cover(int width,int height,int lastColumn,int lastRow)
        => (Math.Max(width,lastColumn+1),Math.Max(height,lastRow+1));

    /// <summary>
    /// Gives the same text TryParse accepts, such as 6x4 or wide.
    /// </summary>
    public override string ToString() => Kind==ContainerSizeKind.Exact ? Width+"x"+Height : Kind.ToString().ToLowerInvariant();
}

// Which size spec a newly built container of this prefab asks for. A listed
// prefab always wins, so one chest can differ from the catch-all; a backpack
// that keeps its vanilla chest inventory answers for no prefab at all.
public static class ContainerSizeDefaults {
    public const string ChestsKey="chests";
    public static ContainerSizeSpec? For(string prefab,bool buildableChest,
            IReadOnlyDictionary<string,ContainerSizeSpec> listed,ContainerSizeSpec? chests,bool keepsOwnSize=false){
        if (keepsOwnSize) return null;
        // Matching is case-insensitive; if two listed keys differ only in case, whichever the
        // dictionary yields first wins.
        if (listed!=null)
            foreach (var entry in listed)
                if (string.Equals(entry.Key,prefab,StringComparison.OrdinalIgnoreCase)) return entry.Value;
        return buildableChest ? chests : null;
    }
}
}
