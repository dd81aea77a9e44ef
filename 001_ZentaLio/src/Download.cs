using System.Net;
using System.Net.Http.Headers;

namespace ZentaLio;

/// <summary>Fetches update content over HTTPS, following a limited number of validated redirects.</summary>
public sealed class Download : IDisposable
{
    private readonly HttpClient http;
    private readonly bool loopback;

    public Download(bool allowLoopback = false, HttpMessageHandler? handler = null)
    {
        loopback = allowLoopback;
        // Automatic redirects stay off so every hop passes through ValidateUri; a caller-supplied
        // handler is used as given.
        HttpMessageHandler inner = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        http = new(inner)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaLio/1.0.0");
    }

    public void Dispose() => http.Dispose();

    public void ValidateUri(Uri uri)
    {
        // Rejects embedded credentials and fragments, and allows plain HTTP only for loopback
        // hosts when allowLoopback is set.
        if (uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
            (uri.Scheme != Uri.UriSchemeHttps &&
             (!loopback || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidDataException("Updates must use HTTPS.");
    }

    private async Task<HttpResponseMessage> Send(Uri uri, long start, CancellationToken token)
    {
        int redirects = 0;
        // The first request plus at most four redirects are sent; a fifth redirect ends the loop
        // and throws.
        while (redirects <= 4)
        {
            ValidateUri(uri);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // A positive start asks for the content from that byte offset onward.
            if (start > 0) request.Headers.Range = new(start, null);
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            int status = (int)response.StatusCode;
            if (status is 301 or 302 or 303 or 307 or 308)
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (location is null) throw new IOException("Invalid download redirect.");
                // A relative Location is resolved against the URI that returned it, and the next
                // pass validates the result again.
                uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                redirects++;
                continue;
            }
            return response;
        }
        throw new IOException("Too many download redirects.");
    }

    public async Task<byte[]> Manifest(Uri uri, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        using var response = await Send(uri, 0, deadline.Token);
        response.EnsureSuccessStatusCode();
        // Only a full 200 response is accepted; success codes like 206 are rejected here.
        if (response.StatusCode != HttpStatusCode.OK)
            throw new IOException("Unexpected manifest response.");
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // Throws once the running total would pass 16 MiB, before any of that chunk is
            // written.
            if (output.Length + read > 16 * 1024 * 1024)
                throw new InvalidDataException("Update description too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
}
