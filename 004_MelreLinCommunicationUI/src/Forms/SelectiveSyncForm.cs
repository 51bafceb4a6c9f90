using System;
using System.Drawing;
using System.Windows.Forms;

using MelreLin.Communication.UI.Model;
using NodeState = MelreLin.Communication.UI.TVNativeMethods.NodeState;

namespace MelreLin.Communication.UI.Forms
{
    /// <summary>
    /// The OneDrive folder tree of Selective Sync. Folders are listed through the service's
    /// Receive command, one level at a time as they are expanded. Each folder has a tri-state box
    /// (TVNativeMethods): checked = synced, unchecked = not synced, grayed = some sub-folders
    /// differ. A click on a box flips the folder in the filter through FilterModel.
    /// </summary>
    internal class SelectiveSyncForm : BaseDialog
    {
        private const string Channel = "SkyDrive";

        private readonly Module module;
        private readonly FilterModel filter = new FilterModel();

        internal readonly TreeView uiTree = new TreeView();

        public SelectiveSyncForm(Module module, string selectiveSync)
        {
            this.module = module;
            this.filter.SelectiveSync = selectiveSync;

            this.Text = "Selective Sync";
            this.ClientSize = new Size(312, 340);
            this.uiTree.SetBounds(12, 12, 288, 280);
            this.uiTree.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.uiTree.PathSeparator = "/";
            this.uiTree.BeforeExpand += (sender, e) => this.LoadChildren(e.Node);
            this.uiTree.NodeMouseClick += (sender, e) =>
            {
                if (this.uiTree.HitTest(e.Location).Location == TreeViewHitTestLocations.StateImage)
                    this.Toggle(e.Node);
            };
            this.Controls.Add(this.uiTree);
            this.Load += (sender, e) => this.FillTree();
        }

        /// <summary>
        /// The selective sync entries as the user left them.
        /// </summary>
        internal string Filter
        {
            get { return this.filter.SelectiveSync; }
        }

        private void FillTree()
        {
            // State images 1 to 3 are NodeState's Unchecked, Checked and Grayed; 0 is none.
            var images = new ImageList();
            images.Images.Add(new Bitmap(16, 16));
            images.Images.Add(DrawBox(ButtonState.Normal, false));
            images.Images.Add(DrawBox(ButtonState.Checked, false));
            images.Images.Add(DrawBox(ButtonState.Checked, true));
            TVNativeMethods.SetStateImageList(this.uiTree, images);

            try
            {
                this.AddFolders(this.uiTree.Nodes, "");
            }
            catch (Exception e)
            {
                this.module.LogError(e);
                MessageBox.Show(this, "The OneDrive folders could not be listed: " + e.Message, Constants.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static Bitmap DrawBox(ButtonState state, bool mixed)
        {
            var bitmap = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bitmap))
            {
                if (mixed)
                    ControlPaint.DrawMixedCheckBox(g, 2, 2, 13, 13, state);
                else
                    ControlPaint.DrawCheckBox(g, 2, 2, 13, 13, state);
            }
            return bitmap;
        }

        /// <summary>
        /// Lists the sub-folders of a OneDrive folder ("" = the root) under the given nodes.
        /// </summary>
        private void AddFolders(TreeNodeCollection nodes, string path)
        {
            var folders = this.module.ReceiveFolders(Channel, path);
            Array.Sort(folders, StringComparer.CurrentCultureIgnoreCase);
            foreach (var name in folders)
            {
                var node = nodes.Add(name);
                // Sub-folders are listed when the node is expanded; until then it shows an
                // expand button.
                TVNativeMethods.SetChildrenState(node, true);
                TVNativeMethods.SetCheckedState(node, this.GetState(node));
            }
        }

        /// <summary>
        /// Runs before a node expands. Mono raises BeforeExpand only for nodes that already have
        /// children, so there the tree stays at the top level.
        /// </summary>
        internal void LoadChildren(TreeNode node)
        {
            if (node.Tag != null)
                return;

            node.Tag = true;
            this.AddFolders(node.Nodes, node.FullPath);
            if (node.Nodes.Count == 0)
                TVNativeMethods.SetChildrenState(node, false);
        }

        /// <summary>
        /// A folder's entry is its path with a trailing '/', as in "Docs/*" (the form Module of
        /// the service uses for its own folder), so "Doc" never matches "Docs".
        /// </summary>
        private static string GetPath(TreeNode node)
        {
            return node.FullPath + "/";
        }

        /// <summary>
        /// A folder is synced as its parent is (the root is), unless it has its own entry, which
        /// always says the opposite: SetFilterPath adds one only against the inherited state and
        /// drops it when the state goes back.
        /// </summary>
        internal bool IsSynced(TreeNode node)
        {
            var inherited = node.Parent == null || this.IsSynced(node.Parent);
            return inherited != this.filter.HasFilterPath(GetPath(node));
        }

        internal NodeState GetState(TreeNode node)
        {
            if (this.filter.HasChildFilterPath(GetPath(node)))
                return NodeState.Grayed;
            return this.IsSynced(node) ? NodeState.Checked : NodeState.Unchecked;
        }

        /// <summary>
        /// Flips a folder: its sub-folders' entries are dropped, so they follow it.
        /// </summary>
        internal void Toggle(TreeNode node)
        {
            this.filter.SetFilterPath(GetPath(node), !this.IsSynced(node));
            this.filter.Update();
            this.UpdateStates(this.uiTree.Nodes);
        }

        private void UpdateStates(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                TVNativeMethods.SetCheckedState(node, this.GetState(node));
                this.UpdateStates(node.Nodes);
            }
        }
    }
}
