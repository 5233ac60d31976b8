using System.Text.Json;

namespace ZalnoLin.EditorCore;

/// <summary>
/// Keeps the session as one JSON file in the user's local application data folder.
/// </summary>
public static class EditorSessionStore
{
    /// <summary>Serializes writers, so a background save and a closing save never interleave.</summary>
    private static readonly object WriteLock = new();

    /// <summary>Read on each call, so the folder follows the environment of the moment.</summary>
    private static string SessionPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "ZalnoLin", "session.json");

    /// <summary>The saved session, or null when there is none or it can't be read.</summary>
    public static EditorSessionSnapshot? Load()
    {
        try
        {
            if (!File.Exists(SessionPath)) return null;
            var snapshot = JsonSerializer.Deserialize<EditorSessionSnapshot>(File.ReadAllText(SessionPath));
            // A file without a tab list is treated as no session.
            return snapshot?.Documents is null ? null : snapshot;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Deletes the saved session; a missing file is not an error.</summary>
    public static void Clear()
    {
        lock (WriteLock)
        {
            try { File.Delete(SessionPath); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Builds the snapshot and saves it on a worker thread.</summary>
    public static Task<bool> SaveAsync(Func<EditorSessionSnapshot> snapshotFactory) =>
        Task.Run(() => Save(snapshotFactory()));

    /// <summary>
    /// Writes the session; false when it could not be written. The file is written beside the old
    /// one and then moved over it, so a failed write leaves the previous session intact.
    /// </summary>
    public static bool Save(EditorSessionSnapshot snapshot)
    {
        var path = SessionPath;
        var json = JsonSerializer.Serialize(snapshot);
        lock (WriteLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temporary = path + ".tmp";
                File.WriteAllText(temporary, json);
                File.Move(temporary, path, overwrite: true);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
