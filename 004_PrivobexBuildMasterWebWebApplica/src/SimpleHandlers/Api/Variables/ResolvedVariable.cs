/*
 * Identifies a variable by its name and scope and writes its value to the database. Instances are
 * built either from a variable row or from explicit scope ids. Equality compares the name ignoring
 * case plus every scope id, and WriteValueAsync creates or updates the variable for that exact
 * scope.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Variables;

internal sealed class ResolvedVariable : IEquatable<ResolvedVariable>
{
    public ResolvedVariable(Privobex.BuildMaster.Data.Tables.Variables v)
    {
        this.Name = v.Variable_Name;
        this.ServerId = v.Server_Id;
        this.RoleId = v.ServerRole_Id;
        this.EnvironmentId = v.Environment_Id;
        this.ApplicationId = v.Application_Id;
        this.ApplicationGroupId = v.ApplicationGroup_Id;
    }
    public ResolvedVariable(string name, int? serverId, int? roleId, int? environmentId, int? applicationId, int? applicationGroupId)
    {
        this.Name = name;
        this.ServerId = serverId;
        this.RoleId = roleId;
        this.EnvironmentId = environmentId;
        this.ApplicationId = applicationId;
        this.ApplicationGroupId = applicationGroupId;
    }

    public string Name { get; }
    public int? ServerId { get; }
    public int? RoleId { get; }
    public int? EnvironmentId { get; }
    public int? ApplicationId { get; }
    public int? ApplicationGroupId { get; }

    /// <summary>
    /// Always null, so it never makes two instances differ.
    /// </summary>
    public int? ProjectId => null;

    public static bool Equals(ResolvedVariable var1, ResolvedVariable var2)
    {
        if (object.ReferenceEquals(var1, var2))
            return true;
        // If exactly one side is null the result is false; the case where both are null was
        // already handled by the reference check.
        if (var1 is null | var2 is null)
            return false;

        return
            string.Equals(var1.Name, var2.Name, StringComparison.OrdinalIgnoreCase)
            && var1.ServerId == var2.ServerId
            && var1.RoleId == var2.RoleId
            && var1.EnvironmentId == var2.EnvironmentId
            && var1.ApplicationId == var2.ApplicationId
            && var1.ApplicationGroupId == var2.ApplicationGroupId
            && var1.ProjectId == var2.ProjectId;
    }
    public bool Equals(ResolvedVariable other) => Equals(this, other);
    public override bool Equals(object obj) => this.Equals(obj as ResolvedVariable);
    /// <summary>
    /// Hashes only the name, ignoring case. This stays consistent with Equals because equal
    /// instances share that name; variables that differ only in scope share a hash.
    /// </summary>
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
    public Task WriteValueAsync(DB.Context db, string value, bool sensitive)
    {
        // A null value is stored as an empty string.
        value ??= string.Empty;
        // The prefix is chosen from how the value starts: "@(" gives V, "%(" gives M, and anything
        // else, including an empty value, gives S.
        var prefix = value.StartsWith("@(") ? "V" : value.StartsWith("%(") ? "M" : "S";

        // The value is stored as UTF-8 bytes; the second flag is always false and the last
        // argument is null.
        return db.Variables_CreateOrUpdateVariableAsync(this.Name, prefix, (VarBinaryInput)PrivobexLib.UTF8Encoding.GetBytes(value), this.EnvironmentId, this.RoleId, this.ServerId, this.ApplicationGroupId, this.ApplicationId, (YNIndicator)sensitive, (YNIndicator)false, null);
    }
}
