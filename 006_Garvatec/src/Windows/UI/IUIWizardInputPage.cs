namespace Garvatec.Windows.UI
{
    /// <summary>
    /// A wizard page that takes input: Store writes it into the request when the page is left
    /// forward; setting cancel keeps the wizard on the page.
    /// </summary>
    public interface IUIWizardInputPage : IUIWizardPage
    {
        void Store(ref bool cancel);
    }
}
