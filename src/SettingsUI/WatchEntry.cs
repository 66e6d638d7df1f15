/*
 * Holds a key, a display name and a switchable on flag.
 */
namespace Wing.SettingsUI;

public sealed class WatchEntry
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public bool On { get; set; }
}
