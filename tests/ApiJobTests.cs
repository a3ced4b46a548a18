/*
 * Runs the stub server in-process once per test class through an xUnit class fixture, then drives
 * each job through a real ApiClient over HTTP. SignedIn performs the full sign-in, including the
 * code step when the account asks for it. Customer posts to the customer-only routes. The
 * fixture's in-memory state is shared by every test in the class, so accounts changed by one test
 * stay changed for the others.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace TelriLio.Technician;

/// <summary>The stand-in server, started once on a free loopback port for the tests.</summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Created at construction but not listening until InitializeAsync starts it. Port 0 lets the
    /// operating system choose a free port.
    /// </summary>
    public WebApplication App { get; } = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
    /// <summary>
    /// Read only after the start, when Urls holds the address with the port actually bound.
    /// </summary>
    public string Url => App.Urls.First();
    public Task InitializeAsync() => App.StartAsync();
    public Task DisposeAsync() => App.DisposeAsync().AsTask();
}

// Each job of the app, through its ApiClient as the windows call it. The access password is
// set on mfa@ only, so tech@ can reach support codes without unlocking.
public class ApiJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>
{
    private async Task<ApiClient> SignedIn(string email)
    {
        var api = new ApiClient(server.Url);
        var r = await api.LoginAsync(email, "password");
        // Only mfa@ asks for the code step, and the stub accepts 123456 there.
        if (r.MfaRequired) r = await api.VerifyMfaAsync(r.MfaToken!, "123456");
        // If sign-in failed, Token stays null, so later calls go out unauthenticated and throw
        // UnauthorizedAccessException.
        api.Token = r.Token;
        return api;
    }

    // The customer's side, which the app never calls.
    private async Task<JsonElement> Customer(string path)
    {
        using var http = new HttpClient();
        var response = await http.PostAsync(server.Url + path, null);
        // Throws on a failed status, so a broken customer step fails the test here rather than at
        // a later assertion.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task SignIn_GivesATokenOnlyForTheRightPassword()
    {
        var api = new ApiClient(server.Url);
        Assert.False(string.IsNullOrEmpty((await api.LoginAsync("tech@example.com", "password")).Token));
        var wrong = await api.LoginAsync("tech@example.com", "wrong");
        Assert.Null(wrong.Token);
        Assert.Equal("Incorrect email or password.", wrong.Error);
    }

    [Fact]
    public async Task CodeStep_GivesATokenOnlyForTheRightCode()
    {
        var api = new ApiClient(server.Url);
        var first = await api.LoginAsync("mfa@example.com", "password");
        Assert.True(first.MfaRequired);
        Assert.Null(first.Token);
        // A wrong code comes back as Error rather than an exception. It leaves the MFA token
        // waiting, so the retry that follows can still use it.
        Assert.Equal("Incorrect code.", (await api.VerifyMfaAsync(first.MfaToken!, "000000")).Error);
        Assert.False(string.IsNullOrEmpty((await api.VerifyMfaAsync(first.MfaToken!, "123456")).Token));
        // setup@ stops at the setup flag, with no token and no code step.
        Assert.True((await api.LoginAsync("setup@example.com", "password")).MfaSetupRequired);
    }

    [Fact]
    public async Task AccessPassword_FirstSetUnlocksAtOnceAndLaterChangesWaitForApproval()
    {
        var api = await SignedIn("mfa@example.com");
        var refused = await api.SetAccessPasswordAsync("wrong", "secret1");
        Assert.False(refused.Ok);
        Assert.Equal("Your account password is incorrect.", refused.Error);

        var first = await api.SetAccessPasswordAsync("password", "secret1");
        Assert.True(first.Ok);
        Assert.False(first.Pending);
        // The first set needs no approval, so the new password unlocks straight away and a
        // different one is refused.
        Assert.Equal(UnlockOutcome.WrongPin, await api.UnlockAsync("wrong1"));
        Assert.Equal(UnlockOutcome.Ok, await api.UnlockAsync("secret1"));

        // Once a password is set, a change is only held. AccessStatus then reports Pending, while
        // the old secret1 still unlocks.
        Assert.True((await api.SetAccessPasswordAsync("password", "secret2")).Pending);
        Assert.Equal(new AccessStatus(Configured: true, Pending: true), await api.AccessStatusAsync());
        Assert.Equal(UnlockOutcome.Ok, await api.UnlockAsync("secret1"));
        // Removal is held for approval just like a change.
        Assert.True((await api.RemoveAccessPasswordAsync("password")).Pending);
    }

    [Fact]
    public async Task Unlock_IsAnErrorWhenTheServerIsNotThere()
    {
        // Nothing is expected to listen on loopback port 1, so the send throws inside UnlockAsync
        // and comes back as Error.
        var api = new ApiClient("http://127.0.0.1:1") { Token = "any" };
        Assert.Equal(UnlockOutcome.Error, await api.UnlockAsync("secret1"));
    }

    [Fact]
    public async Task SupportCode_WaitsForTheCustomerThenGivesTheRoom()
    {
        // With no token the stub answers 401, which ApiClient raises as
        // UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new ApiClient(server.Url).SosConnectAsync("123456789"));
        var api = await SignedIn("tech@example.com");
        // tech@ has no access password, so the stub skips the unlock check and reaches the code
        // lookup. Its 404 text surfaces as ApiException.Body.
        var unknown = await Assert.ThrowsAsync<ApiException>(() => api.SosConnectAsync("000000000"));
        Assert.Equal("invalid or expired code", unknown.Body);

        var code = (await Customer("/api/sos/codes")).GetProperty("code").GetString()!;
        var request = await api.SosConnectAsync(code);
        Assert.Equal("pending", request.State);
        Assert.False(string.IsNullOrEmpty(request.RequestId));

        // Plays the customer's Allow. The request changes state on the server, and the technician
        // sees it only on the next status poll.
        await Customer($"/api/sos/requests/{request.RequestId}/allow");
        var approved = await api.SosConnectStatusAsync(code, request.RequestId!);
        Assert.Equal("approved", approved.State);
        Assert.False(string.IsNullOrEmpty(approved.Room));
        Assert.False(string.IsNullOrEmpty(approved.JoinToken));
    }

    [Fact]
    public async Task Devices_ComeWithTheirStatuses()
    {
        var devices = await (await SignedIn("tech@example.com")).DevicesAsync();
        // The expected order follows the stub's device array.
        Assert.Equal(["online", "in-session", "offline"], devices.Select(d => d.Status));
    }
}
