/*
 * Downloads an update description and hashed content chunks, following redirects by hand so that
 * each hop is checked against the scheme rules before it is requested. Send resolves redirects and
 * returns the final response. Manifest reads that response into memory, up to a size cap. Chunk
 * resumes a compressed download into a partial file, checks its size and hash, decompresses it and
 * checks the result before storing it under its hash. A size or hash mismatch deletes the partial
 * file, so the next attempt starts from zero.
 */
using System.IO.Compression;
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
        // The default handler leaves redirects to Send and does not decompress, so the bytes
        // counted and hashed are exactly the bytes the server sent.
        HttpMessageHandler inner = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None
        };
        // With no client timeout, time limits come only from the tokens passed in, such as the
        // 45-second deadline in Manifest.
        http = new(inner)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZentaLio/1.0.0");
    }

    public void Dispose() => http.Dispose();

    public void ValidateUri(Uri uri)
    {
        if (uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
            (uri.Scheme != Uri.UriSchemeHttps &&
             (!loopback || uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidDataException("Updates must use HTTPS.");
    }

    private async Task<HttpResponseMessage> Send(Uri uri, long start, CancellationToken token)
    {
        // The loop makes at most five requests, the first plus four redirects; a fifth redirect
        // ends in the exception below.
        int redirects = 0;
        while (redirects <= 4)
        {
            ValidateUri(uri);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // An open-ended range asks for the bytes from start to the end, and the same range is
            // sent again after each redirect.
            if (start > 0) request.Headers.Range = new(start, null);
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            int status = (int)response.StatusCode;
            if (status is 301 or 302 or 303 or 307 or 308)
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (location is null) throw new IOException("Invalid download redirect.");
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
        // EnsureSuccessStatusCode accepts any 2xx status, so this narrows it to 200 and rejects,
        // for example, a 206.
        if (response.StatusCode != HttpStatusCode.OK)
            throw new IOException("Unexpected manifest response.");
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The size is checked before writing, so the buffer never holds more than 16 MiB.
            if (output.Length + read > 16 * 1024 * 1024)
                throw new InvalidDataException("Update description too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Leaves the verified chunk at its hash below cache. The Brotli download form collects in a
    /// partial file, so a cancelled or failed download resumes from the bytes already received.
    /// </summary>
    public async Task Chunk(Uri feed, Chunk chunk, string cache, IProgress<long>? progress, CancellationToken token)
    {
        string stored = Paths.Under(cache, chunk.Hash);
        // A cached file with the right hash means nothing is fetched.
        if (File.Exists(stored) && await Wire.HashFile(stored, token) == chunk.Hash) return;
        string partial = Paths.Under(cache, chunk.DownloadHash + ".partial");
        // If the partial file already holds DownloadSize bytes or more, no request is made and the
        // checks below decide; an oversized file fails them and is deleted.
        long start = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (start < chunk.DownloadSize)
        {
            using var response = await Send(new Uri(feed, "chunks/" + chunk.DownloadHash), start, token);
            // A 206 continues the partial file; a 200 sends the whole download, so it starts over.
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.PartialContent))
                throw new IOException($"Download failed ({(int)response.StatusCode}).");
            await using var input = await response.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(partial, response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                // The limit counts bytes kept from earlier attempts as well, while progress
                // reports only the bytes of each read.
                if (output.Length + read > chunk.DownloadSize)
                {
                    await output.DisposeAsync();
                    Fail(partial, "A download was larger than the release says.");
                }
                output.Write(buffer, 0, read);
                progress?.Report(read);
            }
        }
        if (new FileInfo(partial).Length != chunk.DownloadSize || await Wire.HashFile(partial, token) != chunk.DownloadHash)
            Fail(partial, "A downloaded file was damaged. Try again.");
        using var extracted = new MemoryStream();
        // The loop ends once the output passes Size, dropping that last read, so output can never
        // exceed Size plus one 64 KiB buffer.
        await using (var brotli = new BrotliStream(File.OpenRead(partial), CompressionMode.Decompress))
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await brotli.ReadAsync(buffer, token)) > 0 && extracted.Length <= chunk.Size) extracted.Write(buffer, 0, read);
        }
        if (extracted.Length != chunk.Size || Wire.Hash(extracted.GetBuffer().AsSpan(0, (int)extracted.Length)) != chunk.Hash)
            Fail(partial, "A downloaded file did not match the release. Try again.");
        // The partial file is removed only after the verified content has been written.
        Paths.AtomicWrite(stored, extracted.ToArray());
        File.Delete(partial);
    }

    /// <summary>
    /// Deleting before throwing makes the next call request the whole download again.
    /// </summary>
    static void Fail(string partial, string message)
    {
        File.Delete(partial);
        throw new InvalidDataException(message);
    }
}
