/*
 * The pages and handlers the web test host serves: a greeting page with bound query-string
 * arguments and alternate URLs, a form with server validation and a postback button, and a modal
 * page. It also holds two Ajax methods, a handler secured by an API key that records every logged
 * request, a JSON API over two procedures, and a page hosting an extension editor for Thing. The
 * web tests request each of these by URL and check the HTML or response.
 */
using System.Threading.Tasks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.Handlers.Api;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Web.Tests
{
    /// <summary>
    /// The alternate URLs cover the redirect choices the tests check: /test/hello answers 301 and
    /// keeps the query string, /test/hi answers 308 without it, and /test/greeting, with neither
    /// option set, serves the page in place.
    /// </summary>
    [CanonicalUrl("/test/greet")]
    [AlternateUrl("/test/hello", RedirectType = RedirectType.MovedPermanently)]
    [AlternateUrl("/test/greeting")]
    [AlternateUrl("/test/hi", CopyQueryString = false, RedirectType = RedirectType.Permanent)]
    [PageTitle("Greeting")]
    internal sealed class GreetPage : SimplePageBase
    {
        /// <summary>
        /// Name has no IsOptional, so a request without it is refused with 400.
        /// </summary>
        [QueryStringArgument]
        public string Name { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? Times { get; set; }

        /// <summary>
        /// The URL is built from the canonical URL and the property names, so BuildUrl("Ann Lee",
        /// 3) gives /test/greet?Name=Ann+Lee&amp;Times=3.
        /// </summary>
        public static string BuildUrl(string name, int? times) => HttpArgumentProvider.BuildUrl<GreetPage>(Arg(nameof(Name), name), Arg(nameof(Times), times));

        protected override Task InitializeAsync()
        {
            // Times is optional, so a request without it greets once.
            this.MainContent.Add(new P($"Hello {this.Name} x{this.Times ?? 1}"));
            return base.InitializeAsync();
        }
    }

    [CanonicalUrl("/test/form")]
    internal sealed class FormPage : SimplePageBase
    {
        protected override Task InitializeAsync()
        {
            // Only the value "bad" fails with a message, and the bare true converts to a passing
            // result; Required refuses an empty value, and in either failing case the Save click
            // does not run.
            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = v => v == "bad" ? new ValidationResults(false, "That name is not allowed") : true
            };
            var result = new Div();
            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new PostBackButtonLink("Save", () => result.InnerText = "Saved " + txtName.Value),
                result
            );
            return base.InitializeAsync();
        }
    }

    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/test/modal")]
    internal sealed class ModalTestPage : SimplePageBase
    {
        protected override Task InitializeAsync()
        {
            // Done closes the modal with true, which the test sees as a refresh request in the
            // close script; the page without a click contains a close call with no options.
            this.MainContent.Add(new PostBackButtonLink("Done", () => this.CloseModalWindow(true)), new CloseModalButtonLink());
            return base.InitializeAsync();
        }
    }

    internal static class AjaxMethods
    {
        /// <summary>
        /// The two ints are read from posted form fields named a and b, and the anonymous result is
        /// answered as JSON.
        /// </summary>
        [AjaxMethod]
        public static object Add(int a, int b) => new { sum = a + b };

        /// <summary>
        /// The HttpException carries 409 and its message, which the test expects back as the
        /// response status and plain body.
        /// </summary>
        [AjaxMethod]
        public static void Fail() => throw new HttpException(409, "conflict here");
    }

    [CanonicalUrl("/test/api")]
    internal sealed class KeyedApiHandler : ApiKeySecuredHandler
    {
        /// <summary>
        /// It is static so the test can read what any handler instance logged, and the concurrent
        /// queue accepts enqueues from simultaneous requests.
        /// </summary>
        internal static readonly System.Collections.Concurrent.ConcurrentQueue<LogRequestInput> Logged = new();

        private sealed record KeyData(string ApiKey_Text, string ApiKey_Configuration) : IApiKeyData;

        protected override bool TryGetApiKey(string name, out IApiKeyData key)
        {
            // Only "k1" is a known key; its configuration is an ApiKey persisted to XML that
            // impersonates bob, and any other name yields no key.
            key = name == "k1" ? new KeyData("k1", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new ApiKey { ImpersonateUser = "bob" })) : null;
            return key != null;
        }

        protected override Task LogRequestAsync(LogRequestInput request)
        {
            Logged.Enqueue(request);
            return Task.CompletedTask;
        }

        protected override Task ProcessRequestInternalAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // The method is checked first, so a GET with a valid key is refused with 405.
            EnsureMethod(context, "POST");
            // An unknown key still reaches this point with a null Key and its text, which lets the
            // handler answer 403 naming the key.
            if (apiKey.Key == null)
                throw new HttpException(403, "Unknown key " + apiKey.KeyText);
            return output.WriteAsync("as " + apiKey.Key.ImpersonateUser);
        }
    }

    internal static class ToyDb
    {
        public static class Outputs
        {
        }

        public static int Sum(int a, int b) => a + b;
        public static int Secret() => 42;
    }

    [CanonicalRegexUrl]
    internal sealed partial class ToyJsonApiHandler : JsonApiHandlerBase, IPageFreeRegexHandler
    {
        [System.Text.RegularExpressions.GeneratedRegex("^/api/json")]
        public static partial System.Text.RegularExpressions.Regex UrlRegex();

        static IHttpAsyncHandler IPageFreeRegexHandler.Create(System.Text.RegularExpressions.Match match) => new ToyJsonApiHandler();

        protected override bool TryGetApiKey(string name, out IApiKeyData key)
        {
            // Both names give a key, but only "native" sets AllowNativeApi, so calls with "plain"
            // are refused with 403.
            key = name is "native" or "plain" ? new KeyData(name, Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new ApiKey { AllowNativeApi = name == "native" })) : null;
            return key != null;
        }

        protected override Task LogRequestAsync(LogRequestInput request) => Task.CompletedTask;

        /// <summary>
        /// Sum and Secret are the callable procedures; Secret carries the internal flag, and the
        /// tests expect 404 for it even with a native key.
        /// </summary>
        protected override NativeApiData GetNativeApiData() => new(typeof(ToyDb.Outputs), null, [
            new StoredProcInfo { StoredProc_Name = "Sum" },
            new StoredProcInfo { StoredProc_Name = "Secret", Internal_Indicator = true }
        ]);

        private sealed record KeyData(string ApiKey_Text, string ApiKey_Configuration) : IApiKeyData;
    }

    /// <summary>
    /// Each Persistent property becomes one editor input, three in all, and DisplayName supplies
    /// the label "Thing name".
    /// </summary>
    public sealed class Thing
    {
        [Privobex.Serialization.Persistent, System.ComponentModel.DisplayName("Thing name")]
        public string Name { get; set; }
        [Privobex.Serialization.Persistent]
        public int Count { get; set; }
        [Privobex.Serialization.Persistent]
        public bool Enabled { get; set; }
    }

    [CanonicalUrl("/test/editor")]
    internal sealed class EditorPage : SimplePageBase
    {
        protected override Task InitializeAsync()
        {
            var editor = new Privobex.Web.Editors.ExtensionEditor(typeof(Thing));
            // The bound instance fills the inputs, so the page shows "first"; the click writes the
            // posted values into a new Thing, not into the bound one.
            editor.BindToInstance(new Thing { Name = "first", Count = 1 });
            var result = new Div();
            this.MainContent.Add(editor.EditorControl, new PostBackButtonLink("Save", () =>
            {
                var thing = new Thing();
                editor.WriteToInstance(thing);
                result.InnerText = $"Saved {thing.Name} {thing.Count} {thing.Enabled}";
            }), result);
            return base.InitializeAsync();
        }
    }
}
