/*
 * Three checkbox states numbered from 1, so the default value 0 matches none of them.
 */
using System.Windows.Forms;
using System.Timers;


namespace AutomaticUSBBackup
{
    public enum CheckBoxState { Unchecked = 1, Checked = 2, Indeterminate = 3 }
}
