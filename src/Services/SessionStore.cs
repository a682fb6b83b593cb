/*
 * Reads, writes and deletes the saved session token in a single file under AppPrefs.Dir. Every
 * failure is logged, not thrown, and a failed read counts as no session.
 */
namespace ZalmeRa.App.Services;

/// <summary>
/// The saved session token: a file beside prefs.json that only its owner can read.
/// </summary>
public static class SessionStore
{
    private static readonly string TokenPath = Path.Combine(AppPrefs.Dir, "session");

    public static string? GetToken()
    {
        try
        {
            var token = File.Exists(TokenPath) ? File.ReadAllText(TokenPath).Trim() : "";
            // An empty or whitespace-only file also counts as no session.
            return token.Length > 0 ? token : null;
        }
        catch (Exception ex)
        {
            Logger.Warn("SessionStore: unreadable session: " + ex.Message);
            return null;
        }
    }

    public static void SaveToken(string token)
    {
        try
        {
            Directory.CreateDirectory(AppPrefs.Dir);
            // The file is created empty and narrowed to owner read and write before the token is
            // written, so the token never lands in a file with wider permissions.
            using (File.Create(TokenPath)) { }
            File.SetUnixFileMode(TokenPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllText(TokenPath, token);
        }
        catch (Exception ex)
        {
            Logger.Error("SessionStore: failed to save the session", ex);
        }
    }

    public static void Clear()
    {
        try { File.Delete(TokenPath); }
        catch (Exception ex) { Logger.Warn("SessionStore: failed to clear the session: " + ex.Message); }
    }
}
