using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using ZalraRia.Burrow;
using ZalraRia.Burrow.Embedded.PatchGuard;
using ZalraRia.Burrow.Embedded.SyncedConfig;
using YamlDotNet.Serialization;

namespace Burrow.Capacity;

public static partial class CapacityModule
{
    /// <summary>The container-size file; null before Initialize.</summary>
    public static ContainerSizeFile Set { get; private set; }

    private static void OpenSizes()
    {
        Set?.Dispose();
        Set = new ContainerSizeFile(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".containers.yml"));
    }
}

/// <summary>The sizes of the size file: the "chests" default and the sizes listed by prefab.</summary>
public sealed class ContainersModel
{
    public ContainersModel(ContainerSizeSpec? chests, IReadOnlyDictionary<string, ContainerSizeSpec> specs)
    {
        this.Chests = chests;
        this.Specs = specs;
    }

    public ContainerSizeSpec? Chests { get; }

    public IReadOnlyDictionary<string, ContainerSizeSpec> Specs { get; }
}

/// <summary>
/// The container-size file in the config folder: a YAML map of prefab name to size. Current is
/// the model last read; without a file it is the default. The file is checked every second, and a
/// change is read and applied to the scene on the game's thread, as the config file is.
/// </summary>
public sealed class ContainerSizeFile : IDisposable
{
    public const string DefaultChests = "wide";

    public static readonly string DefaultText =
        "# Burrow container sizes, one line each: prefab name: size.\n"
        + "# A size is wide, double, vanilla or WIDTHxROWS (for example 6x4).\n"
        + "# \"" + ContainerSizeDefaults.ChestsKey + "\" sizes every chest that can be built and is not listed by name.\n"
        + ContainerSizeDefaults.ChestsKey + ": " + DefaultChests + "\n";

    private readonly string path;
    private readonly FileWatcher watcher;

    public ContainerSizeFile(string path)
    {
        this.path = path;
        this.Read();
        this.watcher = new FileWatcher(path, 1000, this.Reload);
    }

    public ContainersModel Current { get; private set; }

    /// <summary>True while the file is missing or lists nothing but the default "chests" size.</summary>
    public bool IsDefault { get; private set; }

    /// <summary>The file's text as last read; null without a file.</summary>
    public string Text { get; private set; }

    public void Write(string text)
    {
        File.WriteAllText(this.path, text);
        this.Read();
    }

    public void Dispose() => this.watcher.Dispose();

    private void Reload() => Guard.Run("container sizes", () =>
    {
        this.Read();
        ContainerSizes.ApplyAll();
    });

    /// <summary>An entry that is no size is logged and skipped; a file that cannot be read keeps the sizes it had.</summary>
    private void Read()
    {
        this.watcher?.Seen();
        Dictionary<string, string> entries;
        try
        {
            this.Text = File.Exists(this.path) ? File.ReadAllText(this.path) : null;
            entries = new Deserializer().Deserialize<Dictionary<string, string>>(this.Text ?? DefaultText) ?? new Dictionary<string, string>();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError("Container sizes: " + this.path + " not read: " + exception.Message);
            return;
        }

        Dictionary<string, ContainerSizeSpec> specs = new Dictionary<string, ContainerSizeSpec>(StringComparer.OrdinalIgnoreCase);
        ContainerSizeSpec? chests = null;
        foreach (KeyValuePair<string, string> entry in entries)
        {
            if (!ContainerSizeSpec.TryParse(entry.Value, out ContainerSizeSpec spec, out string error))
            {
                Plugin.Log.LogWarning("Container sizes: " + entry.Key + " skipped: " + error);
            }
            else if (string.Equals(entry.Key, ContainerSizeDefaults.ChestsKey, StringComparison.OrdinalIgnoreCase))
            {
                chests = spec;
            }
            else
            {
                specs[entry.Key] = spec;
            }
        }

        this.IsDefault = entries.Count == 1 && entries.TryGetValue(ContainerSizeDefaults.ChestsKey, out string value)
            && string.Equals(value?.Trim(), DefaultChests, StringComparison.OrdinalIgnoreCase);
        this.Current = new ContainersModel(chests, specs);
    }
}
