// Replacement for the office API server: the endpoints the ObroZoOffice client calls (shared/server-api.md),
// as an ASP.NET Core minimal API on 127.0.0.1. State lives in memory while it runs.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ApiServer;

public static class ApiServerApp
{
    /// <summary>Sync entity (path) -> key of one row in results and PUT answers.</summary>
    private static readonly Dictionary<string, string> SyncEntities = new()
    {
        ["clients"] = "client", ["cases"] = "case", ["notes"] = "note", ["deadlines"] = "deadline",
        ["case_files"] = "case_file", ["calendar_events"] = "calendar_event", ["samples"] = "sample",
        ["ai_conversations"] = "conversation", ["ai_messages"] = "message",
    };

    private static readonly string[] PutEntities = { "clients", "cases", "notes", "deadlines", "case_files", "samples" };
    private static readonly string[] RowKeys = { "id", "uuid", "created_at", "updated_at", "deleted_at" };
    private static readonly string[] OpKeys = { "op", "uuid", "data", "expected_updated_at" };
    private static readonly string[] AnonymousPaths =
        { "/api/lawyers/login", "/api/lawyers/login/2fa/verify", "/api/app/version", "/api/crash_reports" };
    private const int MaxOperations = 500;

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration.GetValue("Port", 5080);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        var store = new Store();
        var lawyerConfig = builder.Configuration.GetSection("Lawyer");
        var lawyer = store.AddLawyer(lawyerConfig["Email"] ?? "lawyer@example.com", lawyerConfig["Password"] ?? "ChangeMe-2026",
            lawyerConfig["FirstName"] ?? "", lawyerConfig["LastName"] ?? "");
        var reference = new ReferenceData(store, Path.Combine(AppContext.BaseDirectory, "referencedata.json"));
        var crashReports = new List<JsonObject>();
        builder.Services.AddSingleton(store);
        builder.Services.AddSingleton(reference);
        builder.Services.AddSingleton(crashReports);

        var app = builder.Build();
        var log = app.Logger;
        var keyFile = Path.GetFullPath(lawyerConfig["PrivateKeyFile"] ?? "lawyer-private-key.pem");
        File.WriteAllText(keyFile, lawyer.PrivateKeyPem);
        log.LogInformation("Lawyer {Email}: private key written to {File} (import it in the app)", lawyer.Email, keyFile);
        var seedFile = Path.GetFullPath(lawyerConfig["RecoverySeedFile"] ?? "lawyer-recovery-seed.txt");
        File.WriteAllText(seedFile, lawyer.RecoverySeed);
        log.LogInformation("Lawyer {Email}: recovery seed written to {File} (import it in the app)", lawyer.Email, seedFile);

        // Bearer tokens on every api/ path but sign-in, version and crash reports.
        app.Use(async (ctx, next) =>
        {
            var path = ctx.Request.Path.Value ?? "";
            if (path.StartsWith("/api/", StringComparison.Ordinal) && !AnonymousPaths.Contains(path))
            {
                var auth = ctx.Request.Headers.Authorization.ToString();
                var current = store.FindByToken(auth.StartsWith("Bearer ") ? auth["Bearer ".Length..].Trim() : null);
                if (current is null)
                {
                    ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    await ctx.Response.WriteAsJsonAsync(new { message = "Unauthenticated." });
                    return;
                }
                ctx.Items["lawyer"] = current;
            }
            await next();
        });

        MapAccounts(app, store);
        MapSync(app, store);
        MapReference(app, reference);
        MapAi(app, store, app.Configuration.GetValue("Ai:QuotaPerLawyer", 100));

        app.MapGet("/api/app/version", (IConfiguration config) =>
        {
            var v = config.GetSection("AppVersion");
            return Results.Json(new
            {
                latest_version = v["LatestVersion"] ?? "1.0.0",
                minimum_supported_version = v["MinimumSupportedVersion"] ?? "1.0.0",
                mandatory = v.GetValue("Mandatory", false),
                release_notes = v.GetSection("ReleaseNotes").Get<string[]>() ?? Array.Empty<string>(),
                published_at = v["PublishedAt"],
                download_url = v["DownloadUrl"] ?? "",
            });
        });

        app.MapPost("/api/crash_reports", async (HttpRequest req) =>
        {
            var report = (await JsonNode.ParseAsync(req.Body))?.AsObject() ?? new JsonObject();
            lock (store.Gate) crashReports.Add(report);
            log.LogWarning("Crash report {Id}: {Severity} {Type}: {Message}", (string?)report["client_report_id"],
                (string?)report["severity"], (string?)report["error_type"], (string?)report["error_message"]);
            return Results.Json(new { status = "success" }, statusCode: StatusCodes.Status201Created);
        });

        // Browser links of the sign-in page.
        app.MapGet("/password/forgot", () => Results.Content(
            "<html><body><h1>Password reset</h1><p>Ask the office administrator to reset your password.</p></body></html>", "text/html"));
        app.MapGet("/register", () => Results.Content(
            "<html><body><h1>Request access</h1><p>Ask the office administrator for an account.</p></body></html>", "text/html"));

        return app;
    }

    private static Lawyer Current(HttpContext ctx) => (Lawyer)ctx.Items["lawyer"]!;

    private static IResult Refused(string message) =>
        Results.Json(new { status = "error", message }, statusCode: StatusCodes.Status422UnprocessableEntity);

    private static async Task<JsonObject> BodyAsync(HttpRequest req) =>
        (await JsonNode.ParseAsync(req.Body))?.AsObject() ?? new JsonObject();

    // ── Accounts and two-factor ─────────────────────────────────────────────

    private static void MapAccounts(WebApplication app, Store store)
    {
        app.MapPost("/api/lawyers/login", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var lawyer = store.FindByCredentials((string?)body["email"], (string?)body["password"]);
            // Not 401: the client keeps 401 for an unknown token and signs out on it.
            if (lawyer is null)
                return Refused("Invalid email or password.");
            if (lawyer.TotpSecret is not null)
                return Results.Json(new { status = "two_factor_required", challenge_id = store.IssueChallenge(lawyer), delivery = "totp" });
            return Results.Json(SignedIn(store, lawyer));
        });

        app.MapPost("/api/lawyers/login/2fa/verify", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var challengeId = (string?)body["challenge_id"] ?? "";
            var lawyer = store.FindChallenge(challengeId);
            if (lawyer is null)
                return Refused("The sign-in challenge is unknown or has expired.");
            var code = ((string?)body["code"] ?? "").Trim();
            bool ok;
            lock (store.Gate)
                ok = Totp.Verify(lawyer.TotpSecret!, code, DateTimeOffset.UtcNow) || lawyer.RecoveryCodes.Remove(code);
            if (!ok)
                return Refused("The verification code is not valid.");
            store.EndChallenge(challengeId);
            return Results.Json(SignedIn(store, lawyer));
        });

        app.MapPost("/api/lawyers/two-factor/enable/start", async (HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            var body = await BodyAsync(ctx.Request);
            if ((string?)body["password"] != lawyer.Password)
                return Refused("The password is not correct.");
            var secret = Totp.NewSecret();
            var setupToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (store.Gate)
            {
                lawyer.PendingTotpSecret = secret;
                lawyer.PendingSetupToken = setupToken;
            }
            var uri = $"otpauth://totp/ObroZoOffice:{Uri.EscapeDataString(lawyer.Email)}?secret={secret}&issuer=ObroZoOffice&digits=6&period=30";
            return Results.Json(new { setup_token = setupToken, manual_key = secret, otpauth_uri = uri });
        });

        app.MapPost("/api/lawyers/two-factor/enable/confirm", async (HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            var body = await BodyAsync(ctx.Request);
            lock (store.Gate)
            {
                if (lawyer.PendingSetupToken is null || (string?)body["setup_token"] != lawyer.PendingSetupToken)
                    return Refused("The setup has expired; start again.");
                if (!Totp.Verify(lawyer.PendingTotpSecret!, (string?)body["code"], DateTimeOffset.UtcNow))
                    return Refused("The verification code is not valid.");
                lawyer.TotpSecret = lawyer.PendingTotpSecret;
                lawyer.PendingTotpSecret = lawyer.PendingSetupToken = null;
                lawyer.RecoveryCodes.Clear();
                for (int i = 0; i < 8; i++)
                {
                    var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                    lawyer.RecoveryCodes.Add($"{hex[..4]}-{hex[4..]}");
                }
                return Results.Json(new { message = "Two-factor authentication enabled.", recovery_codes = lawyer.RecoveryCodes.ToArray() });
            }
        });

        app.MapPost("/api/lawyers/two-factor/disable", async (HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            var body = await BodyAsync(ctx.Request);
            if ((string?)body["password"] != lawyer.Password)
                return Refused("The password is not correct.");
            lock (store.Gate)
            {
                lawyer.TotpSecret = null;
                lawyer.RecoveryCodes.Clear();
            }
            return Results.Json(new { message = "Two-factor authentication disabled." });
        });

        app.MapPost("/api/lawyers/password/change", async (HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            var body = await BodyAsync(ctx.Request);
            if ((string?)body["current_password"] != lawyer.Password)
                return Refused("The current password is not correct.");
            var newPassword = (string?)body["new_password"] ?? "";
            if (newPassword.Length < 8)
                return Refused("The new password must have at least 8 characters.");
            lock (store.Gate) lawyer.Password = newPassword;
            return Results.Json(new { message = "Password changed." });
        });

        app.MapPost("/api/lawyers/email/change", async (HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            var body = await BodyAsync(ctx.Request);
            if ((string?)body["password"] != lawyer.Password)
                return Refused("The password is not correct.");
            var newEmail = ((string?)body["new_email"] ?? "").Trim();
            if (!System.Net.Mail.MailAddress.TryCreate(newEmail, out _))
                return Refused("The new email address is not valid.");
            lock (store.Gate) lawyer.PendingEmail = newEmail;
            return Results.Json(new { message = "A confirmation link was sent to the new address." }, statusCode: StatusCodes.Status202Accepted);
        });
    }

    private static JsonObject SignedIn(Store store, Lawyer lawyer) => new()
    {
        ["access_token"] = store.IssueToken(lawyer),
        ["first_name"] = lawyer.FirstName,
        ["last_name"] = lawyer.LastName,
        ["email"] = lawyer.Email,
        ["pqc_public_key"] = lawyer.PublicKeyBase64,
        ["encryption"] = new JsonObject
        {
            ["key_scheme"] = "ML-KEM-768",
            ["file_encryption_scheme"] = "ML-KEM-768 + AES-256-GCM",
            ["private_key_pending"] = false,
            ["public_key"] = lawyer.PublicKeyBase64,
            ["public_key_fingerprint"] = lawyer.Fingerprint,
            ["private_key_qr_format"] = "MYLAWOFFICE:PRIVATEKEY:V1",
            ["setup_url"] = "",
        },
        ["user"] = new JsonObject { ["first_name"] = lawyer.FirstName, ["last_name"] = lawyer.LastName, ["email"] = lawyer.Email },
        ["message"] = "Signed in.",
    };

    // ── Sync ────────────────────────────────────────────────────────────────

    private static void MapSync(WebApplication app, Store store)
    {
        app.MapPost("/api/{entity}/sync", async (string entity, HttpContext ctx) =>
        {
            if (!SyncEntities.TryGetValue(entity, out var key)) return Results.NotFound();
            var lawyer = Current(ctx);
            var body = await BodyAsync(ctx.Request);
            var ops = body["operations"] as JsonArray ?? new JsonArray();
            if (ops.Count > MaxOperations)
                return Refused($"At most {MaxOperations} operations per call.");
            DateTimeOffset? since = DateTimeOffset.TryParse((string?)body["since"], out var s) ? s : null;

            lock (store.Gate)
            {
                var rows = RowsOf(lawyer, entity);
                var results = new JsonArray();
                for (int i = 0; i < ops.Count; i++)
                {
                    var op = ops[i]!.AsObject();
                    var uuid = (string?)op["uuid"] ?? "";
                    string status;
                    if ((string?)op["op"] == "delete")
                    {
                        status = rows.TryGetValue(uuid, out var existing) ? "deleted" : "not_found";
                        if (existing is not null)
                        {
                            var stamp = Store.Format(store.NextStamp());
                            existing["updated_at"] = stamp;
                            existing["deleted_at"] = stamp;
                        }
                    }
                    else
                    {
                        var fields = (op["data"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
                        foreach (var (name, value) in op.Where(p => !OpKeys.Contains(p.Key)).ToList())
                            fields[name] = value?.DeepClone();
                        status = rows.ContainsKey(uuid) ? "updated" : "created";
                        Upsert(store, rows, uuid, fields);
                    }
                    var result = new JsonObject { ["index"] = i, ["uuid"] = uuid, ["status"] = status };
                    if (rows.TryGetValue(uuid, out var row)) result[key] = row.DeepClone();
                    results.Add(result);
                }

                var changes = new JsonArray(rows.Values
                    .Where(r => since is null || DateTimeOffset.Parse((string)r["updated_at"]!) > since)
                    .Select(r => (JsonNode)r.DeepClone()).ToArray());
                return Results.Json(new JsonObject
                {
                    ["status"] = "success",
                    ["data"] = new JsonObject
                    {
                        ["server_time"] = Store.Format(store.CurrentStamp()),
                        ["results"] = results,
                        ["changes"] = changes,
                    },
                });
            }
        });

        app.MapPut("/api/{entity}/{uuid}", async (string entity, string uuid, HttpContext ctx) =>
        {
            if (!PutEntities.Contains(entity)) return Results.NotFound();
            var lawyer = Current(ctx);
            var fields = await BodyAsync(ctx.Request);
            lock (store.Gate)
            {
                var row = Upsert(store, RowsOf(lawyer, entity), uuid, fields);
                return Results.Json(new JsonObject
                {
                    ["status"] = "success",
                    ["data"] = new JsonObject { [SyncEntities[entity]] = row.DeepClone() },
                });
            }
        });

        app.MapPost("/api/case_files/{uuid}/upload", async (string uuid, HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null) return Refused("The upload has no part named file.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            lock (store.Gate)
            {
                if (!RowsOf(lawyer, "case_files").ContainsKey(uuid)) return Results.NotFound(new { message = "Unknown file." });
                lawyer.FileBlobs[uuid] = buffer.ToArray();
            }
            return Results.Json(new { status = "success", data = new { uuid, size = buffer.Length } });
        });

        app.MapGet("/api/case_files/{uuid}/download", (string uuid, HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            lock (store.Gate)
                return lawyer.FileBlobs.TryGetValue(uuid, out var blob)
                    ? Results.Bytes(blob, "application/octet-stream")
                    : Results.NotFound(new { message = "The file has not been uploaded." });
        });
    }

    private static Dictionary<string, JsonObject> RowsOf(Lawyer lawyer, string entity)
    {
        if (!lawyer.Rows.TryGetValue(entity, out var rows))
            lawyer.Rows[entity] = rows = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        return rows;
    }

    /// <summary>Creates or updates a row: an upsert of an unknown uuid creates it (and revives a deleted one).</summary>
    private static JsonObject Upsert(Store store, Dictionary<string, JsonObject> rows, string uuid, JsonObject fields)
    {
        var stamp = Store.Format(store.NextStamp());
        if (!rows.TryGetValue(uuid, out var row))
            rows[uuid] = row = new JsonObject { ["id"] = rows.Count + 1, ["uuid"] = uuid, ["created_at"] = stamp };
        foreach (var (name, value) in fields.Where(p => !RowKeys.Contains(p.Key)).ToList())
            row[name] = value?.DeepClone();
        row["updated_at"] = stamp;
        row["deleted_at"] = null;
        return row;
    }

    // ── Reference data and holidays ─────────────────────────────────────────

    private static void MapReference(WebApplication app, ReferenceData reference)
    {
        foreach (var entity in new[] { "law_codes", "useful_phones" })
        {
            app.MapGet($"/api/{entity}", (string? updated_after) =>
                Results.Json(reference.Changes(entity, DateTimeOffset.TryParse(updated_after, out var after) ? after : null)));
            app.MapGet($"/api/{entity}/deleted", () => Results.Json(reference.HardDeleted(entity)));
        }

        app.MapGet("/api/greek_holidays", (int? from_year, int? to_year) =>
        {
            int from = from_year ?? DateTime.UtcNow.Year, to = to_year ?? from;
            if (to < from || to - from > 10) return Refused("Ask for at most ten years.");
            return Results.Json(Enumerable.Range(from, to - from + 1).SelectMany(GreekHolidays.ForYear).Select(h => new
            {
                date = h.Date.ToString("yyyy-MM-dd"),
                end_date = h.EndDate.ToString("yyyy-MM-dd"),
                code = h.Code,
                type = h.Type,
                all_day = true,
                title_el = h.TitleEl,
                title_en = h.TitleEn,
            }));
        });
    }

    // ── AI generation (stand-in for the outside model) ──────────────────────

    private static void MapAi(WebApplication app, Store store, int quota)
    {
        app.MapPost("/api/ai/generate", async (HttpContext ctx) =>
        {
            var lawyer = Current(ctx);
            var body = await BodyAsync(ctx.Request);
            var prompt = ((string?)body["prompt"] ?? "").Trim();
            var context = (string?)body["context"] ?? "";

            lock (store.Gate)
            {
                if (lawyer.AiRequests >= quota)
                    return Results.Json(new { status = "error", code = "QUOTA_EXCEEDED", message = "The AI quota of this account is used up." },
                        statusCode: StatusCodes.Status429TooManyRequests);
                lawyer.AiRequests++;
            }

            var greek = prompt.Any(c => c is >= '\u0370' and <= '\u03FF' or >= '\u1F00' and <= '\u1FFF');
            var document = (greek
                    ? "[Αντικαταστάτης του μοντέλου AI: το κείμενο φτιάχτηκε από το αίτημα, όχι από μοντέλο.]"
                    : "[Stand-in for the AI model: this text was built from the request, not by a model.]")
                + "\n\n" + prompt + (string.IsNullOrWhiteSpace(context) ? "" : "\n\n" + context);
            var title = prompt.Length > 60 ? prompt[..60] : prompt;
            return Results.Json(new
            {
                status = "success",
                data = new
                {
                    document,
                    suggested_title = title,
                    language = greek ? "el" : "en",
                    model = "stand-in",
                    usage = new { tokens_input = (prompt.Length + context.Length) / 4, tokens_output = document.Length / 4 },
                },
            });
        });
    }
}
