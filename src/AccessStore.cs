namespace TelriLio.Technician;

/// <summary>
/// The access password remembered on this device ("Remember on this device"), encrypted for the
/// current Windows user beside the saved token.
/// </summary>
public static class AccessStore
{
    private const string FileName = "access.bin";

    public static void Save(string accessPassword) => TokenStore.Save(accessPassword, FileName);

    public static string? Load() => TokenStore.Load(FileName);

    public static void Clear() => TokenStore.Clear(FileName);
}
