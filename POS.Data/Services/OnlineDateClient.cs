namespace POS.Data.Services;

/// <summary>Internet date from the HTTP Date header of the licence server (POS_LICENSE_URL).</summary>
public static class OnlineDateClient
{
    /// <summary>Local date/time from the server's Date header; null when unreachable or the header is missing.</summary>
    public static DateTime? TryGet()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            using var req = new HttpRequestMessage(HttpMethod.Get, LicenseServerClient.BaseUrl.TrimEnd('/') + "/");
            // Any status carries a Date header, so the status code is not checked.
            using var res = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            return res.Headers.Date?.LocalDateTime;
        }
        catch
        {
            return null;
        }
    }
}
