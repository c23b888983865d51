/*
 * Builds the property form for a promotion requirement type. The constructor is protected, so
 * outside code gets an editor through the checked GetEditor factory.
 */
using System;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of a promotion requirement type.</summary>
    public class PromotionRequirementEditor : ExtensionEditor
    {
        protected PromotionRequirementEditor(Type type) : base(type)
        {
        }

        public static PromotionRequirementEditor GetEditor(Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            // IsAssignableFrom accepts PromotionRequirement itself and any subclass; any other
            // type fails with an ArgumentException naming that type.
            if (!typeof(PromotionRequirement).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} is not a promotion requirement.", nameof(type));

            return new PromotionRequirementEditor(type);
        }
    }
}
