/*
 * Builds reference pages for the variable functions and operations found among loaded extension
 * components. A request whose path ends in ".zip" gets an archive of static HTML files, each with
 * a front-matter header. Any other request renders a page where each item's details open in a
 * jQuery UI dialog. Subclasses choose the category and turn component types into ExtensibleItem
 * descriptions. The base class gathers the component types, groups the resulting items by a
 * case-insensitive category and writes them out. ExtensibleItem and ExtensibleItemArgument read
 * their display text from attributes on the component types and their properties.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine.Mapping;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference;

internal abstract class ExtensibleReferencePageBase : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Matches each whitespace character or slash; EscapeUrl replaces every match with a hyphen.
    /// </summary>
    private static readonly LazyRegex UrlReplaceRegex = new LazyRegex("[\\s/]", RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Falls back to an empty string when the assembly carries no AssemblyProductAttribute.
    /// </summary>
    private static string ProductName { get; } = typeof(ExtensibleReferencePageBase).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

    /// <summary>
    /// en-US text casing with user overrides turned off, used to title-case TypeCategory, e.g.
    /// "functions" becomes "Functions" for the zip root folder and the generated message.
    /// </summary>
    private System.Globalization.TextInfo enUsTi = new System.Globalization.CultureInfo("en-US", false).TextInfo;

    /// <summary>
    /// Compared against the lowercase literal "functions" in WriteZip, and used both as the index
    /// file name and inside item link URLs.
    /// </summary>
    protected abstract string TypeCategory { get; }

    protected ExtensibleReferencePageBase()
    {
    }

    public override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // Archive requests skip normal page rendering entirely; the download name is the last
        // segment of the request path.
        if (context.Request.Path.EndsWith(".zip"))
        {
            using var tempStream = new TemporaryStream();
            WriteZip(tempStream);
            // ZipArchive is created with leaveOpen true, so the temporary stream outlives the
            // archive and must be rewound before it is sent.
            tempStream.Position = 0;
            await context.Response.TransmitStreamAsync(tempStream, PathEx.GetFileName(context.Request.Path), "application/zip");
            return;
        }

        await base.ProcessRequestAsync(context);
    }

    protected abstract IEnumerable<ExtensibleItem> EnumerateExtensibleItems(IEnumerable<Type> types);

    protected abstract Element BuildItemReferenceElement();

    protected override void CreateChildControls()
    {
        // Needed because the document-ready script below calls the jQuery UI dialog widget.
        IncludeClientResource(PrivobexLibWebCR.jqui);

        AhControls.Add(
            HeadContent,
            new RenderJQueryDocReadyDelegator(w =>
            {
                // Each .doc-item-link's sibling .doc-item-content becomes a hidden modal dialog
                // sized to the window minus 100px and titled from the link's title attribute;
                // returning false stops the link from navigating. The resize handler refits
                // dialogs and is fired once straight away.
                w.WriteLine("\r\n$('.doc-item-link').each(function(idx, el){ \r\n  var $li = $(el).parent();\r\n  var $content = $('.doc-item-content', $li);\r\n  var $dialog = $content.dialog({autoOpen: false,minWidth: $(window).width() - 100, height:$(window).height() - 100, modal: true, resizable:true, title: this.title });\r\n  $(el).click(function(){ $dialog.dialog('open'); return false; })\r\n});\r\n$(window).resize(function () {\r\n   $('.ui-dialog').css({\r\n        'width': $(window).width() - 100,\r\n        'height': $(window).height() - 100,\r\n        'left': '0px',\r\n        'top':'0px'\r\n   });\r\n}).resize();\r\n                    ");
            }),
            new StyleBlock(
                ".doc-item-content { display: none; } .doc-item-content h1 { display:none; }"));
        // Selects Operations only when PathAndQuery equals OperationsListingPage.BuildUrl()
        // exactly; any other path, including one with an added query string, selects Functions.
        ReferenceTabs.SelectedTab selectedTab = ((Context.Request.Url.PathAndQuery != Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Operations.OperationsListingPage.BuildUrl())
            ? ReferenceTabs.SelectedTab.Functions
            : ReferenceTabs.SelectedTab.Operations);
        // The live page passes zip false, so each index entry carries its full content for the
        // dialog.
        AhControls.Add(
            MainContent,
            new ReferenceBanner((selectedTab == ReferenceTabs.SelectedTab.Operations) ? "Operations" : "Functions"),
            new ContentContainer(
                new ReferenceTabs(selectedTab),
                BuildAllItemsIndexElement(GetAllExtensibleItems(), false)));
    }

    private void WriteZip(Stream outputStream)
    {
        // Only items whose assembly name is in this set, compared case-insensitively, go into the
        // archive, so components from other loaded extensions are left out.
        var builtInSet = new HashSet<string>(
            new[]
            {
                "BuildMaster", "BuildMasterCoreEx", "BuildMasterExtensions", "Windows", "PrivobexCore", "Scripting", "Git", "GitHub", "NuGet", "Jira", "DotNet"
            },
            StringComparer.OrdinalIgnoreCase);
        // OrderBy on Category uses ExtensibleItemCategory.CompareTo, which ignores case.
        List<ExtensibleItem> allDocItems = GetAllExtensibleItems()
            .Where(c => builtInSet.Contains(c.Type!.Assembly.GetName().Name!))
            .OrderBy(c => c.Category)
            .ThenBy(c => c.Name!)
            .ToList();
        // Root folder of the archive, e.g. "Functions/"; the index then lands at
        // "Functions/functions.html".
        String text = (enUsTi.ToTitleCase(TypeCategory) + "/");
        using ZipArchive zipArchive = new ZipArchive(outputStream, ZipArchiveMode.Create, true);
        // Directory entries are added explicitly, because ZipArchive only creates the entries it
        // is asked for.
        zipArchive.CreateEntry(text);
        ZipArchiveEntry zipArchiveEntry = zipArchive.CreateEntry(text + TypeCategory + ".html");
        using (Stream stream = zipArchiveEntry.Open())
        {
            using (var streamWriter = new StreamWriter(stream, PrivobexLib.UTF8Encoding))
            {
                // The order value written into the index's front matter is 1001 when TypeCategory
                // is "functions" and 1002 for any other category.
                WriteIndexHtml(streamWriter, allDocItems, Title, (TypeCategory == "functions") ? 1001 : 1002);
            }
        }

        // Grouping uses ExtensibleItemCategory's case-insensitive equality, so tags "Git" and
        // "git" share one folder.
        var source = allDocItems.GroupBy(i => i.Category).OrderBy(g => g.Key);
        foreach (var item in source)
        {
            // Concatenation calls ExtensibleItemCategory.ToString, so the folder uses the display
            // text (e.g. "General"), not the lowercased UrlCategory.
            String text2 = (text + item.Key + "/");
            zipArchive.CreateEntry(text2);
            foreach (ExtensibleItem item2 in item)
            {
                ZipArchiveEntry zipArchiveEntry2 = zipArchive.CreateEntry(text2 + item2.UrlName + ".html");
                // The using declaration disposes this writer at the end of each iteration, before
                // the next entry is created; ZipArchive in Create mode writes one entry at a time.
                using var slimHtmlTextWriter = new SlimHtmlTextWriter(new StreamWriter(zipArchiveEntry2.Open(), PrivobexLib.UTF8Encoding), 0, true) { DisableFormatting = true };
                WriteHtmlItemFileHeader(slimHtmlTextWriter, item2);
                // zip true lets the item render its standalone form instead of the dialog form.
                item2.WriteHtml(slimHtmlTextWriter, allDocItems, true);
            }
        }
    }

    /// <summary>
    /// Writes a "---"-delimited front-matter block with title and order, then the generated-notice
    /// box, then the category index without embedded item content.
    /// </summary>
    private string WriteIndexHtml(StreamWriter writer, IList<ExtensibleItem> allDocItems, string title, int order)
    {
		using var slimHtmlTextWriter = new SlimHtmlTextWriter(writer, 0, false) { DisableFormatting = true };
		slimHtmlTextWriter.WriteLine("---");
		slimHtmlTextWriter.WriteLine("title: " + title);
		slimHtmlTextWriter.WriteLine($"order: {order}");
		slimHtmlTextWriter.WriteLine("---");
		WriteGeneratedMessage(slimHtmlTextWriter);
		ISimpleControl simpleControl = BuildAllItemsIndexElement(allDocItems, true);
		simpleControl.WriteHtml(slimHtmlTextWriter);
		return writer.ToString();
    }

    /// <summary>
    /// Passes both function and operation component types; EnumerateExtensibleItems decides which
    /// ones become items for this page.
    /// </summary>
    private IList<ExtensibleItem> GetAllExtensibleItems()
    {
        var enumerable = from c in ExtensionsManager.GetComponentsByBaseClass<VariableFunction>()
                         select c.ComponentType;
        var enumerable2 = from c in ExtensionsManager.GetComponentsByBaseClass<Operation>()
                          select c.ComponentType;
        return EnumerateExtensibleItems(enumerable.Concat(enumerable2)).ToList();
    }

    /// <summary>
    /// Categories are sorted case-insensitively, and items within each category are sorted by Name
    /// with the default string comparer. Each category becomes a titled container whose H2 ID is
    /// the category text, so it can serve as an anchor.
    /// </summary>
    private static ISimpleControl BuildAllItemsIndexElement(IList<ExtensibleItem> allDocItems, bool zip)
    {
        var enumerable = from g in allDocItems.GroupBy(d => d.Category).OrderBy(grp => grp.Key)
                         select new { Category = g.Key.Category, Items = from i in g
                                                                         orderby i.Name
                                                                         select i };
        Div div = new Div
        {
            Class = "extensible-items-container"
        };
        foreach (var item in enumerable)
        {
            Ul ul = new Ul();
            foreach (ExtensibleItem item2 in item.Items)
            {
                var li = new Li(item2.ToIndexControl());
                // In a zip each item has its own file, so full content is embedded only for the
                // live page's dialogs.
                if (!zip)
                {
                    li.Controls.Add(new Div(item2.ToControl(allDocItems, zip)) { Class = "doc-item-content" });
                }

                ul.Controls.Add(li);
            }

            div.Controls.Add(
                new Div(
                    new H2(item.Category) { ID = item.Category },
                    new Div(ul))
                {
                    Class = "titled-container"
                });
        }

        return div;
    }

    /// <summary>
    /// Each item file gets front matter with just a quoted Title, followed by the same notice box
    /// as the index.
    /// </summary>
    private void WriteHtmlItemFileHeader(SlimHtmlTextWriter writer, ExtensibleItem item)
    {
        writer.WriteLine("---");
        writer.WriteLine("title: \"" + item.Title + "\"");
        writer.WriteLine("---");
        WriteGeneratedMessage(writer);
    }

    private void WriteGeneratedMessage(SlimHtmlTextWriter writer)
    {
        var version = typeof(ExtensibleReferencePageBase).Assembly.GetName().Version!;
        writer.WriteStartTag("section");
        writer.WriteAttribute("class", "content-info-box info");
        writer.WriteStartTag("div");
        writer.WriteAttribute("class", "content");
        writer.WriteEncodedText($"This is generated from the built in components of BuildMaster 20{version.Major}.{version.Revision}, and may be different than what you have installed (especially if you have extensions); go to [Gear Icon] -> Administration -> {enUsTi.ToTitleCase(TypeCategory)} within your BuildMaster instance to see exactly what operations are available.");
        writer.WriteEndTag();
        writer.WriteEndTag();
    }

    /// <summary>
    /// Empty body: nothing is checked or thrown here.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    private static string? EscapeUrl(string? s)
    {
        // Example: "Get/Set Value" becomes "get/set value", then "get-set-value", and is then
        // data-escaped for use in a URL.
        return s == null ? null : Uri.EscapeDataString(UrlReplaceRegex.Replace(s.ToLowerInvariant(), "-"));
    }

    /// <summary>
    /// Describes one component type for documentation; everything shown comes from attributes on
    /// the type.
    /// </summary>
    protected abstract class ExtensibleItem
    {
        /// <summary>
        /// Matches a hyphen followed by a lowercase letter, captured as group 1, so TagTransform
        /// can turn "-x" into " X".
        /// </summary>
        private static readonly LazyRegex TagTransformRegex = new LazyRegex("-(?<1>[a-z])", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Looked up case-insensitively after the hyphen transform, fixing the spelling of
        /// well-known tags.
        /// </summary>
        private static readonly Dictionary<string, string> CanonicalTags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Http"] = "HTTP", ["Iis"] = "IIS", [".net"] = "DotNet", ["dotnet"] = "DotNet", ["Proget"] = "ProGet", ["Buildmaster"] = "BuildMaster", ["Otter"] = "Otter", ["Powershell"] = "PowerShell", ["Upack"] = "UPack", ["Xml"] = "XML",
            ["Json"] = "JSON"
        };

        public string? Name { get; }

        public string? Description { get; }

        public string? Namespace { get; }

        public IList<string> Aliases { get; }

        public string? DefaultProperty { get; }

        public abstract string TypeCategory { get; }

        public Version? Deprecated { get; }

        public string? ExampleText { get; }

        public IList<NoteAttribute> Notes { get; }

        public IList<SeeAlsoAttribute> SeeAlso { get; }

        public IList<string> Tags { get; }

        public bool CustomArgumentMapper { get; }

        public Type Type { get; }

        public virtual string? Title => Name;

        public string? UrlName => EscapeUrl(Name);

        public ExtensibleItemCategory Category { get; }

        /// <summary>
        /// Example: category "General" and name "Get Value" give "general/get-value".
        /// </summary>
        public string RelativeUrl => Category.UrlCategory + "/" + UrlName;

        /// <summary>
        /// True when the type has no usable name or is marked Undisclosed; the constructor then
        /// stops early, leaving the lists, Type and Category at their defaults.
        /// </summary>
        protected bool Uninclused { get; }

        protected ExtensibleItem(Type type)
        {
            // DisplayNameAttribute wins; otherwise the first ScriptAliasAttribute supplies the
            // name.
            string? scriptName = type.GetCustomAttributes<DisplayNameAttribute>().FirstOrDefault()?.DisplayName ?? type.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault()?.Alias;
            Name = scriptName;
            if (string.IsNullOrEmpty(Name) || type.GetCustomAttribute<UndisclosedAttribute>() != null)
            {
                Uninclused = true;
                return;
            }

            Description = type?.GetCustomAttribute<DescriptionAttribute>()?.Description;
            Namespace = ScriptNamespaceAttribute.GetScriptNamespace(type, true);
            Aliases = type.GetCustomAttributes<ScriptAliasAttribute>().Select((ScriptAliasAttribute a) => a.Alias).ToList();
            ExampleText = type.GetCustomAttributes<ExampleAttribute>().FirstOrDefault()?.Text;
            Notes = type.GetCustomAttributes<NoteAttribute>().ToList();
            SeeAlso = type.GetCustomAttributes<SeeAlsoAttribute>().ToList();
            Tags = type.GetCustomAttributes<TagAttribute>().Select((TagAttribute t) => t.Tag).ToList();
            string name = type.Assembly.GetName().Name!;
            // Components from these two assemblies are filed under "General" unless a tag gives a
            // category.
            if (name == "PrivobexCore" || name == "BuildMasterExtensions")
            {
                name = "General";
            }

            // The first tag, after TagTransform, overrides the assembly name. For example, "http"
            // maps to "HTTP" through CanonicalTags, and "azure-devops" becomes "azure Devops",
            // then "Azure Devops". With no tags, or a null first tag, the assembly name is used.
            Category = new ExtensibleItemCategory((Tags.Select(TagTransform).FirstOrDefault() ?? name)!);
            DefaultProperty = type.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
            // Records whether the type implements ICustomArgumentMapper.
            CustomArgumentMapper = type.IsAssignableTo(typeof(ICustomArgumentMapper));
            Type = type;
        }

        public virtual ISimpleControl ToIndexControl()
        {
            // The href is TypeCategory plus RelativeUrl, e.g. "functions/general/get-value". The
            // doc-item-link class and the title attribute are what the page script uses to find
            // and title the dialog.
            return new SimplePageControl(
                new A(TypeCategory + "/" + RelativeUrl, Name) { Class = "doc-item-link", Attributes = { ["title"] = Name! } },
                " - ",
                new Span(Description ?? "(no description)"));
        }

        public abstract ISimpleControl ToControl(IList<ExtensibleItem> allItems, bool zip);

        public void WriteHtml(SlimHtmlTextWriter writer, IList<ExtensibleItem> allItems, bool zip)
        {
            ISimpleControl simpleControl = ToControl(allItems, zip);
            simpleControl.WriteHtml(writer);
        }

        private static string TagTransform(string? arg)
        {
            // Null or one-character tags are returned unchanged; a null result makes the
            // constructor fall back to the assembly name.
            if (arg is not { Length: >= 2 })
            {
                return arg!;
            }

            string text = TagTransformRegex.Replace(arg, (Match m) => " " + m.Groups[1].Value.ToUpperInvariant());
            if (CanonicalTags.TryGetValue(text, out string? value))
            {
                return value;
            }

            // Only the first character is upper-cased; the rest keeps the casing produced by the
            // regex step.
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }

    /// <summary>
    /// Adds typed arguments and a subtype to the base item.
    /// </summary>
    protected abstract class ExtensibleItem<TArgs, TSubType> : ExtensibleItem where TArgs : ExtensibleItemArgument
    {
        public IList<TArgs> Arguments { get; }

        public TSubType SubType { get; }

        protected ExtensibleItem(Type type)
            : base(type)
        {
            // These abstract calls run inside the base-chain constructor, so overrides execute
            // before any constructor body of a further-derived class. They also run even when the
            // base marked the item Uninclused.
            Arguments = EnumerateArguments(type).ToList();
            SubType = GetSubType(type);
        }

        protected abstract IEnumerable<TArgs> EnumerateArguments(Type type);

        protected abstract TSubType GetSubType(Type type);
    }

    protected abstract class ExtensibleItemArgument
    {
        public string? DisplayName { get; }

        public string? Description { get; }

        public string? DefaultValueNote { get; }

        public PropertyInfo Info { get; }

        public bool Persistent { get; }

        public bool Required { get; }

        public string? ScriptAlias { get; }

        public bool OutputVariable { get; }

        public IList<SeeAlsoAttribute> SeeAlso { get; }

        protected bool Uninclused { get; }

        protected IList<Attribute> Attributes { get; }

        /// <summary>
        /// Leaves every property at its default, including null Attributes and SeeAlso.
        /// </summary>
        protected ExtensibleItemArgument()
        {
        }

        protected ExtensibleItemArgument(PropertyInfo prop)
        {
            List<Attribute> attribs = prop.GetCustomAttributes().ToList();
            // A property with no attributes at all is treated as not documented, and its remaining
            // fields stay at their defaults.
            if (!attribs.Any())
            {
                Uninclused = true;
                return;
            }

            Attributes = attribs;
            Persistent = attribs.OfType<PersistentAttribute>().FirstOrDefault() != null;
            Required = attribs.OfType<RequiredAttribute>().FirstOrDefault() != null;
            OutputVariable = attribs.OfType<OutputAttribute>().FirstOrDefault() != null;
            // Without a ScriptAliasAttribute, the property name itself serves as the alias.
            ScriptAlias = attribs.OfType<ScriptAliasAttribute>().FirstOrDefault()?.Alias ?? prop.Name;
            DisplayName = attribs.OfType<DisplayNameAttribute>().FirstOrDefault()?.DisplayName;
            Description = attribs.OfType<DescriptionAttribute>().FirstOrDefault()?.Description;
            SeeAlso = attribs.OfType<SeeAlsoAttribute>().ToList();
            Info = prop;
            DefaultValueNote = attribs.OfType<DefaultValueAttribute>().FirstOrDefault()?.Value?.ToString();
            // An explicit default whose ToString is null or empty falls through to the placeholder
            // text.
            if (string.IsNullOrEmpty(DefaultValueNote))
            {
                DefaultValueNote = attribs.OfType<PlaceholderTextAttribute>().FirstOrDefault()?.Text;
                if (!string.IsNullOrEmpty(DefaultValueNote))
                {
                    if (DefaultValueNote.StartsWith("Use ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: placeholder "Use system default" becomes: Not specifying will
                        // "Use system default".
                        DefaultValueNote = "Not specifying will \"" + DefaultValueNote + "\".";
                    }
                    else if (DefaultValueNote.StartsWith("e.g.", StringComparison.OrdinalIgnoreCase))
                    {
                        DefaultValueNote = DefaultValueNote + "\".";
                    }
                    else if (DefaultValueNote.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: placeholder "auto-detect" becomes: Not specifying will use
                        // value: "auto-detect".
                        DefaultValueNote = "Not specifying will use value: \"" + DefaultValueNote + "\".";
                    }
                    else
                    {
                        DefaultValueNote = "Value note: \"" + DefaultValueNote + "\".";
                    }
                }
            }
            else
            {
                // Example: DefaultValue(5) becomes: Default value is "5".
                DefaultValueNote = "Default value is \"" + DefaultValueNote + "\".";
            }

            // Ensures a non-empty description ends with a period.
            if (!string.IsNullOrEmpty(Description) && !Description.EndsWith("."))
            {
                Description += ".";
            }
        }

        public abstract Tr AsTableRow(ExtensibleItem item);
    }

    /// <summary>
    /// Equality, hash code and ordering all ignore case, so GroupBy and OrderBy treat "Git" and
    /// "GIT" as one category. A null Category hashes to 0, and string.Compare sorts it before any
    /// text.
    /// </summary>
    protected readonly struct ExtensibleItemCategory : IEquatable<ExtensibleItemCategory>, IComparable<ExtensibleItemCategory>
    {
        public string? Category { get; }

        public string? UrlCategory => EscapeUrl(Category);

        public ExtensibleItemCategory(string? category)
        {
            Category = category;
        }

        public int CompareTo(ExtensibleItemCategory other)
        {
            return string.Compare(Category, other.Category, StringComparison.OrdinalIgnoreCase);
        }

        public bool Equals(ExtensibleItemCategory other)
        {
            return string.Equals(Category, other.Category, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object? obj)
        {
            return obj is ExtensibleItemCategory other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Category != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Category) : 0;
        }

        /// <summary>
        /// Returns the raw category text; WriteZip relies on this when it concatenates the category
        /// into folder paths.
        /// </summary>
        public override string? ToString()
        {
            return Category;
        }
    }
}
