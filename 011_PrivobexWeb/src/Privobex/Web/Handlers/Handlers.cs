using System;
using System.Threading.Tasks;

namespace Privobex.Web.Handlers
{
    /// <summary>
    /// What a <see cref="Handler"/> is asked to map: the request, its method and its path.
    /// </summary>
    public sealed class GetHandlerParams
    {
        public GetHandlerParams(AhHttpContext context, string requestType, string url, string pathTranslated)
        {
            this.Context = context;
            this.RequestType = requestType ?? context?.Request.HttpMethod;
            this.Url = url ?? context?.Request.Path;
            this.PathTranslated = pathTranslated;
        }

        public AhHttpContext Context { get; }
        public string RequestType { get; }
        /// <summary>The request path, without the query string.</summary>
        public string Url { get; }
        public string PathTranslated { get; }
    }

    /// <summary>
    /// Maps a request to the handler that serves it, or returns null when it doesn't serve the request.
    /// </summary>
    public abstract class Handler
    {
        public abstract IHttpAsyncHandler GetHttpHandler(GetHandlerParams args);
    }

    /// <summary>
    /// Sends the browser to another URL; as a <see cref="Handler"/> it serves every request it is asked about.
    /// </summary>
    public sealed class RedirectHandler : Handler, IHttpAsyncHandler
    {
        public RedirectHandler(string url, bool permanent = false, bool isLocalUrl = false)
        {
            this.Url = url ?? throw new ArgumentNullException(nameof(url));
            this.Permanent = permanent;
            this.IsLocalUrl = isLocalUrl;
        }

        public string Url { get; }
        public bool Permanent { get; }
        /// <summary>A local URL keeps the query string of the request it redirects.</summary>
        public bool IsLocalUrl { get; }
        /// <summary>The redirect's status in place of 301 or 302, when set.</summary>
        internal int? StatusCode { get; init; }

        public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args) => this;

        public Task ProcessRequestAsync(AhHttpContext context)
        {
            var url = this.Url;
            if (this.IsLocalUrl)
                url += context.Request.Url.Query;
            context.Response.Redirect(url, this.Permanent);
            if (this.StatusCode is int status)
                context.Response.StatusCode = status;
            return Task.CompletedTask;
        }
    }

    /// <summary>A handler that writes its response synchronously.</summary>
    public abstract class SimpleHandler : IHttpAsyncHandler, IHttpHandler
    {
        protected virtual string ResponseContentType => null;

        protected abstract void ProcessRequest(AhHttpContext context);

        void IHttpHandler.ProcessRequest(AhHttpContext context) => this.ProcessRequest(context);

        Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
        {
            if (this.ResponseContentType != null)
                context.Response.ContentType = this.ResponseContentType;
            this.ProcessRequest(context);
            return Task.CompletedTask;
        }
    }

    /// <summary>A handler that writes its response asynchronously; errors go to <see cref="ProcessErrorAsync"/>.</summary>
    public abstract class SimpleAsyncHandler : IHttpAsyncHandler
    {
        protected virtual string ResponseContentType => null;

        protected abstract Task ProcessRequestAsync(AhHttpContext context);

        /// <summary>Writes the error as text, with 500 or the <see cref="HttpException"/>'s code.</summary>
        protected virtual Task ProcessErrorAsync(AhHttpContext context, Exception ex)
        {
            PrivobexHttpModule.WriteTextException(context.Response, ex);
            return Task.CompletedTask;
        }

        async Task IHttpAsyncHandler.ProcessRequestAsync(AhHttpContext context)
        {
            if (this.ResponseContentType != null)
                context.Response.ContentType = this.ResponseContentType;
            try
            {
                await this.ProcessRequestAsync(context).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                context.Response.ClearContent();
                await this.ProcessErrorAsync(context, ex).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Errors of the marked handler or AJAX method are written to the response as plain text.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
    public sealed class WriteExceptionsAsTextAttribute : Attribute
    {
    }
}
