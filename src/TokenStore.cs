/*
 * Keeps a string in a file under local app data, encrypted with DPAPI for the current Windows
 * user, and reads or deletes it again; FilePath creates the folder on every call.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelriLio.Technician;

/// <summary>Persists the session token for the desktop app, encrypted for the current user.</summary>
public static class TokenStore
{
    private static string FilePath(string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelriLio");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }

    // The file name lets AccessStore keep the access password the same way.
    public static void Save(string token, string fileName = "session.bin")
    {
        // No extra entropy is used, so any process running as the same user can decrypt the file.
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath(fileName), protectedData);
    }

    public static string? Load(string fileName = "session.bin")
    {
        try
        {
            var path = FilePath(fileName);
            // A missing file, an unreadable file, or data encrypted for another user all return
            // null.
            if (!File.Exists(path)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public static void Clear(string fileName = "session.bin")
    {
        try
        {
            var path = FilePath(fileName);
            // Deletion errors are swallowed, so Clear never throws.
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* ignore */ }
    }
}
