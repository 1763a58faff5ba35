using System.Windows.Forms;

namespace AutomaticUSBBackup
{
    /// <summary>
    /// One page of a WizardControl, which adds, docks, colours and disposes it.
    /// </summary>
    public class WizardPage : Panel
    {
    }
}
