/*
 * Holds compile-time constants for the plugin's identifier, display name and version.
 */
namespace SpawnMenu;

internal static class PluginMetadata
{
    public const string Guid = "RalreRa.com.SpawnMenu";
    public const string Name = "Spawn Menu";
    public const string Version = "2.0.1";
}
