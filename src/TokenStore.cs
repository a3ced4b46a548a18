using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelriLio.Technician;

/// <summary>Persists the session token for the desktop app, encrypted for the current user.</summary>
public static class TokenStore
{
    private static string FilePath()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelriLio");
        // CreateDirectory does nothing if the folder already exists, so every call can use it.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "session.bin");
    }

    public static void Save(string token)
    {
        // CurrentUser scope means only the same Windows user can decrypt the file, and null
        // entropy adds no extra secret.
        var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath(), protectedData);
    }

    public static string? Load()
    {
        try
        {
            var path = FilePath();
            // A missing file, an unreadable file or a failed decryption all return null, which
            // means not signed in.
            if (!File.Exists(path)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public static void Clear()
    {
        try
        {
            var path = FilePath();
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* ignore */ }
    }
}
