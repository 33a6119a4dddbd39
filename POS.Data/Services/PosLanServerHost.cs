/*
 * Serves a minimal HTTP/1.x endpoint over raw TCP sockets. Start binds listeners on port 5050, the
 * requested port and 5000, and each listener runs an accept loop that hands every connection to
 * HandleClient on the thread pool. HandleClient reads one request with ReadRequest, splits it with
 * ParseHttp, passes method, path and body to the LAN license service, and writes the returned JSON
 * as a single 200 response before closing the connection. Empty requests and unrouted paths get
 * the PING payload, and failures come back as a JSON error object. When a port cannot be bound,
 * netstat finds its owner, another POS process is killed, and the bind is retried.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace POS.Data.Services;

/// <summary>Raw TCP HTTP endpoint — independent of ASP.NET startup / Swagger / route resolution bugs.</summary>
public sealed class PosLanServerHost : IDisposable
{
    /// <summary>
    /// Handles every parsed request; it is built once from the context factory and shared by all
    /// client threads.
    /// </summary>
    private readonly LanLicenseService _license;
    /// <summary>
    /// Listeners and their ports are added together only on a successful bind, so _ports holds
    /// exactly the bound ports.
    /// </summary>
    private readonly List<TcpListener> _listeners = new();
    /// <summary>
    /// Start creates this before any bind, TryListenTcp reads its token for each accept loop, and
    /// Stop cancels it to end them all.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly List<Task> _acceptTasks = new();
    private readonly List<int> _ports = new();

    /// <summary>Bumped whenever LAN/HTTP layer changes — shows PING success for new binary.</summary>
    public const int LanEngineVersion = 3;

    public PosLanServerHost(IDbContextFactory<PosDbContext> factory)
    {
        _license = new LanLicenseService(factory);
        // Port stays 5050 until Start records the requested port.
        Port = 5050;
    }

    public int Port { get; private set; }

    /// <summary>
    /// True when at least one candidate port bound during the last Start.
    /// </summary>
    public bool IsListening => _listeners.Count > 0;

    /// <summary>
    /// Returns a new sorted list, so callers do not hold the list that Stop clears.
    /// </summary>
    public IReadOnlyList<int> ActivePorts =>
        _ports.OrderBy(p => p).ToList();

    /// <summary>Null after a start with free ports; otherwise the last listener error (access denied / in use).</summary>
    public static string? LastStartError { get; private set; }

    /// <summary>
    /// Built on each read; it reports LanEngineVersion and the executing assembly's version, or "?"
    /// when the assembly has none.
    /// </summary>
    private static string PingV2Json =>
        "{\"success\":true,\"service\":\"MyShopPOS-LAN-v2\",\"lanLicense\":true,\"lanEngine\":" + LanEngineVersion +
        ",\"posBuild\":\"" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?") + "\"}";

    public void Start(int port)
    {
        // An out-of-range port falls back to 5050 instead of failing.
        if (port is < 1 or > 65535)
            port = 5050;

        // Stopping first makes a repeated Start release the previous listeners and cancel their
        // loops before rebinding.
        Stop();
        Port = port;
        // Cleared here, but TryListenTcp sets it on every failed bind attempt, including attempts
        // followed by a successful retry.
        LastStartError = null;

        var ports = new List<int>();
        void TryAdd(int p)
        {
            if (p >= 1 && p <= 65535 && !ports.Contains(p))
                ports.Add(p);
        }

        // Example: Start(8080) tries 5050, 8080 and 5000; Start(5000) or Start(5050) tries only
        // 5050 and 5000, because TryAdd drops duplicates.
        TryAdd(5050);
        TryAdd(port);
        if (port != 5000)
            TryAdd(5000);

        // Must exist before TryListenTcp runs, since it dereferences _cts to start each accept
        // loop.
        _cts = new CancellationTokenSource();
        foreach (var p in ports)
        {
            // A port that fails all retries is skipped, and the host still listens on the others.
            if (TryListenTcp(p, out var tcp) && tcp != null)
            {
                _listeners.Add(tcp);
                _ports.Add(p);
            }
        }
    }

    public void Stop()
    {
        // Cancel and each listener's Stop are wrapped so that one failure does not keep the rest
        // from being released.
        try { _cts?.Cancel(); } catch { }
        foreach (var l in _listeners)
        {
            try { l.Stop(); } catch { }
        }
        _listeners.Clear();
        _ports.Clear();
        // Accept tasks are not awaited; they end when cancellation or the stopped listener
        // interrupts AcceptTcpClientAsync.
        _acceptTasks.Clear();
        _cts = null;
    }

    private bool TryListenTcp(int port, out TcpListener? listener)
    {
        listener = null;
        // Makes up to four bind attempts. After each failure it records the error, tries to free
        // the port from another POS process and waits 350 ms, so a port that never frees costs
        // about 1.4 s plus netstat time.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                // IPAddress.Any listens on all IPv4 interfaces, so other machines on the LAN can
                // connect.
                var l = new TcpListener(IPAddress.Any, port);
                l.Start();
                listener = l;
                var ct = _cts!.Token;
                _acceptTasks.Add(Task.Run(() => AcceptLoopAsync(l, ct)));
                return true;
            }
            catch (Exception ex)
            {
                LastStartError = ex.Message;
                TryStopOtherMyShopPosOnPort(port);
                Thread.Sleep(350);
            }
        }

        return false;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        // Each accepted client runs on its own pool task, so a slow client does not hold up
        // further accepts.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                _ = Task.Run(() => HandleClient(client), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Other accept errors pause 300 ms before the next attempt, so the loop does not
                // spin on repeated failures.
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }
    }

    private void HandleClient(TcpClient client)
    {
        NetworkStream? stream = null;
        try
        {
            stream = client.GetStream();
            // The 15-second timeouts limit how long a stalled client can hold a handler thread; a
            // timeout surfaces as an exception caught below.
            stream.ReadTimeout = 15000;
            stream.WriteTimeout = 15000;

            var raw = ReadRequest(stream);
            // Null means the client closed without sending anything, and that is answered like a
            // PING.
            if (raw == null)
            {
                WriteJson(stream, PingV2Json);
                return;
            }

            var (method, path, body) = ParseHttp(raw);
            string response;
            try
            {
                // A null from the license service means no route matched, and FallbackJson chooses
                // the reply.
                response = _license.HandleHttp(method, path, body) ?? FallbackJson(path);
            }
            catch (Exception ex)
            {
                response = FailJson("Server error: " + ex.GetBaseException().Message);
            }

            WriteJson(stream, response);
        }
        catch (Exception ex)
        {
            // Reached when reading, parsing or writing fails. An error reply is attempted on the
            // open stream, and a second write failure is ignored.
            if (stream != null)
            {
                try { WriteJson(stream, FailJson(ex.GetBaseException().Message)); } catch { }
            }
        }
        finally
        {
            // Runs on every path, so the socket is released even when writing the response fails.
            try { client.Close(); } catch { }
            client.Dispose();
        }
    }

    /// <summary>Unhandled activation routes get an error; any other unhandled route answers with the PING v2 payload.</summary>
    private static string FallbackJson(string path)
    {
        // The match is case-insensitive and by substring, so a prefix or query string does not
        // hide an activation route.
        var p = (path ?? "").ToLowerInvariant();
        if (p.Contains("counter/activate"))
            return FailJson("Unknown LAN license route.");
        return PingV2Json;
    }

    private static string FailJson(string message)
    {
        // Backslashes are escaped before quotes so the quote escapes are not doubled, and CR/LF
        // become spaces; for example a"b becomes a\"b inside the JSON string.
        var safe = message.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        return "{\"success\":false,\"message\":\"" + safe + "\",\"key\":null}";
    }

    /// <summary>Read full HTTP/1.x request (headers + Content-Length body, or chunked when CL=0).</summary>
    private static byte[]? ReadRequest(NetworkStream stream)
    {
        var received = new List<byte>(4096);
        var buf = new byte[4096];
        var headerEnd = -1;

        // Reads until the blank line that ends the headers appears or 32 KB is buffered, decoding
        // the whole buffer again after each read to look for the separator.
        while (headerEnd < 0 && received.Count < 32 * 1024)
        {
            var n = stream.Read(buf, 0, buf.Length);
            if (n <= 0)
                break;
            received.AddRange(buf.AsSpan(0, n));
            headerEnd = Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(received)).IndexOf("\r\n\r\n", StringComparison.Ordinal);
        }

        if (received.Count == 0)
            return null;
        // When the headers never end, the bytes are returned as they are, and ParseHttp treats
        // them all as header text.
        if (headerEnd < 0)
            return received.ToArray();

        var headerText = Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(received)[..headerEnd]);
        // A client that sends Expect: 100-continue waits for this interim reply before sending its
        // body, so the reply must be written before reading further.
        if (headerText.Contains("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
        {
            var cont = Encoding.UTF8.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
            stream.Write(cont, 0, cont.Length);
            stream.Flush();
        }

        var contentLength = 0;
        var chunked = false;
        // The last parseable Content-Length line wins; an unparseable value leaves the length at
        // 0.
        foreach (var line in headerText.Split("\r\n", StringSplitOptions.None))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line["Content-Length:".Length..].Trim(), out var cl))
                contentLength = cl;
            if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase)
                && line.Contains("chunked", StringComparison.OrdinalIgnoreCase))
                chunked = true;
        }

        // Skipping 4 bytes passes the CRLFCRLF separator; bytes already read beyond it are body.
        var bodyStart = headerEnd + 4;
        if (contentLength > 0)
        {
            // Polls DataAvailable with 5 ms sleeps for at most 12 s. It stops at the declared
            // length or the 32 KB cap, and a short body is returned without error.
            var bodyDeadline = Environment.TickCount64 + 12000;
            while (received.Count - bodyStart < contentLength && received.Count < 32 * 1024 && Environment.TickCount64 < bodyDeadline)
            {
                if (stream.DataAvailable)
                {
                    var n = stream.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    received.AddRange(buf.AsSpan(0, n));
                }
                else
                    Thread.Sleep(5);
            }
        }
        else if (chunked)
        {
            // Blocks on Read until the zero-size chunk is seen, the peer closes or the cap is
            // reached; ReadTimeout limits each wait.
            while (!HasChunkedBodyComplete(CollectionsMarshal.AsSpan(received), bodyStart) && received.Count < 32 * 1024)
            {
                var n = stream.Read(buf, 0, buf.Length);
                if (n <= 0)
                    break;
                received.AddRange(buf.AsSpan(0, n));
            }
        }
        else
        {
            // With neither a length nor chunking, only data already waiting is taken, up to about
            // 512 body bytes, so bodyless requests return at once.
            while (stream.DataAvailable && received.Count - bodyStart < 512 && received.Count < 32 * 1024)
            {
                var n = stream.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                received.AddRange(buf.AsSpan(0, n));
            }
        }

        return received.ToArray();
    }

    private static (string method, string path, string? body) ParseHttp(byte[] raw)
    {
        var text = Encoding.UTF8.GetString(raw);
        var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var headerPart = split >= 0 ? text[..split] : text;
        string? body = null;
        if (split >= 0 && split + 4 <= raw.Length)
        {
            var contentLength = 0;
            foreach (var line in headerPart.Split("\r\n", StringSplitOptions.None))
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(line["Content-Length:".Length..].Trim(), out var cl))
                    contentLength = cl;
            }

            var bodyStart = split + 4;
            var remaining = raw.AsSpan(bodyStart);
            // The body is chosen in this order: a fully received Content-Length body, then a
            // decoded chunked body, then whatever follows the headers. With Content-Length 10,
            // only 6 bytes received and no chunking, those 6 bytes are returned.
            if (contentLength > 0 && remaining.Length >= contentLength)
                body = Encoding.UTF8.GetString(raw, bodyStart, contentLength);
            else if (IsChunked(headerPart))
                body = DecodeChunkedRequestBody(remaining);
            else if (bodyStart < raw.Length)
                body = text[(split + 4)..];
        }

        // The first non-empty line is the request line; "POST /x HTTP/1.1" gives POST and /x, and
        // missing parts default to GET and /.
        var reqLine = headerPart.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var parts = reqLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var method = parts.Length > 0 ? parts[0] : "GET";
        var path = parts.Length > 1 ? parts[1] : "/";
        return (method, path, body);
    }

    /// <summary>
    /// Matches when both words occur anywhere in the header text.
    /// </summary>
    private static bool IsChunked(string headers) =>
        headers.Contains("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase)
        && headers.Contains("chunked", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when terminal chunk (0-size) with final CRLF exists in <paramref name="raw"/>.</summary>
    private static bool HasChunkedBodyComplete(ReadOnlySpan<byte> raw, int bodyStart)
    {
        if (bodyStart >= raw.Length)
            return false;
        try
        {
            // Latin-1 maps each byte to one char, so string offsets equal byte offsets while
            // walking the chunk sizes.
            var text = Encoding.Latin1.GetString(raw[bodyStart..]);
            var pos = 0;
            while (pos < text.Length)
            {
                var lineEnd = text.IndexOf('\n', pos);
                if (lineEnd < 0)
                    return false;
                var sizeText = text[pos..lineEnd].TrimEnd('\r');
                // A size line that is not plain hex ends the check as incomplete.
                if (!int.TryParse(sizeText, System.Globalization.NumberStyles.HexNumber, null, out var chunkLen))
                    return false;
                if (chunkLen == 0)
                    return lineEnd + 1 <= text.Length;
                // Jumps over the chunk data and its CRLF; for "5\r\nhello\r\n0\r\n" it moves from
                // the 5 line to the 0 line, which returns true.
                pos = lineEnd + 1 + chunkLen;
                if (pos + 1 < text.Length && text[pos] == '\r')
                    pos++;
                if (pos < text.Length && text[pos] == '\n')
                    pos++;
            }
        }
        catch { }

        return false;
    }

    private static string? DecodeChunkedRequestBody(ReadOnlySpan<byte> bodyBytes)
    {
        if (bodyBytes.Length == 0)
            return null;
        // The same Latin-1 mapping lets pos index bodyBytes directly when slicing chunk data.
        var text = Encoding.Latin1.GetString(bodyBytes);
        var outBytes = new List<byte>();
        var pos = 0;
        while (pos < text.Length)
        {
            var lineEnd = text.IndexOf('\n', pos);
            if (lineEnd < 0)
                break;
            var sizeText = text[pos..lineEnd].TrimEnd('\r');
            if (!int.TryParse(sizeText, System.Globalization.NumberStyles.HexNumber, null, out var chunkLen))
                break;
            pos = lineEnd + 1;
            // Stops at the terminal chunk, or at a chunk whose data has not fully arrived, and
            // keeps the chunks decoded so far.
            if (chunkLen == 0 || pos + chunkLen > text.Length)
                break;
            outBytes.AddRange(bodyBytes.Slice(pos, chunkLen));
            pos += chunkLen;
            if (pos < text.Length && text[pos] == '\r')
                pos++;
            if (pos < text.Length && text[pos] == '\n')
                pos++;
        }

        // If no chunk decoded, the raw body bytes are returned as UTF-8 text instead of null.
        return outBytes.Count > 0 ? Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(outBytes)) : Encoding.UTF8.GetString(bodyBytes);
    }

    private static void WriteJson(NetworkStream stream, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        // Every reply is 200 with Connection: close, so success or failure is carried only in the
        // JSON. Content-Length counts UTF-8 bytes, not characters.
        var header = "HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Type: application/json; charset=utf-8\r\n" +
                     $"Content-Length: {bytes.Length}\r\n\r\n";
        var headerBytes = Encoding.UTF8.GetBytes(header);
        stream.Write(headerBytes, 0, headerBytes.Length);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>Older POS processes may hold the port without answering HTTP — stop them so this handler can bind.</summary>
    private static void TryStopOtherMyShopPosOnPort(int port)
    {
        try
        {
            var myPid = Environment.ProcessId;
            // Skips this process and any process not named as the POS executable, so only another
            // POS instance on the port is killed.
            foreach (var pid in FindListeningPids(port))
            {
                if (pid == myPid || !IsMyShopPosProcess(pid))
                    continue;
                try
                {
                    using var p = Process.GetProcessById(pid);
                    // Kills the whole tree and waits up to 3 s so the socket is released before
                    // the caller retries.
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(3000);
                }
                catch
                { /* access denied / gone */ }
            }
        }
        catch { /* netstat unavailable */ }
    }

    private static bool IsMyShopPosProcess(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // Only the process name is compared, case-insensitively.
            return p.ProcessName.Equals("MyShopPOS", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static IReadOnlyList<int> FindListeningPids(int port)
    {
        var pids = new List<int>();
        try
        {
            using var p = new Process();
            p.StartInfo = new ProcessStartInfo
            {
                FileName = "netstat.exe",
                Arguments = "-ano",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            p.Start();
            // Output is read to the end before waiting, so a full output pipe cannot stall
            // netstat.
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(8000);
            var suffix = $":{port}";
            foreach (var line in text.Split('\n'))
            {
                if (!line.Contains("LISTENING", StringComparison.OrdinalIgnoreCase))
                    continue;
                // netstat -ano rows are protocol, local address, foreign address, state and PID,
                // so the PID is the last column.
                var parts = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4)
                    continue;
                var local = parts[1];
                if (local.EndsWith(suffix, StringComparison.Ordinal) || local.Contains(suffix + "]", StringComparison.Ordinal))
                {
                    if (int.TryParse(parts[^1], out var owner) && owner > 0)
                        pids.Add(owner);
                }
            }
        }
        catch { }

        // Distinct removes repeats, since one PID can appear on several listening rows for the
        // same port.
        return pids.Distinct().ToList();
    }

    public void Dispose() => Stop();
}
