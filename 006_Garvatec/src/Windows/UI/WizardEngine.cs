using System.Collections.Generic;

namespace Garvatec.Windows.UI
{
    /// <summary>
    /// The pages of a wizard and where it is: CurrentPageIndex is the index of the shown input page
    /// in Pages, or Pages.Count while the finished page is shown.
    /// </summary>
    public class WizardEngine
    {
        public WizardEngine()
        {
            Pages = new List<IUIWizardInputPage>();
        }

        public List<IUIWizardInputPage> Pages { get; private set; }

        public IUIWizardFinishPage FinishedPage { get; set; }

        public int CurrentPageIndex { get; set; }
    }
}
