/*
 * Shows one page at a time in a borderless container, like a tab control without a tab strip.
 * Pages live in a private list, and the selected page is the single child control, docked to fill
 * the panel. SelectedIndex and SelectedTab both read and write Controls[0], so the selection is
 * worked out from that child rather than stored. Pages must be added with AddTab before they can
 * be selected by index. BackColor and disposal apply to every page in the list, including pages
 * not on screen.
 */
using System.Collections.Generic;
using System;
using System.Management;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace AutomaticUSBBackup
{
    public class WizardControl : Panel
    {
        private bool m_IgnoreCmdKeys;
        /// <summary>
        /// Owns every page, shown or not, while Controls holds at most the selected one.
        /// </summary>
        private List<WizardPage> _tabpages = new List<WizardPage>();

        public WizardControl()
        {
        }

        /// <summary>
        /// Disposes every page in the list, because hidden pages are not in Controls and base
        /// disposal would miss them. Base disposal still runs if a page throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    foreach (WizardPage tab in _tabpages)
                        tab.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Reports the full size with no area kept for tabs, so a docked page fills the panel.
        /// </summary>
        public override Rectangle DisplayRectangle
        {
            get
            {
                return new Rectangle(0, 0, Width, Height);
            }
        }

        public int TabCount
        {
            get
            {
                return _tabpages.Count;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
        public int SelectedIndex
        {
            // Searches the list for the shown child using Equals. For example, if the third page
            // is shown, the result is 2. Returns -1 if nothing is shown or the shown child is not
            // in the list.
            get
            {
                int i;
                if (this.Controls.Count == 0)
                    return -1;

                for (i = 0; i <= this._tabpages.Count - 1; i++)
                {
                    if (this._tabpages[i].Equals(this.Controls[0]))
                        return i;
                }

                return -1;
            }
            set
            {
                // Out-of-range values, -1 included, clear the selection instead of throwing.
                if (value >= 0 & value < this._tabpages.Count)
                    this.SelectedTab = this._tabpages[value];
                else
                    this.SelectedTab = null;
            }
        }

        public WizardPage SelectedTab
        {
            get
            {
                if (this.Controls.Count > 0)
                    return (WizardPage)Controls[0];
                return null;
            }
            set
            {
                // Clearing first keeps at most one child. A page that is not in the list can still
                // be shown, but SelectedIndex then reads -1.
                this.Controls.Clear();
                if (value != null)
                {
                    this.Controls.Add(value);
                    value.Dock = DockStyle.Fill;
                }
            }
        }

        public override Color BackColor
        {
            get
            {
                return base.BackColor;
            }
            set
            {
                base.BackColor = value;
                foreach (WizardPage t in _tabpages)
                    t.BackColor = value;
            }
        }

        public bool IgnoreCmdKeys
        {
            get
            {
                return this.m_IgnoreCmdKeys;
            }
            set
            {
                this.m_IgnoreCmdKeys = value;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // When this control has focus and the flag is set, every command key is reported as
            // handled, so base handling never sees it.
            if (this.Focused && this.m_IgnoreCmdKeys)
                return true;
            else
                return base.ProcessCmdKey(ref msg, keyData);
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public List<WizardPage> TabPages
        {
            get
            {
                return _tabpages;
            }
        }

        public void AddTab(WizardPage t)
        {
            _tabpages.Add(t);
        }

        public void RemoveTabAt(int index)
        {
            // Clearing the selection first takes the page out of Controls before it is disposed.
            if (this.SelectedIndex == index)
                this.SelectedTab = null;

            // Later pages shift down by one index. An out-of-range index throws from the list.
            _tabpages[index].Dispose();
            _tabpages.RemoveAt(index);
        }
    }
}
