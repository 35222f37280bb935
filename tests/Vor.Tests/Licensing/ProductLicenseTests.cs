/*
 * Tests ProductLicense against a refusing local server, failing transports and hand-written
 * licence files. Each test gets its own temp folder, deleted in Dispose. Stored writes a Stored
 * record there before the licence is built. The tests check that refusals leave the product locked
 * with no file, that transport failures come back as messages, and how expiry, a machine mismatch
 * and a corrupt file map to State, CanUse and DenyReason.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LicenseServer;
using PrilaRel.Shared.Licensing;
using Xunit;

namespace Vor.Tests.Licensing;

public class ProductLicenseTests : IDisposable
{
    const string Where = "в окне «ВОР в Excel» (команда VOR)";
    /// <summary>
    /// xUnit makes a new instance per test, so the Guid folder gives each test its own, initially
    /// absent, licence file.
    /// </summary>
    readonly string _file = Path.Combine(Path.GetTempPath(), "vor-licence-" + Guid.NewGuid().ToString("N"), "license.json");

    /// <summary>
    /// The whole folder is deleted recursively, and nothing is done if no test created it.
    /// </summary>
    public void Dispose() { if (Directory.Exists(Path.GetDirectoryName(_file))) Directory.Delete(Path.GetDirectoryName(_file)!, true); }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port. The listener is stopped again so the port
    /// can be handed to the test server, or left closed to stand for a server that is down.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Every licence uses product 'vor', version 1.0.0, machine 'm1' and this test's file path.
    /// </summary>
    ProductLicense License(ILicenseTransport transport) => new("vor", "1.0.0", Where, _file, transport, "m1");

    /// <summary>
    /// The file is written before License is called, so the licence built next sees it. Its
    /// transport has no server, so nothing can refresh it.
    /// </summary>
    ProductLicense Stored(LicenseState state, LicenseKind kind, DateTimeOffset? expires, string machine)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(new ProductLicense.Stored { State = state, Kind = kind, Expires = expires, Machine = machine }));
        return License(new HttpLicenseTransport(null));
    }

    [Fact]
    public async Task RefusedActivationAndTrialLeaveTheProductLocked()
    {
        int port = FreePort();
        // A refused activation or trial returns the described refusal, leaves State at
        // NotActivated and writes no licence file.
        using var server = RefusingServer.Start(port);
        var license = License(new HttpLicenseTransport($"http://127.0.0.1:{port}"));

        // The key is given with spaces around it.
        Assert.Equal(LicenseErrors.Describe(LicenseErrors.KeyNotFound, null!), await license.ActivateAsync(" ABCD-1234 "));
        Assert.False(license.CanUse);
        Assert.Equal(LicenseErrors.Describe(LicenseErrors.TrialUsed, null!), await license.StartTrialAsync());
        Assert.False(license.CanUse);
        Assert.Equal(LicenseState.NotActivated, license.State);
        Assert.False(File.Exists(_file));
    }

    [Fact]
    public async Task TransportFailuresComeBackAsRefusals()
    {
        var request = new ActivationRequest { Product = "vor", Key = "K", Machine = "m1", ClientVersion = "1.0.0" };
        // Each failure comes back as an unsuccessful result, not an exception. A blank address
        // names ServerVariable, text that is not a URL reports a wrong setting, and a closed port
        // reports the server as unreachable.
        var unset = await new HttpLicenseTransport(" ").PostAsync(LicenseApi.ActivatePath, request);
        Assert.False(unset.Success);
        Assert.Contains(HttpLicenseTransport.ServerVariable, unset.Message);
        var wrong = await new HttpLicenseTransport("not a url").PostAsync(LicenseApi.ActivatePath, request);
        Assert.False(wrong.Success);
        Assert.Contains("задан неверно", wrong.Message);
        var down = await new HttpLicenseTransport($"http://127.0.0.1:{FreePort()}/").PostAsync(LicenseApi.TrialPath, request);
        Assert.False(down.Success);
        Assert.StartsWith("Сервер лицензий недоступен", down.Message);

        var license = License(new HttpLicenseTransport(null));
        // ActivateAsync returns the transport's message unchanged, and the licence stays unusable.
        Assert.Equal(unset.Message, await license.ActivateAsync("K"));
        Assert.False(license.CanUse);
    }

    [Fact]
    public void NewMachineIsNotActivated()
    {
        var license = License(new HttpLicenseTransport(null));
        Assert.Equal(LicenseState.NotActivated, license.State);
        Assert.False(license.CanUse);
        // DenyReason ends with the Where text and a full stop.
        Assert.Contains("не активирована", license.DenyReason());
        Assert.EndsWith(Where + ".", license.DenyReason());
    }

    [Fact]
    public void TrialPastItsExpiryStaysExpired()
    {
        // An expiry long past turns a stored Trial into TrialExpired.
        var license = Stored(LicenseState.Trial, LicenseKind.Trial, new DateTimeOffset(2020, 5, 1, 12, 0, 0, TimeSpan.Zero), "m1");
        Assert.Equal(LicenseState.TrialExpired, license.State);
        Assert.False(license.CanUse);
        Assert.Contains("Пробный период закончился", license.DenyReason());
        Assert.EndsWith(Where + ".", license.DenyReason());
        // The expiry is kept in the file, so a clock set back later does not revive the trial.
        Assert.Equal(LicenseState.TrialExpired, JsonSerializer.Deserialize<ProductLicense.Stored>(File.ReadAllText(_file))!.State);
        // A stored TrialExpired stays expired even with a future expiry, and a trial with no
        // expiry counts as expired.
        Assert.Equal(LicenseState.TrialExpired, Stored(LicenseState.TrialExpired, LicenseKind.Trial, DateTimeOffset.UtcNow.AddDays(1), "m1").State);
        Assert.Equal(LicenseState.TrialExpired, Stored(LicenseState.Trial, LicenseKind.Trial, null, "m1").State);
    }

    [Fact]
    public void LicenceOfAnotherMachineOrPastItsEndIsInvalid()
    {
        // A licence stored for machine m2 is Invalid on m1.
        var other = Stored(LicenseState.Licensed, LicenseKind.Full, null, "m2");
        Assert.Equal(LicenseState.Invalid, other.State);
        Assert.False(other.CanUse);
        Assert.Contains("недействительна", other.DenyReason());
        Assert.EndsWith(Where + ".", other.DenyReason());

        // A trial for another machine is unusable even before its expiry, and a full licence whose
        // end date has passed is Invalid.
        Assert.False(Stored(LicenseState.Trial, LicenseKind.Trial, DateTimeOffset.UtcNow.AddDays(2), "m2").CanUse);
        Assert.Equal(LicenseState.Invalid, Stored(LicenseState.Licensed, LicenseKind.Full, DateTimeOffset.UtcNow.AddDays(-1), "m1").State);
        // Unreadable JSON gives State Invalid rather than an exception.
        File.WriteAllText(_file, "{ broken");
        Assert.Equal(LicenseState.Invalid, License(new HttpLicenseTransport(null)).State);
    }
}
