namespace Garvatec.Windows.UI
{
    /// <summary>
    /// Decides which page comes after or before the current page of the wizard engine.
    /// </summary>
    public interface IUIWizardSequencer
    {
        void Initialize(WizardEngine engine, object request);

        /// <summary>The next page, or the engine's finished page.</summary>
        IUIWizardPage MoveNext();

        /// <summary>The previous page, or null on the first one.</summary>
        IUIWizardInputPage MovePrevious();
    }
}
