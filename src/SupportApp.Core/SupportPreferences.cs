/*
 * Loads and saves the two support switches as JSON.
 */
using System.Text.Json;

namespace SupportApp.Core;

public sealed record SupportPreferences(bool EnableSsh = false, bool Persistent = false)
{
    public static SupportPreferences Load(string path)
    {
        // A missing, unreadable or malformed file, or a JSON null, gives both switches off.
        try { return JsonSerializer.Deserialize<SupportPreferences>(File.ReadAllText(path)) ?? new(false, false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return new(false, false); }
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The text is written to a uniquely named temporary sibling and moved over the target. The
        // finally block removes the temporary file if the move failed.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(this)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
