/*
 * Sends a single HTTP/1.1 GET or POST over a raw TcpClient and reads the whole reply into memory.
 * Each call opens its own connection with Connection: close and writes the request. It reads until
 * the server closes the stream, the deadline passes or the byte cap is hit, then splits headers
 * from body and honours Content-Length. Results are tuples: Ok is true only for a 200 status line,
 * and every error, including exceptions, comes back with Ok false and a message.
 */
using System.Net.Sockets;
using System.Text;

namespace POS.Data.Services;

/// <summary>
/// Minimal HTTP/1.1 client over LAN TcpClient — for large JSON bodies (multi-MB sync).
/// </summary>
public static class LanRawHttp
{
    /// <summary>
    /// A blank path becomes "/" and a missing leading slash is added. The connect wait is capped at
    /// 30 seconds even when timeoutMs is larger, while reading uses the full timeoutMs.
    /// </summary>
    public static (bool Ok, string Body, string? Error) Get(
        string host,
        int port,
        string path,
        int timeoutMs = 120000,
        int maxBytes = 32000000)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (false, "", "Host missing.");
        if (port is < 1 or > 65535)
            return (false, "", "Invalid port.");
        path = string.IsNullOrWhiteSpace(path) ? "/" : path.Trim();
        if (!path.StartsWith('/'))
            path = "/" + path;

        try
        {
            using var client = new TcpClient();
            var ar = client.BeginConnect(host.Trim(), port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(Math.Min(timeoutMs, 30000)))
                return (false, "", "Connect timeout.");
            client.EndConnect(ar);
            client.ReceiveTimeout = timeoutMs;
            client.SendTimeout = timeoutMs;

            using var stream = client.GetStream();
            // Connection: close asks the server to end the stream after replying, which is where
            // ReadAll stops.
            var req = $"GET {path} HTTP/1.1\r\nHost: {host}\r\nConnection: close\r\nAccept: application/json\r\n\r\n";
            var reqBytes = Encoding.UTF8.GetBytes(req);
            stream.Write(reqBytes, 0, reqBytes.Length);
            stream.Flush();

            var raw = ReadAll(stream, timeoutMs, maxBytes);
            if (raw.Length == 0)
                return (false, "", "Empty response from server.");

            var responseText = Encoding.UTF8.GetString(raw);
            var headerEnd = responseText.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0)
                return (false, responseText, "Bad HTTP response (no headers).");

            var statusLine = responseText.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            var bodyStart = headerEnd + 4;
            var bodySlice = raw.AsSpan(bodyStart);
            var body = ExtractBody(responseText[..headerEnd], bodySlice);
            if (body == null)
                return (false, responseText, "Could not read response body.");

            // Only a status line containing " 200 " counts as success. Any other status returns
            // the body with the status line as the error.
            var ok = statusLine.Contains(" 200 ", StringComparison.Ordinal);
            return (ok, body, ok ? null : statusLine.Trim());
        }
        catch (Exception ex)
        {
            return (false, "", ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Follows the same flow as Get, but sends the JSON with a Content-Length header and uses one
    /// timeout for both connect and read.
    /// </summary>
    public static (bool Ok, string Body, string? Error) PostJson(
        string host,
        int port,
        string path,
        string jsonBody,
        int timeoutMs = 15000)
    {
        if (string.IsNullOrWhiteSpace(host))
            return (false, "", "Host missing.");
        if (port is < 1 or > 65535)
            return (false, "", "Invalid port.");
        path = string.IsNullOrWhiteSpace(path) ? "/" : path.Trim();
        if (!path.StartsWith('/'))
            path = "/" + path;

        try
        {
            using var client = new TcpClient();
            var ar = client.BeginConnect(host.Trim(), port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                return (false, "", "Connect timeout.");
            client.EndConnect(ar);
            client.ReceiveTimeout = timeoutMs;
            client.SendTimeout = timeoutMs;

            using var stream = client.GetStream();
            // Content-Length is the UTF-8 byte count rather than the string length, so non-ASCII
            // text is sized correctly.
            var bodyBytes = Encoding.UTF8.GetBytes(jsonBody);
            var req = $"POST {path} HTTP/1.1\r\nHost: {host}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                      $"Content-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
            var reqBytes = Encoding.UTF8.GetBytes(req);
            stream.Write(reqBytes, 0, reqBytes.Length);
            stream.Write(bodyBytes, 0, bodyBytes.Length);
            stream.Flush();

            var raw = ReadAll(stream, timeoutMs);
            if (raw.Length == 0)
                return (false, "", "Empty response from server.");

            return ParseHttpResponse(raw);
        }
        catch (Exception ex)
        {
            return (false, "", ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// The status line is the first non-empty line, and the body starts after the blank line that
    /// ends the headers.
    /// </summary>
    private static (bool Ok, string Body, string? Error) ParseHttpResponse(byte[] raw)
    {
        var responseText = Encoding.UTF8.GetString(raw);
        var headerEnd = responseText.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headerEnd < 0)
            return (false, responseText, "Bad HTTP response (no headers).");

        var statusLine = responseText.Split("\r\n", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var bodyStart = headerEnd + 4;
        var bodySlice = raw.AsSpan(bodyStart);
        var body = ExtractBody(responseText[..headerEnd], bodySlice);
        if (body == null)
            return (false, responseText, "Could not read response body.");

        var ok = statusLine.Contains(" 200 ", StringComparison.Ordinal);
        return (ok, body, ok ? null : statusLine.Trim());
    }

    /// <summary>
    /// Reads 16 KB chunks until the stream ends (Read returns 0 or less), an IOException such as a
    /// receive timeout occurs, the deadline passes, or maxBytes is reached. Whatever has been read
    /// so far is returned. The cap is checked before each read, so the result can exceed maxBytes
    /// by up to one chunk.
    /// </summary>
    private static byte[] ReadAll(NetworkStream stream, int timeoutMs, int maxBytes = 32000000)
    {
        var buffer = new List<byte>(8192);
        var chunk = new byte[16 * 1024];
        var deadline = Environment.TickCount64 + timeoutMs;
        while (Environment.TickCount64 < deadline && buffer.Count < maxBytes)
        {
            int read;
            try
            {
                // The short sleep when no data is waiting keeps the loop from spinning. Read still
                // blocks until data arrives or the receive timeout fires.
                if (!stream.DataAvailable)
                    Thread.Sleep(25);
                read = stream.Read(chunk, 0, chunk.Length);
            }
            catch (IOException)
            {
                break;
            }

            if (read <= 0)
                break;
            buffer.AddRange(chunk.AsSpan(0, read));
        }

        return buffer.ToArray();
    }

    /// <summary>
    /// The last parsable Content-Length header wins. With a positive length, the body must hold at
    /// least that many bytes or null is returned, and any extra bytes are ignored. Without a
    /// length, all received bytes form the body, and no bytes give "". Transfer encodings are not
    /// decoded.
    /// </summary>
    private static string? ExtractBody(string headers, ReadOnlySpan<byte> bodyBytes)
    {
        var contentLength = 0;
        foreach (var line in headers.Split("\r\n", StringSplitOptions.None))
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(line["Content-Length:".Length..].Trim(), out var len))
                    contentLength = len;
            }
        }

        if (contentLength > 0)
            return bodyBytes.Length >= contentLength ? Encoding.UTF8.GetString(bodyBytes.Slice(0, contentLength)) : null;

        if (bodyBytes.Length > 0)
            return Encoding.UTF8.GetString(bodyBytes);

        return "";
    }
}
