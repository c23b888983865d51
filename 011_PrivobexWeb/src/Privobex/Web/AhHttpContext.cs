/*
 * Adapts ASP.NET Core's HttpContext to a classic request object model. An AhHttpContext wraps one
 * request and builds Request, Response and Server views over it, and Current exposes it through an
 * AsyncLocal so code anywhere in the same async flow can reach it. Response output goes to an
 * in-memory buffer rather than the native body, so it can still be cleared, redirected or replaced
 * until FlushToClientAsync copies it out with a Content-Length. Query and form values are
 * converted lazily into case-insensitive NameValueCollections and then cached. Alongside are a
 * process-wide expiring cache, cache-header helpers, handler interfaces and a background-work
 * runner tied to a host stop token.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Privobex.Web
{
    /// <summary>
    /// The request being served, over ASP.NET Core's <see cref="HttpContext"/>.
    /// </summary>
    public sealed class AhHttpContext
    {
        /// <summary>
        /// An AsyncLocal flows into awaited continuations and into tasks started from the request,
        /// so concurrent requests each see their own context once the internal setter has assigned
        /// it.
        /// </summary>
        private static readonly AsyncLocal<AhHttpContext> current = new();
        /// <summary>
        /// A principal assigned through User, kept so that a non-claims principal is returned as it
        /// was given and not as its ClaimsPrincipal wrapper.
        /// </summary>
        private IPrincipal user;

        internal AhHttpContext(HttpContext nativeContext)
        {
            this.NativeContext = nativeContext;
            this.Request = new AhHttpRequest(nativeContext.Request);
            this.Response = new AhHttpResponse(nativeContext.Response);
            // Server gets this context so that ClearError can reset Error.
            this.Server = new AhHttpServerUtility(this);
        }

        public static AhHttpContext Current
        {
            get => current.Value;
            internal set => current.Value = value;
        }

        public HttpContext NativeContext { get; }
        public AhHttpRequest Request { get; }
        public AhHttpResponse Response { get; }
        public AhHttpServerUtility Server { get; }
        /// <summary>
        /// A per-request bag that starts empty with each context; a Hashtable returns null for a
        /// missing key.
        /// </summary>
        public IDictionary Items { get; } = new Hashtable();
        public IHttpAsyncHandler Handler { get; set; }
        /// <summary>Values kept for all requests until they expire.</summary>
        public AhCache Cache => AhCache.Instance;
        public Exception Error { get; internal set; }
        /// <summary>
        /// Cancelled when the client disconnects, because it is the native RequestAborted token.
        /// </summary>
        public CancellationToken CancellationToken => this.NativeContext.RequestAborted;

        public IPrincipal User
        {
            // Falls back to the native user until one is assigned here.
            get => this.user ?? this.NativeContext.User;
            set
            {
                // A null value clears the local override but leaves NativeContext.User as it was,
                // so the getter then returns the native user again.
                this.user = value;
                // ASP.NET Core's User must be a ClaimsPrincipal, so other IPrincipal
                // implementations are wrapped.
                if (value is ClaimsPrincipal cp)
                    this.NativeContext.User = cp;
                else if (value != null)
                    this.NativeContext.User = new ClaimsPrincipal(value);
            }
        }

        /// <summary>
        /// Lets the browser cache the response: sets Last-Modified and ETag, and answers 304 when the request already has them.
        /// Returns true when a 304 was sent and nothing more needs writing.
        /// </summary>
        public bool EnableCaching(DateTime lastModified, string eTag = null)
        {
            // The headers are set before the comparison, so a 304 still carries the validators.
            var headers = this.NativeContext.Response.Headers;
            headers.CacheControl = "public";
            // The "R" format is the RFC 1123 GMT form that HTTP date headers use; the value is
            // converted to UTC first.
            headers.LastModified = lastModified.ToUniversalTime().ToString("R");
            if (!string.IsNullOrEmpty(eTag))
                headers.ETag = "\"" + eTag.Trim('"') + "\"";

            var reqHeaders = this.NativeContext.Request.Headers;
            // With an eTag, only If-None-Match decides, compared as a whole string after trimming
            // quotes. Without one, If-Modified-Since decides, and a missing or unparsable header
            // gives false. The one-second allowance covers the header's lack of sub-second
            // precision: a lastModified of 10:00:00.700 is sent as 10:00:00, and an echoed
            // 10:00:00 passes because it is at least 09:59:59.700.
            bool notModified = !string.IsNullOrEmpty(eTag)
                ? reqHeaders.IfNoneMatch.ToString().Trim('"') == eTag.Trim('"')
                : DateTime.TryParse(reqHeaders.IfModifiedSince.ToString(), out var since) && since.ToUniversalTime() >= lastModified.ToUniversalTime().AddSeconds(-1);
            if (notModified)
                this.Response.StatusCode = 304;
            return notModified;
        }

        /// <summary>
        /// Returns the output stream, compressed with gzip when the client accepts it.
        /// </summary>
        public Stream GetOutputStreamWithCompression()
        {
            // A case-insensitive substring test on the raw Accept-Encoding header.
            if (this.NativeContext.Request.Headers.AcceptEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
            {
                this.NativeContext.Response.Headers.ContentEncoding = "gzip";
                // Because leaveOpen is true, disposing the gzip stream writes its final block but
                // keeps the response buffer open; the caller must dispose it before the response
                // is flushed, or the compressed body is incomplete.
                return new System.IO.Compression.GZipStream(this.Response.OutputStream, System.IO.Compression.CompressionLevel.Fastest, true);
            }
            return this.Response.OutputStream;
        }
    }

    public sealed class AhHttpServerUtility
    {
        private readonly AhHttpContext context;
        internal AhHttpServerUtility(AhHttpContext context) => this.context = context;
        public void ClearError() => this.context.Error = null;
        /// <summary>
        /// Resolves an application-relative path against the base directory, so "~/data/x.txt"
        /// becomes BaseDirectory plus "data/x.txt". TrimStart removes every leading ~ and /, so a
        /// null or empty path maps to the base directory itself.
        /// </summary>
        public string MapPath(string path) => Path.Combine(AppContext.BaseDirectory, (path ?? string.Empty).TrimStart('~', '/'));
    }

    public sealed class AhHttpRequest
    {
        /// <summary>
        /// Built on first access and reused for the rest of the request.
        /// </summary>
        private NameValueCollection queryString;
        private NameValueCollection form;
        /// <summary>
        /// The parsed native form, kept so that Files can reach the uploaded files after Form has
        /// been read.
        /// </summary>
        private IFormCollection nativeForm;

        internal AhHttpRequest(HttpRequest request) => this.NativeRequest = request;

        public HttpRequest NativeRequest { get; }
        public string HttpMethod => this.NativeRequest.Method;
        public string RequestType => this.NativeRequest.Method;
        /// <summary>
        /// Rebuilt on every access from the scheme, host, path base, path and query string.
        /// </summary>
        public Uri Url => new(this.NativeRequest.Scheme + "://" + this.NativeRequest.Host.Value + this.NativeRequest.PathBase + this.NativeRequest.Path + this.NativeRequest.QueryString);
        public string Path => this.NativeRequest.Path.Value;
        /// <summary>
        /// Unlike Url, this omits PathBase and the scheme and host.
        /// </summary>
        public string RawUrl => this.NativeRequest.Path + this.NativeRequest.QueryString;
        public string UserAgent => this.NativeRequest.Headers.UserAgent;
        /// <summary>
        /// Null when the connection reports no remote address.
        /// </summary>
        public string UserHostAddress => this.NativeRequest.HttpContext.Connection.RemoteIpAddress?.ToString();
        public Uri UrlReferrer => Uri.TryCreate(this.NativeRequest.Headers.Referer, UriKind.Absolute, out var u) ? u : null;
        public Stream InputStream => this.NativeRequest.Body;
        /// <summary>
        /// Always UTF-8, whatever charset the request declares.
        /// </summary>
        public Encoding ContentEncoding => Encoding.UTF8;
        /// <summary>The request's content type; empty when it has none.</summary>
        public string ContentType => this.NativeRequest.ContentType ?? string.Empty;
        public bool IsSecureConnection => this.NativeRequest.IsHttps;
        public IHeaderDictionary Headers => this.NativeRequest.Headers;
        public IRequestCookieCollection Cookies => this.NativeRequest.Cookies;
        /// <summary>
        /// A new collection holding only these two variables is built on every access, so changes
        /// made to it are lost.
        /// </summary>
        public NameValueCollection ServerVariables => new() { ["LOGON_USER"] = this.NativeRequest.HttpContext.User?.Identity?.Name, ["REMOTE_ADDR"] = this.UserHostAddress };

        public NameValueCollection QueryString => this.queryString ??= ToCollection(this.NativeRequest.Query.Select(q => (q.Key, q.Value)));

        public NameValueCollection Form
        {
            get
            {
                if (this.form == null)
                {
                    // The form is read synchronously over the async API, which blocks the thread,
                    // and only once per request. A non-form content type gives an empty collection
                    // and null files.
                    this.nativeForm = this.NativeRequest.HasFormContentType ? this.NativeRequest.ReadFormAsync().GetAwaiter().GetResult() : null;
                    this.form = ToCollection(this.nativeForm?.Select(f => (f.Key, f.Value)) ?? []);
                }
                return this.form;
            }
        }

        public IFormFileCollection Files
        {
            get
            {
                // Forces the form to be parsed, since the files come from that same parsed form.
                _ = this.Form;
                return this.nativeForm?.Files;
            }
        }

        /// <summary>The value from the query string, else from the form.</summary>
        public string this[string key] => this.QueryString[key] ?? this.Form[key];

        public Stream GetBufferlessInputStream() => this.NativeRequest.Body;

        /// <summary>The compressions that the client accepts (Accept-Encoding).</summary>
        public Handlers.Api.ContentCompression GetSupportedCompressionModes()
        {
            var result = Handlers.Api.ContentCompression.None;
            // Splits on commas and drops any parameters after ';', so "gzip;q=0.8, br" yields GZip
            // | Brotli; an unknown coding adds None, which sets no flag.
            foreach (var e in this.NativeRequest.Headers.AcceptEncoding.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                result |= e.Split(';')[0].Trim().ToLowerInvariant() switch
                {
                    "gzip" => Handlers.Api.ContentCompression.GZip,
                    "deflate" => Handlers.Api.ContentCompression.Deflate,
                    "br" => Handlers.Api.ContentCompression.Brotli,
                    _ => Handlers.Api.ContentCompression.None
                };
            }
            return result;
        }

        private static NameValueCollection ToCollection(IEnumerable<(string key, Microsoft.Extensions.Primitives.StringValues values)> items)
        {
            // Keys compare case-insensitively, and several values for one key are all added; the
            // collection's indexer then joins them with commas, so ?a=1&a=2 gives "1,2".
            var c = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, values) in items)
            {
                foreach (var v in values)
                    c.Add(key, v);
            }
            return c;
        }
    }

    /// <summary>
    /// The response, buffered until the request ends so that it can still be cleared or redirected.
    /// </summary>
    public sealed class AhHttpResponse
    {
        /// <summary>
        /// Declared as MemoryStream but holds a ResponseBuffer, so disposing OutputStream does not
        /// close it.
        /// </summary>
        private MemoryStream buffer = new ResponseBuffer();
        /// <summary>
        /// Created on first use of Output, over the same buffer.
        /// </summary>
        private TextWriter output;

        internal AhHttpResponse(HttpResponse response) => this.NativeResponse = response;

        public HttpResponse NativeResponse { get; }
        public int StatusCode { get => this.NativeResponse.StatusCode; set => this.NativeResponse.StatusCode = value; }
        public string StatusDescription
        {
            // Null when the server offers no IHttpResponseFeature, in which case the setter does
            // nothing.
            get => this.NativeResponse.HttpContext.Features.Get<IHttpResponseFeature>()?.ReasonPhrase;
            set { if (this.NativeResponse.HttpContext.Features.Get<IHttpResponseFeature>() is { } f) f.ReasonPhrase = value; }
        }
        public string ContentType { get => this.NativeResponse.ContentType; set => this.NativeResponse.ContentType = value; }
        public string RedirectLocation { get => this.NativeResponse.Headers.Location; set => this.NativeResponse.Headers.Location = value; }
        /// <summary>
        /// Only these status codes count; a Location header on its own does not.
        /// </summary>
        public bool IsRequestBeingRedirected => this.StatusCode is 301 or 302 or 303 or 307 or 308;
        public bool HeadersWritten => this.NativeResponse.HasStarted;
        /// <summary>
        /// A new policy object on each access, which writes straight to the native headers; unlike
        /// the body, those are not buffered.
        /// </summary>
        public HttpCachePolicy Cache => new(this.NativeResponse);
        public IResponseCookies Cookies => this.NativeResponse.Cookies;
        /// <summary>True once the request needs no more processing (a redirect, or <see cref="CompleteRequest"/>).</summary>
        public bool IsCompleted { get; private set; }

        public Stream OutputStream => this.buffer;
        /// <summary>
        /// Writes UTF-8 without a BOM and leaves the buffer open. AutoFlush pushes text into the
        /// buffer at once, so it interleaves in order with bytes written directly to OutputStream.
        /// </summary>
        public TextWriter Output => this.output ??= new StreamWriter(this.buffer, new UTF8Encoding(false), 4096, true) { AutoFlush = true };

        public void Write(string s) => this.Output.Write(s);
        public void Write(object o) => this.Output.Write(o);
        public Task WriteAsync(string s) => this.Output.WriteAsync(s);
        /// <summary>
        /// AddHeader and AppendHeader both append, so a name given twice gets two values.
        /// </summary>
        public void AddHeader(string name, string value) => this.NativeResponse.Headers.Append(name, value);
        public void AppendHeader(string name, string value) => this.NativeResponse.Headers.Append(name, value);
        /// <summary>
        /// Only sets the flag; whatever runs the request has to check IsCompleted.
        /// </summary>
        public void CompleteRequest() => this.IsCompleted = true;
        /// <summary>
        /// Like Redirect, this only sets the status and Location and marks the request complete;
        /// code after the call still runs.
        /// </summary>
        public void RedirectAndCompleteRequest(string url) => this.Redirect(url);
        /// <summary>Minutes for which the browser may cache the response.</summary>
        public int Expires
        {
            get => 0;
            // Writes an absolute Expires header from the current UTC time, so 30 gives now plus
            // thirty minutes in RFC 1123 form.
            set => this.NativeResponse.Headers.Expires = DateTime.UtcNow.AddMinutes(value).ToString("R");
        }
        /// <summary>Kept for callers: the response is always buffered until the request ends.</summary>
        public bool BufferOutput { get; set; } = true;
        /// <summary>
        /// End only sets the flag; code after it still runs.
        /// </summary>
        public void End() => this.IsCompleted = true;

        public void Redirect(string url) => this.Redirect(url, false);
        public void Redirect(string url, bool permanent)
        {
            // The body is cleared but headers set earlier are kept; the status becomes 301 when
            // permanent and 302 otherwise.
            this.ClearContent();
            this.StatusCode = permanent ? 301 : 302;
            this.NativeResponse.Headers.Location = url;
            this.IsCompleted = true;
        }
        public void RedirectPermanent(string url) => this.Redirect(url, true);

        /// <summary>Clears the buffered body and headers; throws when the response has already started.</summary>
        public void Clear()
        {
            if (this.NativeResponse.HasStarted)
                throw new InvalidOperationException("The response has already started.");
            // Removes every header set so far, including those from the cache helpers, not only
            // the body.
            this.NativeResponse.Headers.Clear();
            this.ClearContent();
        }
        public void ClearContent()
        {
            // Flushes the writer first, so text it still holds is not written after the
            // truncation.
            this.output?.Flush();
            // Truncating keeps the same stream, so OutputStream and the writer still point at one
            // buffer.
            this.buffer.SetLength(0);
        }

        /// <summary>
        /// Sends the stream as a download, which is then the whole response; without a content type, it follows from the file name.
        /// </summary>
        public async Task TransmitStreamAsync(Stream stream, string fileName, string contentType = null)
        {
            // An explicit contentType wins; otherwise the type is derived from fileName.
            this.ContentType = contentType ?? MimeMapping.GetMimeMapping(fileName);
            if (!string.IsNullOrEmpty(fileName))
                this.NativeResponse.Headers.ContentDisposition = new System.Net.Mime.ContentDisposition { FileName = fileName }.ToString();
            // The whole stream is read into memory and appended after anything already buffered;
            // it is not disposed here.
            await stream.CopyToAsync(this.buffer);
            this.IsCompleted = true;
        }

        internal async Task FlushToClientAsync()
        {
            this.output?.Flush();
            // Content-Length is set only when there is a body, the headers have not been sent and
            // the status is not 304, since a 304 carries no body.
            if (this.buffer.Length > 0 && !this.NativeResponse.HasStarted && this.StatusCode != 304)
                this.NativeResponse.ContentLength = this.buffer.Length;
            if (this.StatusCode != 304 && this.buffer.Length > 0)
            {
                // Writing left the position at the end, so the buffer is rewound before copying.
                this.buffer.Position = 0;
                await this.buffer.CopyToAsync(this.NativeResponse.Body);
            }
        }

        /// <summary>The buffer stays open when a handler disposes the output stream it wrote to, as the response is sent after.</summary>
        private sealed class ResponseBuffer : MemoryStream
        {
            /// <summary>
            /// Ignoring Dispose keeps the buffer usable when a handler wraps it in a using, as with
            /// a StreamWriter or GZipStream that closes its inner stream.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
            }
        }
    }

    /// <summary>A process-wide cache of values with an absolute expiry.</summary>
    public sealed class AhCache
    {
        /// <summary>
        /// One instance is shared by all requests and threads; the ConcurrentDictionary lets them
        /// read and write without locks.
        /// </summary>
        internal static readonly AhCache Instance = new();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (object value, DateTime expires)> items = new();

        public object this[string key]
        {
            // An expired entry reads as null but stays stored until it is replaced or removed.
            get => this.items.TryGetValue(key, out var e) && e.expires > DateTime.UtcNow ? e.value : null;
            // Values set through the indexer never expire.
            set => this.items[key] = (value, DateTime.MaxValue);
        }

        /// <summary>
        /// The expiry is converted to UTC so that it compares correctly with UtcNow whether it was
        /// given as local time or UTC.
        /// </summary>
        public void Add(string key, object value, DateTime absoluteExpiration, TimeSpan? slidingExpiration) => this.items[key] = (value, absoluteExpiration.ToUniversalTime());
        /// <summary>
        /// Returns the stored value even when it has already expired.
        /// </summary>
        public object Remove(string key) => this.items.TryRemove(key, out var e) ? e.value : null;
    }

    public enum HttpCacheability { NoCache, Private, Server, Public }

    public sealed class HttpCachePolicy
    {
        private readonly HttpResponse response;
        internal HttpCachePolicy(HttpResponse response) => this.response = response;
        /// <summary>
        /// NoCache becomes "no-cache" and the other values become their lower-case names, for
        /// example "private". Like SetMaxAge and SetNoStore, this replaces Cache-Control; only
        /// AppendCacheExtension adds to it.
        /// </summary>
        public void SetCacheability(HttpCacheability cacheability) => this.response.Headers.CacheControl = cacheability == HttpCacheability.NoCache ? "no-cache" : cacheability.ToString().ToLowerInvariant();
        public void SetExpires(DateTime date) => this.response.Headers.Expires = date.ToUniversalTime().ToString("R");
        /// <summary>
        /// Fractional seconds are truncated, so 90.9 seconds gives max-age=90.
        /// </summary>
        public void SetMaxAge(TimeSpan age) => this.response.Headers.CacheControl = "public, max-age=" + (long)age.TotalSeconds;
        public void SetLastModified(DateTime date) => this.response.Headers.LastModified = date.ToUniversalTime().ToString("R");
        /// <summary>
        /// The tag is quoted as given, unlike EnableCaching, which strips existing quotes first.
        /// </summary>
        public void SetETag(string etag) => this.response.Headers.ETag = "\"" + etag + "\"";
        public void SetNoStore() => this.response.Headers.CacheControl = "no-store";
        /// <summary>
        /// After SetCacheability(Private), adding "must-revalidate" yields "private,
        /// must-revalidate"; with no Cache-Control yet, the extension alone is set.
        /// </summary>
        public void AppendCacheExtension(string extension) => this.response.Headers.CacheControl = string.IsNullOrEmpty(this.response.Headers.CacheControl) ? extension : this.response.Headers.CacheControl + ", " + extension;
    }

    /// <summary>The application as the module's hooks see it: the current request.</summary>
    public sealed class AhHttpApplication
    {
        internal AhHttpApplication(AhHttpContext context) => this.Context = context;
        public AhHttpContext Context { get; }
        public AhHttpRequest Request => this.Context.Request;
        public AhHttpResponse Response => this.Context.Response;
        public void CompleteRequest() => this.Context.Response.CompleteRequest();
    }

    public class HttpException : Exception
    {
        /// <summary>
        /// HttpCode is the status code that the exception carries; the message-only constructor
        /// uses 500.
        /// </summary>
        public HttpException(int httpCode, string message) : base(message) => this.HttpCode = httpCode;
        public HttpException(int httpCode, string message, Exception innerException) : base(message, innerException) => this.HttpCode = httpCode;
        public HttpException(string message) : this(500, message) { }
        public int HttpCode { get; }
        public int GetHttpCode() => this.HttpCode;
    }

    public interface IHttpAsyncHandler
    {
        Task ProcessRequestAsync(AhHttpContext context);
    }
    public interface IHttpHandler
    {
        void ProcessRequest(AhHttpContext context);
    }
    /// <summary>A handler that calls one method (an AJAX method).</summary>
    public interface IDelegatingHttpHandler : IHttpAsyncHandler
    {
        System.Reflection.MethodInfo Method { get; }
    }
    /// <summary>A handler of static resources: runs without the database or a licence.</summary>
    public interface IHttpResourceHandler : IHttpAsyncHandler
    {
    }
    /// <summary>A handler that says itself whether it needs a signed-in user.</summary>
    public interface IAuthenticationRequired
    {
        bool AuthenticationRequired { get; }
    }

    /// <summary>
    /// Inherited is true, so subclasses of a marked class carry the attribute as well.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class AuthenticationNotRequiredAttribute : Attribute
    {
    }

    public static class AhHostingEnvironment
    {
        /// <summary>
        /// Defaults to None, which is never cancelled, until the host assigns a token.
        /// </summary>
        internal static CancellationToken StopToken { get; set; } = CancellationToken.None;

        /// <summary>Runs work in the background until the host stops; the token is cancelled on stop.</summary>
        public static void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
        {
            // The token is captured when the item is queued, so replacing StopToken later does not
            // affect items already running.
            var token = StopToken;
            // The task is neither awaited nor tracked. Only a cancellation after stop is
            // swallowed; any other exception stays on the unobserved task.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The work needs no synchronization context to resume on.
                    await workItem(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
            });
        }
    }
}
