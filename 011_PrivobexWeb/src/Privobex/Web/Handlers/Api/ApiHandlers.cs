using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Privobex.Serialization;

namespace Privobex.Web.Handlers.Api
{
    /// <summary>A handler of an HTTP API: its errors go to the client as text with their status code.</summary>
    [WriteExceptionsAsText]
    public abstract class StandardApiHandler : IHttpAsyncHandler
    {
        /// <summary>Refuses (405) a request whose method isn't one of <paramref name="methods"/>.</summary>
        public static void EnsureMethod(AhHttpContext context, params string[] methods)
        {
            if (!methods.Contains(context.Request.HttpMethod, StringComparer.OrdinalIgnoreCase))
            {
                context.Response.AppendHeader("Allow", string.Join(", ", methods));
                throw new HttpException(405, "Method not allowed.");
            }
        }

        protected abstract Task ProcessRequestInternalAsync(AhHttpContext context);

        public Task ProcessRequestAsync(AhHttpContext context) => this.ProcessRequestInternalAsync(context);
    }

    /// <summary>The key a request gave (<see cref="KeyText"/>) and its settings, or null when no such key is stored.</summary>
    public sealed class WrappedApiKey
    {
        public WrappedApiKey(string keyText, ApiKey key)
        {
            this.KeyText = keyText;
            this.Key = key;
        }

        public string KeyText { get; }
        public ApiKey Key { get; }
    }

    /// <summary>What is logged of a request made with an API key.</summary>
    public sealed class LogRequestInput
    {
        public string ApiKey { get; init; }
        public DateTimeOffset RequestDate { get; init; }
        public string RequestUrl { get; init; }
        public string RequestMethod { get; init; }
        public string RequestIpAddress { get; init; }
        public byte[] RequestBody { get; init; }
        public int ResponseStatusCode { get; init; }
        public byte[] ResponseBody { get; init; }
    }

    /// <summary>The response body, keeping the first bytes written so that they can be logged.</summary>
    public sealed class LoggedResponseStream : Stream
    {
        internal const int MaxLogged = 64 * 1024;
        private readonly Stream inner;
        private readonly MemoryStream logged = new();

        public LoggedResponseStream(Stream inner) => this.inner = inner;

        /// <summary>Leaves the response out of the log (for frequent calls with large answers).</summary>
        public bool SkipLoggingResponse { get; set; }
        internal byte[] LoggedBytes => this.SkipLoggingResponse ? null : this.logged.ToArray();

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.inner.Write(buffer, offset, count);
            this.Log(buffer.AsSpan(offset, count));
        }
        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            await this.inner.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
            this.Log(buffer.AsSpan(offset, count));
        }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await this.inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
            this.Log(buffer.Span);
        }
        /// <summary>Writes text (UTF-8).</summary>
        public void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            this.Write(bytes, 0, bytes.Length);
        }
        public Task WriteAsync(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            return this.WriteAsync(bytes, 0, bytes.Length);
        }

        private void Log(ReadOnlySpan<byte> bytes)
        {
            if (!this.SkipLoggingResponse && this.logged.Length < MaxLogged)
                this.logged.Write(bytes[..Math.Min(bytes.Length, MaxLogged - (int)this.logged.Length)]);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => this.inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// An API handler whose requests name an API key (an <c>X-ApiKey</c> header, a <c>key</c> argument, or the password of
    /// basic authentication as user <c>api</c>); requests made with a stored key are logged.
    /// </summary>
    public abstract class ApiKeySecuredHandler : StandardApiHandler
    {
        protected abstract bool TryGetApiKey(string name, out IApiKeyData key);
        protected abstract Task LogRequestAsync(LogRequestInput request);
        protected abstract Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey);

        protected override async Task ProcessRequestInternalAsync(AhHttpContext context)
        {
            var keyText = GetKeyText(context);
            ApiKey key = null;
            if (!string.IsNullOrEmpty(keyText) && this.TryGetApiKey(keyText, out var data))
                key = data.ApiKey_Configuration.DeserializeFromPersistedObjectXml<ApiKey>(true) ?? new ApiKey();

            byte[] requestBody = null;
            if (key != null)
            {
                context.NativeContext.Request.EnableBuffering();
                var buffer = new byte[LoggedResponseStream.MaxLogged];
                int read = await context.Request.InputStream.ReadAtLeastAsync(buffer, buffer.Length, false, context.CancellationToken).ConfigureAwait(false);
                requestBody = buffer[..read];
                context.Request.InputStream.Position = 0;
            }

            var output = new LoggedResponseStream(context.Response.OutputStream);
            int status = 500;
            try
            {
                await this.ProcessRequestInternalAsync(context, output, new WrappedApiKey(keyText, key)).ConfigureAwait(false);
                status = context.Response.StatusCode;
            }
            catch (HttpException ex)
            {
                status = ex.HttpCode;
                throw;
            }
            finally
            {
                if (key != null)
                {
                    await this.LogRequestAsync(new LogRequestInput
                    {
                        ApiKey = keyText,
                        RequestDate = DateTimeOffset.Now,
                        RequestUrl = context.Request.RawUrl,
                        RequestMethod = context.Request.HttpMethod,
                        RequestIpAddress = context.Request.UserHostAddress,
                        RequestBody = requestBody,
                        ResponseStatusCode = status,
                        ResponseBody = output.LoggedBytes
                    }).ConfigureAwait(false);
                }
            }
        }

        private static string GetKeyText(AhHttpContext context)
        {
            var header = context.Request.Headers["X-ApiKey"].ToString();
            if (!string.IsNullOrEmpty(header))
                return header;
            var arg = context.Request.QueryString["key"] ?? (context.NativeContext.Request.HasFormContentType ? context.Request.Form["key"] : null);
            if (!string.IsNullOrEmpty(arg))
                return arg;
            var auth = context.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())).Split(':', 2);
                    if (pair.Length == 2 && pair[0] == "api")
                        return pair[1];
                }
                catch (FormatException)
                {
                }
            }
            return null;
        }
    }

    [Flags]
    public enum ContentCompression
    {
        None = 0,
        GZip = 1,
        Deflate = 2,
        Brotli = 4
    }

    /// <summary>An embedded resource read into memory.</summary>
    public sealed class ManifestResourceView
    {
        public ManifestResourceView(ReadOnlyMemory<byte> memory) => this.Memory = memory;
        public ReadOnlyMemory<byte> Memory { get; }
    }

    public static class ManifestResourceExtensions
    {
        public static ManifestResourceView GetManifestResourceView(this Assembly assembly, string name)
        {
            using var stream = assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Resource not found: " + name);
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            return new ManifestResourceView(memory.ToArray());
        }
    }
}

namespace Privobex.Web.Handlers
{
    using Privobex.Serialization;

    /// <summary>The settings of an API key that the framework reads; an application's key settings derive from it.</summary>
    public class ApiKey
    {
        /// <summary>The user that requests made with the key run as; empty for the API key user.</summary>
        [Persistent]
        public string ImpersonateUser { get; set; }
        [Persistent]
        public bool AllowVariablesManagementApi { get; set; }
        [Persistent]
        public bool AllowCIBadgeApi { get; set; }
        /// <summary>The key may call the native (stored procedure) API.</summary>
        [Persistent]
        public bool AllowNativeApi { get; set; }
    }
}
