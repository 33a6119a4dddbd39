using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace POS.Tests;

/// <summary>
/// Points POS_LICENSE_URL at the licence/SMS/cloud-sync stand-in on a loopback port (or, with
/// running false, at a closed loopback port) and puts the variable back on Dispose.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("POS_LICENSE_URL");
    public WebApplication? App { get; }

    public StubServer(bool running = true)
    {
        string url;
        if (running)
        {
            App = PosStubs.LicenseServerStub.Start("http://127.0.0.1:0");
            url = App.Urls.First();
        }
        else
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
        }
        Environment.SetEnvironmentVariable("POS_LICENSE_URL", url);
    }

    public T Store<T>() where T : notnull => App!.Services.GetRequiredService<T>();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("POS_LICENSE_URL", _previous);
        if (App != null)
        {
            App.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)App).Dispose();
        }
    }
}
