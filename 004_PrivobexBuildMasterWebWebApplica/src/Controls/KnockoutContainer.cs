/*
 * Renders a client component made of an HTML template and a script, both found as resources beside
 * a component type, and starts it on page load with server-side arguments serialized to JSON. If
 * an EntryPoint function is named, it is called with the arguments. Otherwise a Knockout view
 * model is built from them and bound to the wrapper div. YNIndicatorConverter lets YNIndicator
 * values in those arguments travel through JSON as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal class KnockoutContainer : Element, IMandatoryClientIdPolicyContainer
{
    private Type componentType;

    /// <summary>
    /// A null page gives a null type, which the other constructor rejects with
    /// ArgumentNullException.
    /// </summary>
    public KnockoutContainer(BuildMasterSimplePage page) : this(page?.GetType())
    {
    }

    public ICollection<ClientResource> AdditionalDependencies { get; } = [];

    public KnockoutContainer(Type componentType)
        : base("uninclused")
    {
        if (componentType is null)
            throw new ArgumentNullException(nameof(componentType));

        this.componentType = componentType;
        // The default view model name comes from the type name; for example, FineUploader gives
        // FineUploaderViewModel. It is used only when EntryPoint is empty.
        this.ViewModelName = componentType.Name + "ViewModel";
    }

    public string EntryPoint { get; set; }
    public string ViewModelName { get; set; }
    public object InputArguments { get; set; }
    public Func<KnockoutContainer, object> GetInputArguments { get; set; }


    /// <summary>
    /// Always reports that an ID is required. WriteHtml writes ID as the div's id attribute and
    /// looks the div up by it when binding.
    /// </summary>
    bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return PrivobexLibWebCR.jquery;
        yield return PrivobexLibWebCR.knockout;

        foreach (var cr in this.AdditionalDependencies)
            yield return cr;

        var path = componentType.GetResourcePath();
        // The product version goes in the query string, so the script URL changes between
        // versions; with no version, the URL ends in a bare "?".
        yield return new JavascriptResource(path + ".js?" + SDK.ProductVersion?.ToString());
    }
    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        // A hidden container writes neither the div nor the script, so its component never starts.
        if (!this.Visible)
            return;

        writer.WriteStartTag("div");
        writer.WriteAttribute("id", this.ID);

        var templateResource = new ClientResource(this.componentType.Assembly, this.componentType.GetResourcePath() + ".html");
        using (var templateStream = templateResource.Open(this.Page.ClientResourceManager))
        using (var sr = new StreamReader(templateStream, PrivobexLib.UTF8Encoding))
        {
            // The template is copied into the div as it is, without HTML encoding.
            sr.CopyTo(writer);
        }

        writer.WriteEndTag();

        writer.Write("<script type=\"text/javascript\">");
        writer.Write("$(function(){");
        var jsonOptions = new JsonSerializerOptions
        {
            // the pages pass tuples as arguments, whose items are fields
            IncludeFields = true,
            Converters = { new YNIndicatorConverter() }
        };
        if (!string.IsNullOrEmpty(this.EntryPoint))
        {
            writer.Write(this.EntryPoint);
            writer.Write('(');
            // GetInputArguments, when set, takes precedence over InputArguments and is called
            // here, at render time.
            writer.Write(JsonSerializer.Serialize(GetInputArguments != null ? GetInputArguments(this) : InputArguments, jsonOptions));
            writer.Write(");");
        }
        else if (!string.IsNullOrEmpty(this.ViewModelName))
        {
            writer.Write("ko.applyBindings(new " + this.ViewModelName + "(");
            writer.Write(JsonSerializer.Serialize(GetInputArguments != null ? GetInputArguments(this) : InputArguments, jsonOptions));
            writer.Write("), document.getElementById(" + HttpUtility.JavaScriptStringEncode(this.ID, addDoubleQuotes: true) + "));");
        }
        // With neither EntryPoint nor ViewModelName set, the ready handler is left empty.
        writer.Write("});");
        writer.Write("</script>");
    }
}

public class YNIndicatorConverter : JsonConverter<YNIndicator>
{
    public override YNIndicator Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var value = reader.GetString();
            // A JSON string is tried first with YNIndicator.Parse, then as a bool such as "true".
            // Anything else throws JsonException.
            return YNIndicator.Parse(value)
                ?? (bool.TryParse(value, out var b) ? new(b) : throw new JsonException($"Cannot convert \"{value}\" to YNIndicator."));
        }

        // JSON true and false map to Yes and No; numbers, null or objects throw.
        return reader.TokenType == JsonTokenType.True ? YNIndicator.Yes
            : reader.TokenType == JsonTokenType.False ? YNIndicator.No
            : throw new JsonException("Cannot convert object to YNIndicator.");
    }

    public override void Write(Utf8JsonWriter writer, YNIndicator value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.ToString());
    }
}
