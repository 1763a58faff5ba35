using System.Windows.Forms;

namespace AutomaticUSBBackup
{
    /// <summary>
    /// A tree node with a third, indeterminate state. Toggle takes the check box's new value into
    /// State, hands it down to every checkable node below, and sets each parent from its children:
    /// checked or unchecked when they all agree, indeterminate otherwise.
    /// </summary>
    public class ThreeStateTreeNode : TreeNode
    {
        private CheckBoxState _state = CheckBoxState.Unchecked;

        /// <summary>
        /// False for a node that must not be checked, such as a placeholder child.
        /// </summary>
        public bool CanCheck = true;

        public ThreeStateTreeNode(string text)
            : base(text)
        {
        }

        /// <summary>
        /// The check box shows Checked. Unchecked and Indeterminate leave it clear.
        /// </summary>
        public CheckBoxState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                if (Checked != (value == CheckBoxState.Checked))
                    Checked = value == CheckBoxState.Checked;
            }
        }

        public new void Toggle()
        {
            SetState(this, Checked ? CheckBoxState.Checked : CheckBoxState.Unchecked);
            for (ThreeStateTreeNode parent = Parent as ThreeStateTreeNode; parent != null; parent = parent.Parent as ThreeStateTreeNode)
            {
                CheckBoxState? state = null;
                foreach (TreeNode node in parent.Nodes)
                {
                    ThreeStateTreeNode child = node as ThreeStateTreeNode;
                    if (child != null && child.CanCheck)
                        state = (state == null || state == child.State) ? child.State : CheckBoxState.Indeterminate;
                }
                parent.State = state ?? parent.State;
            }
        }

        private static void SetState(ThreeStateTreeNode node, CheckBoxState state)
        {
            node.State = state;
            foreach (TreeNode child in node.Nodes)
            {
                ThreeStateTreeNode n = child as ThreeStateTreeNode;
                if (n != null && n.CanCheck)
                    SetState(n, state);
            }
        }
    }
}
