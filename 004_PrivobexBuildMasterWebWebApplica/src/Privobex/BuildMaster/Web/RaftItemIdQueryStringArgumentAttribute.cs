/*
 * Binds a query-string value to a RaftItemId and can insist on one particular item type.
 */
using System;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web
{
    public sealed class RaftItemIdQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        /// <summary>
        /// Kept nullable so that leaving ItemType unset accepts any item type; in that case the
        /// getter reports the enum's default value.
        /// </summary>
        private RaftItemType? itemType;

        public RaftItemType ItemType
        {
            get => this.itemType.GetValueOrDefault();
            set => this.itemType = value;
        }

        protected override object? ConvertFromString(Type targetType, string value)
        {
            if (targetType != typeof(RaftItemId))
                throw new InvalidOperationException("Can only convert to a RaftItemId");

            // Optional arguments use TryParse and may yield null, which also skips the type check;
            // required arguments use Parse.
            var id = this.IsOptional ? RaftItemId.TryParse(value) : RaftItemId.Parse(value);
            if (id != null && this.itemType.HasValue && this.itemType != id.ItemType)
                throw new InvalidOperationException($"ItemType must be {this.itemType}");

            return id;
        }
        protected override string? ConvertToString(object? value)
        {
            if (value == null)
                return null;
            return ((RaftItemId)value).ToString();
        }
    }
}
