// A plain stand-in for the TelriLio server, which can't be had here: sign-in with the code step,
// the access password, support codes, devices and a small page in place of the remote viewer.
// State lives in memory; each start begins afresh.
using System.Security.Cryptography;

namespace TelriLio.Technician;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.Create(args);
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase)
        {
            ["tech@example.com"] = new("tech@example.com", "password"),
            ["mfa@example.com"] = new("mfa@example.com", "password") { Mfa = true },
            ["setup@example.com"] = new("setup@example.com", "password") { MfaSetup = true },
        };
        var sessions = new Dictionary<string, Session>();    // token → signed-in technician
        var mfaWaiting = new Dictionary<string, Account>();  // mfaToken → account awaiting its code
        var approvals = new Dictionary<string, Approval>();  // approval id → held change
        var codes = new HashSet<string>();                   // codes on customers' screens
        var requests = new Dictionary<string, SosRequest>();
        var devices = new[]
        {
            new { id = "dev-frontdesk", name = "Front desk PC", status = "online", os = "Windows 11 Pro" },
            new { id = "dev-warehouse", name = "Warehouse laptop", status = "in-session", os = "Windows 10 Pro" },
            new { id = "dev-studio", name = "Design studio Mac", status = "offline", os = "macOS 15" },
        };

        // One request at a time, so the plain collections above need no locks.
        var gate = new SemaphoreSlim(1);
        app.Use(async (ctx, next) =>
        {
            await gate.WaitAsync();
            try { await next(ctx); }
            finally { gate.Release(); }
        });

        // The technician's routes need a known token; sign-in, the customer's side and the
        // emailed approval link don't.
        Session? Auth(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && sessions.TryGetValue(header[7..], out var s) ? s : null;
        }

        IResult SignIn(Account a)
        {
            var token = NewId();
            sessions[token] = new Session(a);
            return Results.Ok(new { token, user = new { email = a.Email } });
        }

        app.MapPost("/api/auth/login", (LoginBody b) =>
        {
            if (!accounts.TryGetValue(b.Email ?? "", out var a) || a.Password != b.Password)
                return Results.Ok(new { error = "Incorrect email or password." });
            if (a.MfaSetup) return Results.Ok(new { mfaSetupRequired = true });
            if (!a.Mfa) return SignIn(a);
            var mfaToken = NewId();
            mfaWaiting[mfaToken] = a;
            return Results.Ok(new { mfaRequired = true, mfaToken });
        });

        app.MapPost("/api/auth/mfa", (MfaBody b) =>
        {
            if (!mfaWaiting.TryGetValue(b.MfaToken ?? "", out var a) || b.Code != "123456")
                return Results.Ok(new { error = "Incorrect code." });
            mfaWaiting.Remove(b.MfaToken!);
            return SignIn(a);
        });

        app.MapGet("/api/access-password", (HttpContext ctx) => Auth(ctx) is { } s
            ? Results.Ok(new
            {
                configured = s.Account.AccessPassword is not null,
                pending = approvals.Values.Any(p => p.Account == s.Account),
            })
            : Results.Unauthorized());

        // The first set takes effect at once; a change or removal of a set one waits for approval.
        IResult Change(HttpContext ctx, string? accountPassword, string? next)
        {
            if (Auth(ctx) is not { } s) return Results.Unauthorized();
            var a = s.Account;
            if (accountPassword != a.Password)
                return Results.Ok(new { ok = false, pending = false, error = "Your account password is incorrect." });
            if (a.AccessPassword is null)
            {
                a.AccessPassword = next;
                return Results.Ok(new { ok = true, pending = false });
            }
            var id = NewId();
            approvals[id] = new Approval(a, next);
            // Stands in for the email to the account owner.
            Console.WriteLine($"Approve the access password change of {a.Email}: " +
                $"{ctx.Request.Scheme}://{ctx.Request.Host}/api/access-password/approve/{id}");
            return Results.Ok(new { ok = true, pending = true });
        }

        app.MapPost("/api/access-password", (HttpContext ctx, AccessBody b) => Change(ctx, b.AccountPassword, b.AccessPassword));
        app.MapPost("/api/access-password/remove", (HttpContext ctx, AccessBody b) => Change(ctx, b.AccountPassword, null));

        app.MapGet("/api/access-password/approve/{id}", (string id) =>
        {
            if (!approvals.Remove(id, out var p)) return Results.NotFound();
            p.Account.AccessPassword = p.Next;
            return Results.Text("Approved.");
        });

        app.MapPost("/api/access-password/unlock", (HttpContext ctx, AccessBody b) =>
        {
            if (Auth(ctx) is not { } s) return Results.Unauthorized();
            var ok = s.Account.AccessPassword is null || s.Account.AccessPassword == b.AccessPassword;
            if (ok) s.Unlocked = true;
            return Results.Ok(new { ok });
        });

        IResult InvalidCode() => Results.Text("invalid or expired code", statusCode: 404);
        object Answer(SosRequest r) => new { state = r.State, requestId = r.Id, room = r.Room, joinToken = r.JoinToken };

        app.MapPost("/api/sos/connect", (HttpContext ctx, SosBody b) =>
        {
            if (Auth(ctx) is not { } s) return Results.Unauthorized();
            if (s.Account.AccessPassword is not null && !s.Unlocked)
                return Results.Text("enter your access password first", statusCode: 403);
            if (!codes.Contains(b.Code ?? "")) return InvalidCode();
            var r = new SosRequest(NewId(), b.Code!);
            requests[r.Id] = r;
            // Stands in for the Allow / Deny prompt on the customer's screen.
            Console.WriteLine($"Access request {r.Id} for code {r.Code}: " +
                $"POST {ctx.Request.Scheme}://{ctx.Request.Host}/api/sos/requests/{r.Id}/allow (or /deny)");
            return Results.Ok(Answer(r));
        });

        app.MapPost("/api/sos/status", (HttpContext ctx, SosBody b) =>
        {
            if (Auth(ctx) is null) return Results.Unauthorized();
            return requests.TryGetValue(b.RequestId ?? "", out var r) && r.Code == b.Code
                ? Results.Ok(Answer(r)) : InvalidCode();
        });

        // The customer's side: the code on their screen, and their answer to a request.
        app.MapPost("/api/sos/codes", () =>
        {
            var code = RandomNumberGenerator.GetInt32(1_000_000_000).ToString("D9");
            codes.Add(code);
            return Results.Ok(new { code });
        });

        IResult Decide(string id, bool allow)
        {
            if (!requests.TryGetValue(id, out var r)) return Results.NotFound();
            r.State = allow ? "approved" : "denied";
            if (allow) (r.Room, r.JoinToken) = (NewId(), NewId());
            return Results.Ok(Answer(r));
        }

        app.MapPost("/api/sos/requests/{id}/allow", (string id) => Decide(id, true));
        app.MapPost("/api/sos/requests/{id}/deny", (string id) => Decide(id, false));

        app.MapGet("/api/devices", (HttpContext ctx) => Auth(ctx) is null ? Results.Unauthorized() : Results.Ok(devices));

        app.MapGet("/session/{room}", () => Results.Content(ViewerPage, "text/html"));

        return app;
    }

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private sealed class Account(string email, string password)
    {
        public string Email { get; } = email;
        public string Password { get; } = password;
        public bool Mfa { get; init; }
        public bool MfaSetup { get; init; }
        public string? AccessPassword { get; set; }
    }

    private sealed class Session(Account account)
    {
        public Account Account { get; } = account;
        public bool Unlocked { get; set; }
    }

    private sealed record Approval(Account Account, string? Next);

    private sealed class SosRequest(string id, string code)
    {
        public string Id { get; } = id;
        public string Code { get; } = code;
        public string State { get; set; } = "pending";
        public string? Room { get; set; }
        public string? JoinToken { get; set; }
    }

    private sealed record LoginBody(string? Email, string? Password);
    private sealed record MfaBody(string? MfaToken, string? Code);
    private sealed record AccessBody(string? AccountPassword, string? AccessPassword);
    private sealed record SosBody(string? Code, string? RequestId);

    // Stands in for the remote viewer inside SessionWindow: it speaks the same messages through
    // window.chrome.webview and shows each command from the native bar.
    private const string ViewerPage = """
        <!doctype html>
        <html><head><meta charset="utf-8"><title>Remote viewer (stand-in)</title></head>
        <body style="font-family: sans-serif; margin: 24px">
        <h2>Remote viewer stand-in</h2>
        <p>Room: <b id="room"></b></p>
        <p>Last command: <b id="last">none</b></p>
        <p><input id="chat" size="50" placeholder="The customer's chat: type and press Enter"></p>
        <script>
        const post = m => window.chrome && window.chrome.webview ? window.chrome.webview.postMessage(m) : console.log(m);
        const state = current => post(JSON.stringify({ t: "state", status: "live", fps: 30, rttMs: 20, path: "direct",
            resolution: "1920x1080", monitors: [{ index: 0, name: "All monitors" }, { index: 1, primary: true }, { index: 2 }], current }));
        const show = (name, args) => document.getElementById("last").textContent =
            name + "(" + args.map(a => JSON.stringify(a)).join(", ") + ")";
        window.__amk = {};
        for (const name of ["blank", "lock", "screenshot", "tools", "quality", "chat"])
            window.__amk[name] = (...args) => show(name, args);
        window.__amk.monitor = i => { show("monitor", [i]); state(i); };
        window.__amk.end = () => { show("end", []); post("end"); };
        document.getElementById("room").textContent = new URLSearchParams(location.search).get("room")
            || decodeURIComponent(location.pathname.split("/").pop());
        document.getElementById("chat").addEventListener("keydown", e => {
            if (e.key !== "Enter" || !e.target.value) return;
            post(JSON.stringify({ t: "chat", text: e.target.value }));
            e.target.value = "";
        });
        state(0);
        </script>
        </body></html>
        """;
}
