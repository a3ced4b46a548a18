namespace TelriLio.Technician;

// The server's JSON answers, read with web defaults (camelCase names).

public record UserInfo(string Email, string? Name);

/// <summary>A refused sign-in or a wrong code comes back here with Error set, not as a failed answer.</summary>
public record LoginResult(
    string? Token, UserInfo? User, bool MfaRequired, string? MfaToken, bool MfaSetupRequired, string? Error);

public record AccessStatus(bool Configured, bool Pending);

public record AccessChangeResult(bool Ok, bool Pending, string? Error);

/// <summary>State is pending, approved, denied or expired; Room and JoinToken come once approved.</summary>
public record SosConnectResult(string State, string? RequestId, string? Room, string? JoinToken);

/// <summary>Status is online, in-session or offline.</summary>
public record Device(string Id, string Name, string Status, string? Os);
