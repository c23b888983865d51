namespace Garvatec.Windows.UI
{
    /// <summary>
    /// The last page of a wizard, which carries out the request (Finish) and shows the result;
    /// with AutoClose the wizard closes by itself after a successful finish.
    /// </summary>
    public interface IUIWizardFinishPage : IUIWizardPage
    {
        bool AutoClose { get; }

        AsyncTaskResultEventArgs Finish();
    }
}
