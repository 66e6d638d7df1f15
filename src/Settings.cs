/*
 * Holds the user's preferences as a JSON file with snake_case names in the roaming application
 * data folder. Shared loads them once and caches the result. Load gives a blank device id a new
 * value and swaps the local base URL for the default. It writes defaults when the file is missing.
 * Save writes through a temporary file and then raises Changed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wing;

public sealed class Settings
{
    public const string DefaultBaseUrl = "https://api.overlay.example";
    public const string LocalBaseUrl = "http://127.0.0.1:8787";
    public const string UpgradeUrl = "https://overlay.example/#get";

    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wing");
    public static readonly string FilePath = Path.Combine(Dir, "settings.json");

    /// <summary>
    /// Never-ignore keeps default and null values in the file. Named floating literals let the NaN
    /// position defaults round-trip as strings, which plain JSON numbers can't hold.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    static readonly object Gate = new();
    static Settings? _shared;
    /// <summary>Set on the defaults that stand in for a file that is there but couldn't be read.</summary>
    bool _unread;

    public static Settings Shared
    {
        get
        {
            // Gate makes concurrent first callers share a single Load, and everyone then reads and
            // changes the same instance.
            lock (Gate) return _shared ??= Load();
        }
    }

    [JsonPropertyName("base_url")] public string BaseUrl { get; set; } = DefaultBaseUrl;

    /// <summary>
    /// The initializer gives each new object a lowercase hyphenated GUID, and a device_id read from
    /// the file overwrites it.
    /// </summary>
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = Guid.NewGuid().ToString("D").ToLowerInvariant();

    [JsonPropertyName("bubble_on")] public bool BubbleOn { get; set; } = true;
    [JsonPropertyName("ambient_on")] public bool AmbientOn { get; set; } = true;
    [JsonPropertyName("ambient_all_apps")] public bool AmbientAllApps { get; set; }
    [JsonPropertyName("trail_on")] public bool TrailOn { get; set; } = true;
    [JsonPropertyName("hide_from_capture")] public bool HideFromCapture { get; set; } = true;
    [JsonPropertyName("picture_on_ask")] public bool PictureOnAsk { get; set; } = true;
    [JsonPropertyName("read_aloud")] public bool ReadAloud { get; set; }
    [JsonPropertyName("pocket_keys")] public bool PocketKeys { get; set; } = true;
    [JsonPropertyName("ocr_fallback")] public bool OcrFallback { get; set; } = true;
    [JsonPropertyName("source")] public string Source { get; set; } = "windows_overlay";
    [JsonPropertyName("intent")] public string Intent { get; set; } = "";
    [JsonPropertyName("onboarding_done")] public bool OnboardingDone { get; set; }
    [JsonPropertyName("ambient_intro_shown")] public bool AmbientIntroShown { get; set; }
    [JsonPropertyName("signed_out")] public bool SignedOut { get; set; }
    [JsonPropertyName("orb_x")] public double OrbX { get; set; } = double.NaN;
    [JsonPropertyName("orb_y")] public double OrbY { get; set; } = double.NaN;
    [JsonPropertyName("bar_x")] public double BarX { get; set; } = double.NaN;
    [JsonPropertyName("bar_top")] public double BarTop { get; set; } = double.NaN;
    [JsonPropertyName("bar_width")] public double BarWidth { get; set; } = double.NaN;
    [JsonPropertyName("start_with_windows")] public bool StartWithWindows { get; set; } = true;
    [JsonPropertyName("watch_apps")] public Dictionary<string, bool> WatchApps { get; set; } = new();
    [JsonPropertyName("card_offsets")] public Dictionary<string, double[]> CardOffsets { get; set; } = new();

    [JsonIgnore]
    public string BaseUrlClean
    {
        get
        {
            // Spaces and trailing slashes are stripped, so a value padded with spaces and ending
            // in "/" comes back bare. Null or blank falls back to DefaultBaseUrl.
            var u = (BaseUrl ?? "").Trim();
            if (u.Length == 0) u = DefaultBaseUrl;
            return u.TrimEnd('/');
        }
    }

    [JsonIgnore]
    public string? IntentOrNull => string.IsNullOrWhiteSpace(Intent) ? null : Intent;

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Malformed JSON throws into the catch. A file holding only null gives null and
                // falls through to the defaults.
                var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json);
                if (loaded != null)
                {
                    if (string.IsNullOrWhiteSpace(loaded.DeviceId))
                        loaded.DeviceId = Guid.NewGuid().ToString("D").ToLowerInvariant();
                    // Trimming first means a saved local address with a trailing slash is reset
                    // too. The change stays in memory until the next Save.
                    if (loaded.BaseUrl?.Trim().TrimEnd('/') == LocalBaseUrl)
                        loaded.BaseUrl = DefaultBaseUrl;
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("settings load: " + ex.Message);
            // A file that is there but can't be read now is left as it is: the defaults stand in
            // for it, and no save of theirs is written over it.
            if (File.Exists(FilePath)) return new Settings { _unread = true };
        }
        // A missing file, or one that holds only null, is written with defaults.
        var fresh = new Settings();
        // A failed save is only logged inside Save, so Load still returns these defaults.
        fresh.Save();
        return fresh;
    }

    public event Action? Changed;

    public void Save()
    {
        try
        {
            if (_unread) throw new IOException(FilePath + " couldn't be read, so it is left as it is");
            Directory.CreateDirectory(Dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            // Because the temporary file is moved over the real one only after it is fully
            // written, a failed write leaves the previous settings intact.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Write("settings save: " + ex.Message);
        }
        // Raised after every call, whether or not the file was written.
        Changed?.Invoke();
    }
}
