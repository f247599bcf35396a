/*
 * Talks to a hub's JSON API over HttpClient: it builds URLs from validated ids, fetches handler
 * entries and parses them into HubHandlerInfo, fetches images as bytes, probes /health, and
 * streams packages to disk while hashing them with SHA-256. The HttpClient timeout is infinite, so
 * each request runs under a linked cancellation token with its own timeout. Network errors and
 * timeouts become HubUnavailableException with a localized message, but when the caller's own
 * token was cancelled the original exception passes through. A 404 on a string fetch yields null,
 * and a failed or mismatched download deletes the destination file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nucleus.Coop.Services.Startup;
using Nucleus.Gaming;
using Nucleus.Gaming.Coop.Generic;
using Nucleus.Gaming.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Nucleus.Coop.Services.Handlers
{
    /// <summary>Thrown when the hub cannot be reached or gave an unexpected answer.</summary>
    public sealed class HubUnavailableException : Exception
    {
        /// <summary>
        /// The optional inner exception carries the underlying network, timeout or JSON error.
        /// </summary>
        public HubUnavailableException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// The downloaded archive did not match the SHA-256 the hub announced for that version.
    /// </summary>
    public sealed class PackageChecksumException : Exception
    {
        /// <summary>
        /// The localized message receives both hashes, which are also kept as properties for
        /// callers.
        /// </summary>
        public PackageChecksumException(string expected, string actual)
            : base(I18n.T("host.hub.errors.checksumMismatch", new { actual, expected }))
        {
            Expected = expected;
            Actual = actual;
        }

        public string Expected { get; }
        public string Actual { get; }
    }

    /// <summary>The hub's package offer: what to expect at /handlers/{id}/download?version=N.</summary>
    public sealed class HubPackageInfo
    {
        /// <summary>
        /// -1 matches what the parser stores when the JSON version is missing or not an integer.
        /// </summary>
        public int Version { get; set; } = -1;
        /// <summary>
        /// Holds lowercase hex, or "" when the hub's value was not 64 hex digits;
        /// DownloadToFileAsync rejects "" before sending any request.
        /// </summary>
        public string Sha256 { get; set; } = "";
        /// <summary>
        /// 0 when sizeBytes is missing or does not parse as a long.
        /// </summary>
        public long SizeBytes { get; set; }
        public string FileName { get; set; } = "";
    }

    /// <summary>A handler entry as published by the hub.</summary>
    public sealed class HubHandlerInfo
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string GameName { get; set; } = "";
        public string CoverImageId { get; set; } = "";
        /// <summary>The newest published version; -1 while nothing is published yet.</summary>
        public int Version { get; set; } = -1;
        public string Url { get; set; } = "";
        /// <summary>
        /// Stays null when the JSON has no currentVersion object.
        /// </summary>
        public HubPackageInfo Package { get; set; }
        /// <summary>
        /// Holds only image ids that match ImageIdPattern; other entries are dropped during
        /// parsing.
        /// </summary>
        public List<string> ScreenshotIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// Reads the handler catalog of the Nucleus Hub (plain HTTPS GET/JSON) and downloads
    /// packages. Downloads are checksum-verified against the SHA-256 the hub announced.
    /// Other sites can pass their own root URL.
    /// </summary>
    public sealed class HubClient : IDisposable
    {
        /// <summary>
        /// Read once when the type initializes; the environment variable replaces the default root.
        /// IgdbImageUrl appends the size straight after it, so the root is expected to end with a
        /// slash.
        /// </summary>
        public static readonly string IgdbImageRoot = Environment.GetEnvironmentVariable("NUCLEUS_HUB_IMAGES") ?? "https://images.igdb.com/igdb/image/upload/";

        /// <summary>
        /// Hub ids are 1 to 64 ASCII letters or digits, with no separators, so a valid id can only
        /// fill one path segment.
        /// </summary>
        private static readonly Regex HubIdPattern = new Regex("^[A-Za-z0-9]{1,64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Image ids additionally allow underscore and hyphen.
        /// </summary>
        private static readonly Regex ImageIdPattern = new Regex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 hex digits, the hex length of a 32-byte SHA-256.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// One client per instance; Dispose releases it together with its handler.
        /// </summary>
        private readonly HttpClient http;

        public HubClient(string siteUrl = null, HttpMessageHandler handler = null)
        {
            // A null argument uses HubSite.Url; otherwise a null result from Normalize throws
            // ArgumentException.
            SiteUrl = siteUrl == null
                ? HubSite.Url
                : HubSite.Normalize(siteUrl) ??
                  throw new ArgumentException("Not an absolute http(s) URL.", nameof(siteUrl));
            // All API URLs append relative paths such as "health" and "handlers/" directly to this
            // base.
            ApiBase = HubSite.ApiUrl(SiteUrl);
            // Runs before any request so TLS 1.2 is enabled process-wide for this and every later
            // connection.
            EnsureTls12();
            if (handler == null)
            {
                // The default handler accepts a server certificate only when validation reported
                // no SSL policy errors, and decompresses gzip and deflate bodies.
                handler = new WebRequestHandler
                {
                    ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        errors == SslPolicyErrors.None,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                };
            }
            http = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NucleusCoop/3.0.0-beta-7");
        }

        public string SiteUrl { get; }
        public string ApiBase { get; }
        /// <summary>
        /// The authority is the host plus any non-default port; it is used in status log lines.
        /// </summary>
        public string DisplayName => new Uri(SiteUrl).Authority;
        /// <summary>
        /// Applies to GetStringAsync calls made through GetHandlerAsync, covering request and body
        /// read.
        /// </summary>
        public TimeSpan ApiTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan ImageTimeout { get; set; } = TimeSpan.FromSeconds(20);
        /// <summary>Longest gap between received chunks of a package download.</summary>
        public TimeSpan DownloadIdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// ApiBase plus "health"; PingAsync probes this URL.
        /// </summary>
        public string HealthUrl => ApiBase + "health";

        /// <summary>Ids are letters and digits only; anything else never reaches a path.</summary>
        public static bool IsValidHubId(string id)
        {
            // Null returns false instead of throwing.
            return id != null && HubIdPattern.IsMatch(id);
        }

        public string HandlerUrl(string handlerId)
        {
            // The id is still escaped, since this method itself does not check it against
            // HubIdPattern.
            return ApiBase + "handlers/" + Uri.EscapeDataString(handlerId);
        }

        public string PackageUrl(string handlerId, int version, bool countDownload)
        {
            // ToString binds to version, not to the whole expression. Example: id "Abc1", version
            // 3, countDownload false gives ApiBase +
            // "handlers/Abc1/download?version=3&count=false"; with countDownload true nothing is
            // appended.
            return HandlerUrl(handlerId) + "/download?version=" + version
                .ToString(CultureInfo.InvariantCulture) + (countDownload ? "" : "&count=false");
        }

        public static string IgdbImageUrl(string imageId, string size)
        {
            // Example: id "abc" with size "t_cover_big" gives the root followed by
            // "t_cover_big/abc.jpg".
            return IgdbImageRoot + size + "/" + Uri.EscapeDataString(imageId) + ".jpg";
        }

        public static string CoverUrl(string coverImageId)
        {
            return IgdbImageUrl(coverImageId, "t_cover_big");
        }

        /// <summary>Validates a SHA-256 given as 64 hex characters; normalizes case.</summary>
        public static string NormalizeSha256(string value)
        {
            // Null, wrong length or a non-hex character yields null; lowercasing lets the result
            // be compared ordinally with ToHex output.
            if (value == null || !Sha256Pattern.IsMatch(value))
                return null;
            return value.ToLowerInvariant();
        }

        public static string ToHex(byte[] hash)
        {
            // Two lowercase hex characters per byte, so a 32-byte hash becomes 64 characters.
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>Parses the hub handler JSON; returns null when it is not a valid catalog entry.</summary>
        public static HubHandlerInfo ParseHandler(string json)
        {
            // Blank input gives null; malformed JSON throws a JsonException from JToken.Parse,
            // which GetHandlerAsync wraps.
            if (string.IsNullOrWhiteSpace(json))
                return null;
            // A top-level array or scalar is not an object and yields null.
            var root = JToken.Parse(json) as JObject;
            if (root == null)
                return null;
            var id = Text(root["id"]);
            // The id must be a non-empty JSON string; a numeric id reads as "" through Text and
            // rejects the entry.
            if (id.Length == 0)
                return null;

            var handler = new HubHandlerInfo
            {
                Id = id,
                Title = Text(root["title"]),
                GameName = Text(root["gameName"]),
                CoverImageId = Text(root["coverImageId"]),
                Version = Int(root["version"]),
                Url = Text(root["url"]),
            };

            // The package block is optional; without it Package stays null.
            var package = root["currentVersion"] as JObject;
            if (package != null)
            {
                handler.Package = new HubPackageInfo
                {
                    Version = Int(package["version"]),
                    Sha256 = NormalizeSha256(Text(package["sha256"])) ?? "",
                    SizeBytes = long.TryParse(package["sizeBytes"]?.ToString(), out var size) ? size : 0,
                    FileName = Text(package["fileName"]),
                };
            }

            var screenshots = root["screenshots"] as JArray;
            if (screenshots != null)
            {
                foreach (var item in screenshots)
                {
                    var screenshot = item as JObject;
                    // Non-object entries give "", which fails the pattern because it needs at
                    // least one character, so they are skipped.
                    var imageId = screenshot != null ? Text(screenshot["imageId"]) : "";
                    if (ImageIdPattern.IsMatch(imageId))
                        handler.ScreenshotIds.Add(imageId);
                }
            }
            return handler;
        }

        /// <summary>Fetches one handler; returns null when the hub does not know the id (404).</summary>
        public async Task<HubHandlerInfo> GetHandlerAsync(string handlerId, CancellationToken cancellationToken)
        {
            // An invalid id returns null without any request, the same answer as an unknown id.
            if (!IsValidHubId(handlerId))
                return null;
            // Null here means the hub answered 404.
            var json = await GetStringAsync(HandlerUrl(handlerId), ApiTimeout, cancellationToken)
                .ConfigureAwait(false);
            try
            {
                // A response that ParseHandler rejects also comes back as null.
                return json == null ? null : ParseHandler(json);
            }
            catch (JsonException e)
            {
                // Only JSON errors are wrapped; other exceptions propagate unchanged.
                throw new HubUnavailableException(
                    I18n.T("host.hub.errors.unexpectedAnswer"), e);
            }
        }

        /// <summary>
        /// Liveness probe against <c>/health</c>. True only on a prompt success status, so a captive
        /// portal, proxy block or missing mirror reads as offline instead of hanging the app.
        /// </summary>
        public async Task<bool> PingAsync(CancellationToken cancellationToken)
        {
            // The 6-second cap is fixed and independent of ApiTimeout.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                try
                {
                    // ResponseContentRead makes the timeout cover the whole body, not just the
                    // headers.
                    using (var response = await http.GetAsync(HealthUrl,
                        HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false))
                        return response.IsSuccessStatusCode;
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Any failure, including the 6-second timeout, reads as offline; if the caller
                    // cancelled, the filter is false and the exception propagates.
                    return false;
                }
            }
        }

        public async Task<string> GetStringAsync(string url, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The timeout covers connect, headers and body because the whole content is read
                // before returning.
                linked.CancelAfter(timeout);
                try
                {
                    using (var response = await http.GetAsync(url,
                        HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false))
                    {
                        // 404 is the one failure status mapped to null; every other non-success
                        // status throws.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            return null;
                        if (!response.IsSuccessStatusCode)
                            throw new HubUnavailableException(FailureMessage(false, response));
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception e) when (IsNetworkFailure(e, cancellationToken))
                {
                    // If the filter passed, the caller did not cancel, so a cancelled linked
                    // source means the timeout fired and the timeout message is used.
                    throw Unavailable(e, linked.IsCancellationRequested);
                }
            }
        }

        public async Task<byte[]> GetBytesAsync(string url, CancellationToken cancellationToken)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Unlike GetStringAsync, a 404 here throws like any other failure status.
                linked.CancelAfter(ImageTimeout);
                try
                {
                    using (var response = await http.GetAsync(url,
                        HttpCompletionOption.ResponseContentRead, linked.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new HubUnavailableException(FailureMessage(false, response));
                        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception e) when (IsNetworkFailure(e, cancellationToken))
                {
                    throw Unavailable(e, linked.IsCancellationRequested);
                }
            }
        }

        /// <summary>
        /// Streams the URL into <paramref name="destination"/> and verifies the SHA-256 the hub
        /// announced. Progress is 0-100, or null while the size is unknown.
        /// </summary>
        public async Task DownloadToFileAsync(string url, string destination,
            string expectedSha256, IProgress<int?> progress, CancellationToken cancellationToken)
        {
            // validated before the request even goes out
            var expected = NormalizeSha256(expectedSha256) ??
                           throw new ArgumentException("Not a SHA-256 in hex.", nameof(expectedSha256));

            // One linked source serves as a per-chunk idle timer plus the caller's cancellation.
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // only the gap between two chunks is limited, not the whole download
                idle.CancelAfter(DownloadIdleTimeout);
                try
                {
                    string actualSha256;
                    // ResponseHeadersRead streams the body instead of buffering the whole package;
                    // the idle timer also bounds the wait for headers.
                    using (var response = await http.GetAsync(url,
                        HttpCompletionOption.ResponseHeadersRead, idle.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new HubUnavailableException(FailureMessage(true, response));

                        // Null when the server sends no Content-Length, in which case progress
                        // stays null throughout.
                        var total = response.Content.Headers.ContentLength;
                        using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var target = new FileStream(destination, FileMode.Create,
                            FileAccess.Write, FileShare.None, 81920, useAsync: true))
                        using (var sha = SHA256.Create())
                        {
                            var buffer = new byte[81920];
                            long done = 0;
                            var lastPercent = -1;
                            // Reports 0 at start when the size is known, null otherwise.
                            progress?.Report(total > 0 ? 0 : (int?)null);
                            while (true)
                            {
                                // CancelAfter restarts the timer before each read, so only a
                                // single 30-second gap fails: a download lasting ten minutes
                                // succeeds if every read returns within that time.
                                idle.CancelAfter(DownloadIdleTimeout);
                                var read = await source.ReadAsync(buffer, 0, buffer.Length, idle.Token)
                                    .ConfigureAwait(false);
                                if (read == 0)
                                    break;
                                // Hashes exactly the bytes that are then written, so the hash
                                // describes the file contents.
                                sha.TransformBlock(buffer, 0, read, null, 0);
                                await target.WriteAsync(buffer, 0, read, idle.Token).ConfigureAwait(false);
                                done += read;
                                if (total > 0)
                                {
                                    // Example: 40,960 of 163,840 bytes gives 25; Min caps at 100
                                    // if more bytes arrive than announced, and a report goes out
                                    // only when the percent changes.
                                    var percent = (int)Math.Min(100, done * 100 / total.Value);
                                    if (percent != lastPercent)
                                    {
                                        lastPercent = percent;
                                        progress?.Report(percent);
                                    }
                                }
                            }
                            // An empty final block completes the hash so sha.Hash can be read.
                            sha.TransformFinalBlock(buffer, 0, 0);
                            // Lowercase hex, the same form NormalizeSha256 produced for expected,
                            // so an ordinal comparison suffices.
                            actualSha256 = ToHex(sha.Hash);
                        }
                    }

                    // The file streams are closed by now, which lets TryDelete in the catch remove
                    // the mismatched file.
                    if (!string.Equals(actualSha256, expected, StringComparison.Ordinal))
                        throw new PackageChecksumException(expected, actualSha256);
                }
                catch (Exception e)
                {
                    // Every failure, including checksum mismatch and caller cancellation, removes
                    // the partial or mismatched file first.
                    TryDelete(destination);
                    // Network failures and idle timeouts become HubUnavailableException; checksum,
                    // file and caller-cancellation errors are rethrown as they are.
                    if (IsNetworkFailure(e, cancellationToken))
                        throw Unavailable(e, idle.IsCancellationRequested);
                    throw;
                }
            }
        }

        public void Dispose()
        {
            http.Dispose();
        }

        private static string Text(JToken token)
        {
            // Non-string tokens, such as numbers, give "" rather than being converted.
            return token != null && token.Type == JTokenType.String ? (string)token : "";
        }

        private static int Int(JToken token)
        {
            // Floats, strings, missing values and integers beyond the int range all give -1.
            return token != null && token.Type == JTokenType.Integer && int.TryParse(token.ToString(), out var value)
                ? value
                : -1;
        }

        private static string FailureMessage(bool download, HttpResponseMessage response)
        {
            // 429 means the hub is rate limiting requests.
            if (response.StatusCode == (HttpStatusCode)429)
            {
                // Only a Retry-After given as seconds has a Delta; a date form falls through to
                // the plain busy message.
                var retry = response.Headers.RetryAfter?.Delta;
                if (retry.HasValue)
                {
                    // Rounds up with a floor of 1: 0.2 seconds reads as 1, 2.1 seconds as 3.
                    var seconds = Math.Max(1, (int)Math.Ceiling(retry.Value.TotalSeconds));
                    return download
                        ? I18n.T("host.hub.errors.downloadBusyRetryIn", new { seconds })
                        : I18n.T("host.hub.errors.busyRetryIn", new { seconds });
                }
                return download
                    ? I18n.T("host.hub.errors.downloadBusy")
                    : I18n.T("host.hub.errors.busy");
            }
            // Numeric status text, such as "503", passed with the reason phrase.
            var code = ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
            return download
                ? I18n.T("host.hub.errors.downloadHttpStatus", new { code, reason = response.ReasonPhrase ?? "" })
                : I18n.T("host.hub.errors.httpStatus", new { code, reason = response.ReasonPhrase ?? "" });
        }

        internal static void EnsureTls12()
        {
            var protocols = ServicePointManager.SecurityProtocol;
            // Tls12 is only added, never removing other protocols; a value of 0 (system default)
            // is left for the OS to choose.
            if ((protocols & SecurityProtocolType.Tls12) == 0 && protocols != 0)
                ServicePointManager.SecurityProtocol = protocols | SecurityProtocolType.Tls12;
        }

        private static bool IsNetworkFailure(Exception e, CancellationToken callerToken)
        {
            // Caller cancellation is never treated as a network failure, so its
            // OperationCanceledException reaches the caller unchanged.
            if (callerToken.IsCancellationRequested)
                return false;
            // With the caller not cancelled, an OperationCanceledException here comes from a
            // linked timeout.
            return e is HttpRequestException || e is WebException ||
                   e is OperationCanceledException || e is IOException;
        }

        private static HubUnavailableException Unavailable(Exception e, bool timedOut)
        {
            // An exception that is already HubUnavailableException is returned unchanged.
            if (e is HubUnavailableException hue)
                return hue;
            // The inner exception's message is preferred because HttpRequestException often wraps
            // the actual socket or WebException cause.
            return new HubUnavailableException(
                timedOut || e is OperationCanceledException
                    ? I18n.T("host.hub.errors.timeout")
                    : I18n.T("host.hub.errors.unreachable",
                        new { detail = e.InnerException?.Message ?? e.Message }), e);
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Delete errors are swallowed so the exception that triggered cleanup is the one
                // the caller sees.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
