/*
 * Binds query-string values to ApplicationId or RaftId properties, turning an integer string into
 * the typed ID and back. Parsing "42" for an ApplicationId yields ApplicationId(42). A non-integer
 * throws ArgumentException, and any other target type throws InvalidOperationException.
 */
using System;
using Privobex.BuildMaster.Rafts;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web
{
    public sealed class IdQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        protected override object? ConvertFromString(Type targetType, string value)
        {
            if (!int.TryParse(value, out int id))
                throw new ArgumentException(@"""" + value + @""" is not an integer.");
            if (targetType == typeof(ApplicationId))
                return new ApplicationId(id);
            if (targetType == typeof(RaftId))
                return new RaftId(id);
            throw new InvalidOperationException("Can only convert to a RaftId or ApplicationId");
        }
        protected override string? ConvertToString(object? value)
        {
            if (value == null)
                return null;
            // A global application ID or an invalid raft ID becomes null instead of a number.
            if (value is ApplicationId applId)
                return !applId.IsNotGlobal ? null : applId.Id.ToString();
            if (value is RaftId raftId)
                return !raftId.Valid ? null : raftId.Id.ToString();
            throw new InvalidOperationException("Can only convert to a RaftId or ApplicationId");
        }
    }
}
