/*
 * Holds the window size, the current view and list-layout choices, each with a default. Load reads
 * them back from JSON, and Save writes them after raising the window size to a minimum.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RenteMex.Vault;

// Persisted UI state, stored as ui.json under the vault root.
public sealed class UiPrefs
{
    public int WindowWidth { get; set; } = 1360;
    public int WindowHeight { get; set; } = 860;
    public string Space { get; set; } = "mail";
    public string AccountId { get; set; } = "";
    public string Folder { get; set; } = "inbox";
    public string Arrange { get; set; } = "date";
    public bool ReadingPane { get; set; } = true;
    public string CalendarView { get; set; } = "month";
    public bool ReverseSort { get; set; }
    public bool TightSpacing { get; set; }
    public bool FocusedInbox { get; set; }

    public static string DefaultPath => Path.Combine(VaultStore.RootPath, "ui.json");

    public static UiPrefs Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (!File.Exists(path))
            {
                return new UiPrefs();
            }

            // A missing, unreadable or invalid file, or a JSON null, gives defaults instead of an
            // error. Properties absent from the file keep their initializers.
            return JsonSerializer.Deserialize<UiPrefs>(File.ReadAllText(path), Json) ?? new UiPrefs();
        }
        catch
        {
            return new UiPrefs();
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        // Creates the folder if needed. Unlike in Load, I/O errors here and below are not caught.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Never persist a window smaller than 900x640.
        WindowWidth = Math.Max(900, WindowWidth);
        // The clamp changes this instance too: a width of 800 is both stored and kept as 900.
        WindowHeight = Math.Max(640, WindowHeight);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };
}
