/*
 * Holds the optional Browsable and ReadOnly flags that are passed as tags when config entries are
 * bound.
 */
namespace Burrow;

internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public bool? ReadOnly;
}
