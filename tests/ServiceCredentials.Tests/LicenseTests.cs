/*
 * Tests licence reading, licence registration, the register dialog and the update request against
 * an HttpListener that this class runs on a free loopback port. Each test sets _status and _answer
 * before it calls the code under test. Serve records every request as method, path with query, and
 * body in _requests, then answers with the current status and body. Each instance gets its own
 * TestDatabase, and licence state is read back through fresh contexts so the checks see what was
 * actually saved.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ServiceCredentials.Dialogs;
using ServiceCredentials.Models;
using ServiceCredentials.Utils;

namespace ServiceCredentials.Tests;

/// <summary>
/// The licence and update calls, against a listener of the test's own on loopback. They share
/// VersionUtils.ServerAddress, so they run one after the other in this class.
/// </summary>
public class LicenseTests : IDisposable
{
    private readonly TestDatabase _database = new();
    private readonly HttpListener _listener = new();
    private readonly List<string> _requests = new();
    private string _answer = "{}";
    private int _status = 200;

    public LicenseTests()
    {
        // Binding to port 0 lets the system pick a free port; the probe is stopped again so the
        // HttpListener can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        VersionUtils.ServerAddress = $"http://127.0.0.1:{port}";
        // The serve loop runs in the background for the life of the instance, and Dispose ends it
        // by closing the listener.
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            // Requests are handled one at a time, and each is answered with whatever _status and
            // _answer hold when it arrives.
            var context = await _listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            // The list is filled on the server's thread, so appends go under a lock.
            lock (_requests)
                _requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.PathAndQuery} {reader.ReadToEnd()}");
            context.Response.StatusCode = _status;
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(_answer));
            context.Response.Close();
        }
    }

    private LicenseHelper NewLicenseHelper(Database.SQLiteDbContext db) =>
        new(TestDatabase.Log<LicenseHelper>(), new UserSettingsHelper(db));

    /// <summary>
    /// Writes the serialized LicenseInfo to the License setting through its own context, so a
    /// helper built on a new context reads it from the database.
    /// </summary>
    private void StoreLicense(LicenseInfo info)
    {
        using var db = _database.NewContext();
        new UserSettingsHelper(db).Write(UserSetting.Option.License, JsonSerializer.Serialize(info));
    }

    [Fact]
    public void StoredLicenseIsReadWithATrialPastItsEndAsExpired()
    {
        using var db = _database.NewContext();
        // A freshly migrated database has no stored licence.
        Assert.False(NewLicenseHelper(db).GetLicenseInfo().HaveLicenseData);

        StoreLicense(new LicenseInfo { HaveLicenseData = true, Mode = LicenseInfo.LicenseMode.Trial, LicenseEndDate = DateTime.Now.AddDays(3) });
        Assert.Equal(LicenseInfo.LicenseMode.Trial, NewLicenseHelper(_database.NewContext()).GetLicenseInfo().Mode);

        // A Trial whose end date is one day past comes back as Expired while HaveLicenseData stays
        // true.
        StoreLicense(new LicenseInfo { HaveLicenseData = true, Mode = LicenseInfo.LicenseMode.Trial, LicenseEndDate = DateTime.Now.AddDays(-1) });
        var expired = NewLicenseHelper(_database.NewContext()).GetLicenseInfo();
        Assert.True(expired.HaveLicenseData);
        Assert.Equal(LicenseInfo.LicenseMode.Expired, expired.Mode);
    }

    [Fact]
    public void RefusedRegistrationReportsTheReasonAndStoresNothing()
    {
        _status = 403;
        _answer = "{\"ok\":false,\"message\":\"The license key 'ABC-123' is not valid.\"}";
        using var db = _database.NewContext();
        // The stored UserID is what both requests send as userId.
        db.UserSettings.Add(new UserSetting { Id = UserSetting.Option.UserID, Value = "user42" });
        db.SaveChanges();
        var license = NewLicenseHelper(db);

        var result = license.RegisterLicense("ABC-123");
        var free = license.RegisterFree();

        Assert.False(result.Ok);
        Assert.Equal("The license key 'ABC-123' is not valid.", result.Message);
        Assert.False(free.Ok);
        // Entries follow call order: registration sends the key, and the free request sends a null
        // key.
        Assert.StartsWith("POST /license/register {\"key\":\"ABC-123\",\"userId\":\"user42\"}", _requests[0]);
        Assert.StartsWith("POST /license/free {\"key\":null,\"userId\":\"user42\"}", _requests[1]);
        // After the refusal, nothing is stored as licence data.
        Assert.False(NewLicenseHelper(_database.NewContext()).GetLicenseInfo().HaveLicenseData);
    }

    [Fact]
    public void RegisterDialogShowsTheRefusalAndSendsNoEmptyKey()
    {
        _status = 403;
        _answer = "{\"ok\":false,\"message\":\"Key refused.\"}";
        var dialog = new RegisterLicenseDialogViewModel(TestDatabase.Log<DialogViewModelBase>(), NewLicenseHelper(_database.NewContext()));

        dialog.LicenseKey = "";
        // An empty key fails before any request is sent.
        Assert.False(dialog.SaveData(null!));
        Assert.Empty(_requests);

        dialog.LicenseKey = "XYZ";
        Assert.False(dialog.SaveData(null!));
        // The dialog puts "Failed! " in front of the server's message.
        Assert.Equal("Failed! Key refused.", dialog.FailedMessage);
    }

    [Fact]
    public void UpdateRequestCarriesVersionUserAndEditionAndReturnsTheAnswer()
    {
        _answer = "{\"Version\":\"26.12.1\",\"Changelog\":[\"Faster discovery\"],\"HaveSpecialDeal\":false}";

        // The boolean argument appears in the query as pro=true.
        string answer = VersionUtils.SendRequest("26.9.8.0", "user42", true);

        Assert.Equal("GET /update?version=26.9.8.0&userid=user42&pro=true ", _requests.Single());
        var newVersion = JsonSerializer.Deserialize<NewVersionInfo>(answer)!;
        Assert.Equal("26.12.1", newVersion.Version);
        Assert.Equal(["Faster discovery"], newVersion.Changelog!);
    }

    public void Dispose()
    {
        _listener.Close();
        _database.Dispose();
    }
}
