/*
 * Carries one variable as read from or written to JSON, with its scope named by server, role,
 * environment, application and application group. Name and value are required during
 * deserialization. Equality and hashing identify a variable by its name and scope only.
 */
using System;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables;

internal sealed class ScopedVariableJsonModel : IEquatable<ScopedVariableJsonModel>
{
    /// <summary>
    /// Required.Always makes Json.NET fail deserialization when this property is missing or null.
    /// </summary>
    [JsonProperty("name", Required = Required.Always)]
    public string Name { get; set; }
    [JsonProperty("value", Required = Required.Always)]
    public string Value { get; set; }
    [JsonProperty("sensitive")]
    public bool Sensitive { get; set; }
    [JsonProperty("server")]
    public string Server { get; set; }
    [JsonProperty("role")]
    public string ServerRole { get; set; }
    [JsonProperty("environment")]
    public string Environment { get; set; }
    [JsonProperty("application")]
    public string Application { get; set; }
    [JsonProperty("application-group")]
    public string ApplicationGroup {  get; set; }

    /// <summary>
    /// Value and Sensitive are not compared, so two models with the same name and scope but
    /// different values are equal. All comparisons ignore case, and two null scope fields count as
    /// equal.
    /// </summary>
    public static bool Equals(ScopedVariableJsonModel var1, ScopedVariableJsonModel var2)
    {
        if (object.ReferenceEquals(var1, var2))
            return true;
        if (var1 is null | var2 is null)
            return false;

        if (!string.Equals(var1.Name, var2.Name, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(var1.Server, var2.Server, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(var1.ServerRole, var2.ServerRole, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(var1.Environment, var2.Environment, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(var1.Application, var2.Application, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.Equals(var1.ApplicationGroup, var2.ApplicationGroup, StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }
    public bool Equals(ScopedVariableJsonModel other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as ScopedVariableJsonModel);
    /// <summary>
    /// Only the name feeds the hash, which matches the case-insensitive name check in Equals.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
}
