using System;

namespace Garvatec.Windows.UI
{
    /// <summary>
    /// A page of a wizard: a control with a title and instructions for the header, set up with the
    /// wizard's request and told when it is shown; Next is enabled while IsValid.
    /// </summary>
    public interface IUIWizardPage
    {
        string Name { get; }
        string Title { get; }
        string Instructions { get; }
        bool IsValid { get; }

        event EventHandler IsValidChanged;

        void Initialize(object requestData);

        void OnEnter();
    }
}
