/*
 * Keeps an ordered, observable list of text and file slips, stores it as JSON under Settings.Dir,
 * and hands slips out oldest first. Each Keep, PopNext, Remove and Clear ends in Renumber, which
 * numbers the slips, saves, and raises change notices for the derived counts and flags the view
 * binds to. Load rebuilds the list from disk, dropping entries whose files are gone and texts
 * older than TextLifetime. Apply and UndoRefine swap slip text in place and keep a single level of
 * undo in _undo. The rewrite UI state (note, tip, open and busy flags) also lives here as
 * notifying properties.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using Wing.Card;

namespace Wing.Pocket;

/// <summary>A pocket: an ordered list of slips (text or files) with
/// first-in/first-out paste-next.</summary>
public sealed class PocketModel : Notifier
{
    /// <summary>Past this many slips the list stops growing and scrolls.</summary>
    public const int ScrollAfter = 7;

    /// <summary>
    /// Order is paste order: index 0 is the next slip PopNext returns, and each slip's Number is
    /// its 1-based position as set by Renumber.
    /// </summary>
    public ObservableCollection<PocketSlip> Slips { get; } = new();

    public static readonly string FilePath = Path.Combine(Settings.Dir, "pocket.json");

    /// <summary>
    /// Only text slips expire; a file slip survives a load as long as at least one of its files
    /// still exists.
    /// </summary>
    public static readonly TimeSpan TextLifetime = TimeSpan.FromHours(24);

    // When each text slip was kept; a text older than TextLifetime is
    // dropped on the next load.
    private readonly Dictionary<Guid, DateTime> _at = new();

    // — on disk ——————————————————————————————————————————————————————————
    private bool _loading;

    /// <summary>
    /// The JSON shape of one slip. Save fills Text for text slips and Files for file slips, never
    /// both.
    /// </summary>
    private sealed class Stored
    {
        [JsonPropertyName("id")] public Guid Id { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
        [JsonPropertyName("files")] public List<string>? Files { get; set; }
        [JsonPropertyName("from")] public string? From { get; set; }
        [JsonPropertyName("paper")] public int Paper { get; set; }   // old, ignored
        /// <summary>
        /// Older files may lack this; Load then treats the text as kept just now, so it gets a
        /// fresh lifetime.
        /// </summary>
        [JsonPropertyName("at")] public DateTime? At { get; set; }
    }

    public void Load()
    {
        try
        {
            // No file means an empty pocket, not an error.
            if (!File.Exists(FilePath)) return;
            // A JSON literal null deserializes to null and becomes an empty list. Slips is not
            // cleared first, so entries are appended to whatever is already there.
            List<Stored> stored = JsonSerializer.Deserialize<List<Stored>>(File.ReadAllText(FilePath)) ?? new();
            _loading = true;
            foreach (Stored s in stored)
            {
                // A file slip keeps only the paths still on disk and is dropped if none remain;
                // its text and thumbnail are rebuilt from the surviving files.
                if (s.Files is { Count: > 0 } paths)
                {
                    List<string> real = paths.Where(File.Exists).ToList();
                    if (real.Count == 0) continue;
                    Slips.Add(new PocketSlip(s.Id)
                    {
                        Text = string.Join(", ", real.Select(Path.GetFileName)),
                        Files = real,
                        From = s.From,
                        Thumb = Thumbnail(real[0]),
                    });
                }
                else if (!string.IsNullOrEmpty(s.Text))
                {
                    // Example: a text stamped 25 hours ago gives 25h > 24h and is skipped.
                    DateTime at = s.At ?? DateTime.UtcNow;
                    if (DateTime.UtcNow - at > TextLifetime) continue;   // a day is a day
                    // The original stamp is kept so a later save does not restart the text's
                    // clock.
                    _at[s.Id] = at;
                    Slips.Add(new PocketSlip(s.Id) { Text = s.Text, From = s.From });
                }
            }
            // _loading is cleared before Renumber, so the save inside Renumber writes the pruned
            // list back.
            _loading = false;
            Renumber();
            if (stored.Count != Slips.Count) Save();
        }
        catch (Exception e) { _loading = false; Log.Write("pocket load: " + e.Message); }
    }

    /// <summary>
    /// Failures are logged, never thrown, so a bad disk write cannot break keeping or pasting.
    /// </summary>
    private void Save()
    {
        // Save does nothing while _loading is set.
        if (_loading) return;
        try
        {
            // An empty pocket removes the file rather than writing an empty array.
            if (Slips.Count == 0)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            // A slip with no stamp yet (a new text, or any file slip) is stamped with the current
            // time here, and that stamp is remembered so later saves reuse it.
            List<Stored> all = Slips.Select(s => new Stored
            {
                Id = s.Id,
                Text = s.IsText ? s.Text : null,
                Files = s.IsText ? null : s.Files,
                From = s.From,
                At = _at.TryGetValue(s.Id, out DateTime t) ? t : _at[s.Id] = DateTime.UtcNow,
            }).ToList();
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (Exception e) { Log.Write("pocket save: " + e.Message); }
    }

    // — "Change any slip": a rewrite the user asks for in their own words ———
    private string _note = "";
    public string Note
    {
        get => _note;
        // HasNote is raised alongside Note so bindings on either refresh together.
        set { if (Set(ref _note, value)) Raise(nameof(HasNote)); }
    }

    /// <summary>True when the note holds any text.</summary>
    public bool HasNote => !string.IsNullOrEmpty(Note);

    private string _tip = "";
    public string Tip { get => _tip; set => Set(ref _tip, value); }

    private bool _refineOpen;
    public bool RefineOpen
    {
        get => _refineOpen;
        // Both ShowRefineLink and ShowRefining read RefineOpen, so both are re-raised with it.
        set { if (Set(ref _refineOpen, value)) { Raise(nameof(ShowRefineLink)); Raise(nameof(ShowRefining)); } }
    }

    private string _refineText = "";
    public string RefineText { get => _refineText; set => Set(ref _refineText, value); }

    private bool _refining;
    public bool Refining
    {
        get => _refining;
        set
        {
            if (Set(ref _refining, value))
            {
                // RefiningText is raised too so its wording matches the current text count while
                // busy.
                Raise(nameof(ShowRefineLink)); Raise(nameof(ShowRefining)); Raise(nameof(RefiningText));
            }
        }
    }
    /// <summary>
    /// Progress is shown only while the rewrite box is closed.
    /// </summary>
    public bool ShowRefining => Refining && !RefineOpen;
    /// <summary>
    /// Example: TextCount 3 gives "Rewriting all 3…"; exactly one gives the singular wording.
    /// </summary>
    public string RefiningText => TextCount == 1 ? "Rewriting it…" : $"Rewriting all {TextCount}…";
    public string RefinePlaceholder => TextCount == 1
        ? "Shorter, warmer, fix typos…"
        : $"Change all {TextCount}: shorter, fix typos…";

    /// <summary>The text each changed slip had before the last rewrite, so
    /// Undo can put it back. Null once undone or when nothing changed.</summary>
    private Dictionary<Guid, string>? _undo;
    public bool CanUndo => _undo != null;

    /// <summary>
    /// Starting height of 420 until a caller sets another.
    /// </summary>
    private double _listHeight = 420;
    /// <summary>How tall the slip list is allowed to be.</summary>
    public double ListHeight
    {
        get => _listHeight;
        set => Set(ref _listHeight, value);
    }

    /// <summary>
    /// Example: 7 slips do not scroll, 8 do.
    /// </summary>
    public bool Scrolls => Slips.Count > ScrollAfter;

    public bool IsEmpty => Slips.Count == 0;
    public int Count => Slips.Count;
    /// <summary>
    /// Recounted on every read by walking all slips.
    /// </summary>
    public int TextCount => Slips.Count(s => s.IsText);
    public bool ShowPasteAll => Slips.Count > 1;
    /// <summary>
    /// True whenever there is at least one slip, the same condition as !IsEmpty.
    /// </summary>
    public bool ShowEmpty => Slips.Count > 0;
    public bool ShowRefineLink => TextCount > 0 && !Refining && !RefineOpen;

    /// <summary>
    /// Any count other than 1, including 0, gets the two-step wording.
    /// </summary>
    public string Hint => Count == 1 ? "Ctrl+Shift+V pastes it" : "Ctrl+Shift+V pastes 1, then 2";

    // — slips ————————————————————————————————————————————————————————————
    /// <summary>Keep copied text. A text equal to the last one kept (a
    /// re-copy) is ignored. Returns the slip, and whether it was new.</summary>
    public PocketSlip? Keep(string text, string? from, out bool added)
    {
        added = false;
        // A null text is treated as empty; surrounding whitespace is trimmed before comparing and
        // storing.
        string t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        // Only the last slip is compared: copying A, A keeps one slip, but A, B, A keeps three.
        // The existing slip is returned with added false.
        if (Slips.Count > 0 && Slips[^1].IsText && Slips[^1].Text == t) return Slips[^1];
        var slip = new PocketSlip { Text = t, From = from };
        Slips.Add(slip);
        added = true;
        Renumber();
        return slip;
    }

    /// <summary>Keep copied files — one slip per paste. A re-paste of the
    /// same set is ignored, like text.</summary>
    public PocketSlip? Keep(IEnumerable<string> files, string? from, out bool added)
    {
        added = false;
        // Blank entries are removed before comparing, so a list of only blanks keeps nothing.
        var list = files.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
        if (list.Count == 0) return null;
        // SequenceEqual is order-sensitive, so the same files in a different order make a new
        // slip.
        if (Slips.Count > 0 && !Slips[^1].IsText && Slips[^1].Files.SequenceEqual(list))
            return Slips[^1];
        var slip = new PocketSlip
        {
            Text = string.Join(", ", list.Select(Path.GetFileName)),
            Files = list,
            From = from,
            Thumb = Thumbnail(list[0]),
        };
        Slips.Add(slip);
        added = true;
        Renumber();
        return slip;
    }

    /// <summary>First in, first out.</summary>
    public PocketSlip? PopNext()
    {
        // The returned slip is removed from the list; Renumber then shifts every remaining number
        // down by one and saves.
        if (Slips.Count == 0) return null;
        PocketSlip slip = Slips[0];
        Slips.RemoveAt(0);
        Renumber();
        return slip;
    }

    public void Remove(PocketSlip slip)
    {
        Slips.Remove(slip);
        // The removed slip's undo entry goes too; if that leaves nothing to undo, undo is switched
        // off.
        _undo?.Remove(slip.Id);
        if (_undo is { Count: 0 }) { _undo = null; Raise(nameof(CanUndo)); }
        Renumber();
    }

    public void Clear()
    {
        Slips.Clear();
        // Clearing also discards undo, since none of its slips remain.
        _undo = null;
        Raise(nameof(CanUndo));
        Renumber();
    }

    /// <summary>All text slips joined with a blank line — Paste all.</summary>
    public string JoinedText =>
        string.Join("\r\n\r\n", Slips.Where(s => s.IsText).Select(s => s.Text.Replace("\r\n", "\n").Replace("\n", "\r\n")));

    /// <summary>
    /// Flattens every slip's Files in slip order.
    /// </summary>
    public List<string> AllFiles => Slips.SelectMany(s => s.Files).ToList();

    // — rewriting ————————————————————————————————————————————————————————
    /// <summary>Put the rewritten text back — remembering what it replaced,
    /// so Undo can take it. Only slips whose text actually changed count.</summary>
    public void Apply(Dictionary<Guid, string> refined)
    {
        var undo = new Dictionary<Guid, string>();
        foreach (PocketSlip slip in Slips)
        {
            // Only text slips present in refined whose text actually differs are changed and
            // remembered.
            if (!slip.IsText || !refined.TryGetValue(slip.Id, out string? text) || text == slip.Text) continue;
            undo[slip.Id] = slip.Text;
            slip.Text = text;
        }
        // A rewrite that changes nothing also clears any earlier undo.
        _undo = undo.Count > 0 ? undo : null;
        Raise(nameof(CanUndo));
        // Saved here because editing text does not pass through Renumber.
        Save();
    }

    public void UndoRefine()
    {
        if (_undo is null) return;
        // Slips removed since the rewrite were already pruned from _undo by Remove, so only slips
        // still listed are restored.
        foreach (PocketSlip slip in Slips)
            if (_undo.TryGetValue(slip.Id, out string? prev)) slip.Text = prev;
        _undo = null;
        Raise(nameof(CanUndo));
        Save();
    }

    public void DropUndo()
    {
        // Only forgets the undo; slip text is untouched, so nothing needs saving.
        _undo = null;
        Raise(nameof(CanUndo));
    }

    private void Renumber()
    {
        // Example: after popping the first of three slips, the remaining two become 1 and 2.
        for (int i = 0; i < Slips.Count; i++) Slips[i].Number = i + 1;
        // Every list change is persisted here, then each derived property is re-raised.
        Save();
        Raise(nameof(IsEmpty));
        Raise(nameof(Count));
        Raise(nameof(TextCount));
        Raise(nameof(Scrolls));
        Raise(nameof(ShowPasteAll));
        Raise(nameof(ShowEmpty));
        Raise(nameof(ShowRefineLink));
        Raise(nameof(Hint));
        Raise(nameof(RefiningText));
        Raise(nameof(RefinePlaceholder));
    }

    private static ImageSource? Thumbnail(string path)
    {
        try
        {
            // Compared in lower case, so ".PNG" counts; other types get no thumbnail.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is not (".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".tiff" or ".tif"))
                return null;
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole image during EndInit, so the file is not held open
            // afterwards.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decoding at 72 pixels wide keeps memory small; with only the width set, WPF keeps
            // the aspect ratio.
            img.DecodePixelWidth = 72;
            img.UriSource = new Uri(path);
            img.EndInit();
            // Freezing makes the bitmap read-only so it can be used from threads other than the
            // one that made it.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
