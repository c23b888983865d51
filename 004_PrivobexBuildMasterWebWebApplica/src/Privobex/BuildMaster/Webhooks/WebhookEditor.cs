/*
 * Creates the property form for a webhook type; GetEditor checks the type before building the
 * editor, while subclasses may call the protected constructor directly.
 */
using System;
using Privobex.Web.Editors;

namespace Privobex.BuildMaster.Webhooks
{
    /// <summary>The form for the properties of a webhook type.</summary>
    public class WebhookEditor : ExtensionEditor
    {
        protected WebhookEditor(Type webhookType) : base(webhookType)
        {
        }

        public static WebhookEditor GetEditor(Type webhookType)
        {
            ArgumentNullException.ThrowIfNull(webhookType);
            // Webhook itself and any subclass pass, abstract ones included; any other type throws
            // with its name in the message.
            if (!typeof(Webhook).IsAssignableFrom(webhookType))
                throw new ArgumentException($"{webhookType.Name} is not a webhook.", nameof(webhookType));

            return new WebhookEditor(webhookType);
        }
    }
}
