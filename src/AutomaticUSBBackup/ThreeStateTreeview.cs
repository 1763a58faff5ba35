/*
 * A TreeView whose AfterCheck handling undoes user checks on nodes that cannot be checked. When
 * the three-state flag is on, it passes mouse or keyboard check changes to the node's Toggle.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

using System.Drawing.Design;
using System.Security.Permissions;
using AutomaticUSBBackup.Properties;

	namespace AutomaticUSBBackup {
	
	#region ThreeStateTreeView

    public class ThreeStateTreeView : TreeView
    {
        public ThreeStateTreeView()
            : base()
        {
        }

        private bool mUseThreeStateCheckBoxes = true;

        [Editor("System.Boolean", typeof(bool)),
         DefaultValue(true), 
         TypeConverter(typeof(bool)), 
         Category("Three State TreeView"), 
         Description("Flag. If true, use three state checkboxes, otherwise, use the default behavior of the TreeView and associated TreeNodes.")]
        public bool UseThreeStateCheckBoxes
        {
            get
            {
                return mUseThreeStateCheckBoxes;
            }
            set
            {
                mUseThreeStateCheckBoxes = value;
            }
        }



        protected override void OnAfterCheck(TreeViewEventArgs e)
        {
            ThreeStateTreeNode currentNode = e.Node as ThreeStateTreeNode;
            //Prevent uncheck on virtual nodes (they can only be unchecked on refresh)
            if ((e.Action != TreeViewAction.Unknown) && !currentNode.CanCheck && currentNode.Checked)
            {
                System.Console.WriteLine(Resources.PreventingTheCheck);
                e.Node.Checked = false;
                return;
            }

            base.OnAfterCheck(e);

            //Only do the following if we
            //are actually using three-state checkboxes
            if (this.UseThreeStateCheckBoxes)
            {
                // Only user-driven changes reach Toggle; changes with Action Unknown, such as the
                // revert above, skip it.
                switch (e.Action)
                {
                    case TreeViewAction.ByMouse:
                    case TreeViewAction.ByKeyboard:
                        currentNode.Toggle();
                        break;
                }
            }
        }
    }
    #endregion
	}
