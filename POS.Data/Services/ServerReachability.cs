using System.Net.Sockets;

namespace POS.Data.Services;

/// <summary>Quick TCP check: does anything listen on host:port?</summary>
public static class ServerReachability
{
    /// <summary>True when a TCP connect succeeds within <paramref name="timeoutMs"/>; false on timeout or any error.</summary>
    public static bool CanConnect(string host, int port, int timeoutMs)
    {
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535)
            return false;

        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var client = new TcpClient();
            client.ConnectAsync(host.Trim(), port, cts.Token).AsTask().GetAwaiter().GetResult();
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }
}
