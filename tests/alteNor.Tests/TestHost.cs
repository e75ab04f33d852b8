using System.Runtime.CompilerServices;
using alteNor;
using alteNor.Data;
using alteNor.Helpers;
using ApiServer;
using HarmonyLib;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace alteNor.Tests;

/// <summary>
/// One replacement API server (stubs/ApiServer) in this process on a free loopback port, a private app data
/// folder, and the app's ApiClient pointed at the server before it is first used.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    /// <summary>
    /// One folder per test run holds the databases, settings, key file and seed file, so runs never
    /// share state.
    /// </summary>
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "alteNor-tests-" + Guid.NewGuid().ToString("N"));
    public const string Email = "lawyer@example.com";
    public const string Password = "ChangeMe-2026";

    public WebApplication Server { get; private set; }
    public Store Store => Server.Services.GetService(typeof(Store)) as Store ?? throw new InvalidOperationException();
    public ReferenceData Reference => (ReferenceData)Server.Services.GetService(typeof(ReferenceData))!;
    public Lawyer Lawyer { get; private set; }

    public ServerFixture()
    {
        Directory.CreateDirectory(DataDir);
        (Server, Lawyer) = Start(0);
        // This must be set before ApiClient is first used, or the app would keep its default
        // address.
        Environment.SetEnvironmentVariable("MYLAWOFFICE_API_BASE_URL", Server.Urls.First() + "/");
        // Installed before any sign-in, because SignInAsync saves the token through the patched
        // methods.
        CredentialLockerStandIn.Install();
    }

    private static (WebApplication, Lawyer) Start(int port)
    {
        // The stub writes the lawyer's private key and recovery seed to these files.
        // RecoverySeedLineImportsTheKeyThatOpensWhatThePemKeyOpens reads the seed file.
        var server = ApiServerApp.Build(new[] { $"--Port={port}", $"--Lawyer:PrivateKeyFile={Path.Combine(DataDir, "key.pem")}",
            $"--Lawyer:RecoverySeedFile={Path.Combine(DataDir, "recovery-seed.txt")}" });
        server.StartAsync().GetAwaiter().GetResult();
        var store = (Store)server.Services.GetService(typeof(Store))!;
        return (server, store.FindByCredentials(Email, Password)!);
    }

    /// <summary>The office's server goes down; <paramref name="whileDown"/> runs; a new server starts on the same port.</summary>
    public async Task RestartAsync(Func<Task> whileDown)
    {
        // The same port is reused because the base URL variable is set only once, in the
        // constructor.
        var port = new Uri(Server.Urls.First()).Port;
        await Server.StopAsync();
        await Server.DisposeAsync();
        await whileDown();
        (Server, Lawyer) = Start(port);
    }

    /// <summary>Signs in as the program does after LoginPage: token kept, server key loaded, private key imported.</summary>
    internal async Task<LoginResult> SignInAsync(bool importPrivateKey = true)
    {
        var result = await new AuthService(ApiClient.AnonymousHttp).LoginAsync(Email, Lawyer.Password);
        Assert.True(result.Success, result.Error);
        SecureSessionStore.SaveToken(result.Token!);
        ApiClient.SetBearer(result.Token!);
        // Stored keys are cleared first, so with importPrivateKey false no private key remains.
        App.EncryptionKeyService.ClearAllStoredPrivateKeys();
        App.EncryptionKeyService.LoadServerInfoAlways(result.EncryptionInfo!);
        if (importPrivateKey)
            Assert.True(App.EncryptionKeyService.ImportFromPem(Lawyer.PrivateKeyPem).Success);
        return result;
    }

    public static string NewDatabasePath() => Path.Combine(DataDir, Guid.NewGuid().ToString("N") + ".db");

    /// <summary>A new device pulls everything: the sync cursors of every entity are forgotten.</summary>
    public static void ForgetSyncCursors()
    {
        // A cursor is kept under "<entity>_last_sync_server". An entity missing from this list
        // would keep its cursor between devices.
        foreach (var entity in new[] { "clients", "cases", "notes", "deadlines", "case_files", "calendar_events", "samples", "ai_conversations", "ai_messages" })
            LocalData.LocalSettings.Values.Remove(entity + "_last_sync_server");
    }

    /// <summary>A new device's local database, as the dashboard opens it, with no sync cursor yet.</summary>
    internal static async Task<Device> NewDeviceAsync()
    {
        ForgetSyncCursors();
        var db = NewDatabasePath();
        // All three repositories share one database file, as on a single device.
        var device = new Device(new ClientsRepository(db), new CasesRepository(db), new CalendarEventsRepository(db));
        await device.Clients.InitializeAsync();
        await device.Cases.InitializeAsync();
        await device.Calendar.InitializeAsync();
        return device;
    }

    public void Dispose() => Server.StopAsync().GetAwaiter().GetResult();
}

internal sealed record Device(ClientsRepository Clients, CasesRepository Cases, CalendarEventsRepository Calendar);

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// Stand-in for the Windows Credential Locker (PasswordVault), which does not exist off Windows: the app's
/// token and private-key storage methods keep their values in memory during the tests.
/// </summary>
internal static class CredentialLockerStandIn
{
    /// <summary>
    /// The values are static, so the token and key survive a server restart within the process.
    /// </summary>
    private static readonly Dictionary<string, string> Values = new();
    private static bool _installed;

    /// <summary>
    /// Runs when the test assembly loads, before any app code reads XDG_DATA_HOME, so the app's
    /// data folder is DataDir.
    /// </summary>
    [ModuleInitializer]
    internal static void SetDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ServerFixture.DataDir);

    public static void Install()
    {
        // The methods are patched only once per process, even if the fixture is built again.
        if (_installed) return;
        _installed = true;
        var harmony = new Harmony("alteNor.Tests.CredentialLocker");
        Patch(harmony, typeof(SecureSessionStore), "SaveToken", nameof(SaveToken));
        Patch(harmony, typeof(SecureSessionStore), "GetToken", nameof(GetToken));
        Patch(harmony, typeof(EncryptionKeyService), "SavePrivateKeySecure", nameof(SavePrivateKey));
        Patch(harmony, typeof(EncryptionKeyService), "LoadPrivateKeySecure", nameof(LoadPrivateKey));
        Patch(harmony, typeof(EncryptionKeyService), "ClearAllStoredPrivateKeys", nameof(ClearPrivateKeys));
        Patch(harmony, typeof(UserDatabase), "GetCachedEmail", nameof(GetCachedEmail));
        // A Windows Runtime call that failed here leaves a module whose finalizer would end the test process.
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("WinRT.WinRTModule"), "Finalize"),
            prefix: new HarmonyMethod(typeof(CredentialLockerStandIn), nameof(Skip)));
    }

    private static void Patch(Harmony harmony, Type type, string method, string replacement) =>
        harmony.Patch(AccessTools.Method(type, method), prefix: new HarmonyMethod(typeof(CredentialLockerStandIn), replacement));

    /// <summary>
    /// These are Harmony prefixes. Returning false skips the original method, and __result sets the
    /// value it returns.
    /// </summary>
    private static bool SaveToken(string token) { Values["token"] = token; return false; }
    private static bool GetToken(ref string? __result) { __result = Values.GetValueOrDefault("token"); return false; }
    private static bool SavePrivateKey(string pem) { Values["private_key"] = pem; return false; }
    private static bool LoadPrivateKey(ref string? __result) { __result = Values.GetValueOrDefault("private_key"); return false; }
    private static bool ClearPrivateKeys() { Values.Remove("private_key"); return false; }
    /// <summary>
    /// No cached email is ever reported.
    /// </summary>
    private static bool GetCachedEmail(ref string? __result) { __result = null; return false; }
    /// <summary>
    /// Returning false keeps the finalizer body from running at all.
    /// </summary>
    private static bool Skip() => false;
}
