/*
 * Lets a WinForms TreeView node's expand-button flag and checkbox state image be set or read
 * through raw tree-view messages, and lets the tree's state image list be set. A tree item's state
 * image index sits in bits 12 to 15 of its state, and NodeState names indices 1 to 3.
 * SetStateImageList supplies the images those indices select, so it must run before the checked
 * state shows.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security;

namespace MelreLin.Communication.UI
{
    /// <summary>
    /// Each call builds an ANSI TVITEM in unmanaged memory, sends it to the tree view window and
    /// frees the block, with the text copy it points to, in a finally.
    /// </summary>
    internal static class TVNativeMethods
    {
        [DllImport("user32.DLL", EntryPoint = "SendMessage")]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, uint wParam, IntPtr lParam);
        
        private const int TVM_SETIMAGELIST = 0x1109;
        private const int TVM_GETITEM = 0x110C;
        private const int TVM_SETITEM = 0x110D;
        private const uint TVIF_STATE = 0x8;
        private const uint TVIF_HANDLE = 0x0010;
        private const uint TVIF_CHILDREN = 0x0040;
        /// <summary>
        /// The fixed buffer size is larger than the marshaled struct, which is 40 bytes with 4-byte
        /// pointers and 48 with 8-byte pointers under Pack 4.
        /// </summary>
        private const int TVItemSize = 80;
        private const uint TVSIL_STATE = 0x2;
        /// <summary>
        /// This mask selects bits 12 to 15, the state image index. For example, Checked (2)
        /// &lt;&lt; 12 is 0x2000.
        /// </summary>
        private const uint TVIS_STATEIMAGEMASK = 0xF000;

        public static void SetChildrenState(TreeNode treeNode, bool value)
        {
            // Does nothing when the node is null, is not in a tree, or either handle is zero.
            if (treeNode != null && treeNode.TreeView != null && treeNode.TreeView.Handle != IntPtr.Zero && treeNode.Handle != IntPtr.Zero)
            {
                tagTVITEMA tvItem;
                // Only TVIF_CHILDREN is set in the mask, so the control reads just cChildren. A
                // value of 1 shows an expand button even when the node has no child nodes, and 0
                // hides it.
                tvItem.mask = TVIF_CHILDREN;
                tvItem.hItem = treeNode.Handle;
                tvItem.cChildren = value ? 1 : 0;
                tvItem.cchTextMax = 0;
                tvItem.iImage = 0;
                tvItem.iSelectedImage = 0;
                tvItem.lParam = 0;
                tvItem.pszText = "";
                tvItem.state = 0;
                tvItem.stateMask = 0;
                
                IntPtr itemPtr = Marshal.AllocHGlobal(TVItemSize);
                // fDeleteOld is false because the block was just allocated and holds nothing to
                // free.
                Marshal.StructureToPtr(tvItem, itemPtr, false);
                try
                {
                    SendMessage(treeNode.TreeView.Handle, TVM_SETITEM, 0, itemPtr);
                }
                finally
                {
                    Marshal.DestroyStructure(itemPtr, typeof(tagTVITEMA));
                    Marshal.FreeHGlobal(itemPtr);
                }
            }
        }


        /// <summary>
        /// Unlike SetChildrenState, this has no guard. A null node, or a node outside any TreeView,
        /// throws.
        /// </summary>
        public static void SetCheckedState(TreeNode node, NodeState state)
        {
            tagTVITEMA tvItem;
            tvItem.mask = TVIF_STATE | TVIF_HANDLE;
            tvItem.hItem = node.Handle;
            tvItem.cChildren = 0;
            tvItem.cchTextMax = 0;
            tvItem.iImage = 0;
            tvItem.iSelectedImage = 0;
            tvItem.lParam = 0;
            tvItem.pszText = "";
            // Moves the NodeState value into bits 12 to 15. The stateMask limits the change to
            // those bits, so other state flags are kept.
            tvItem.state = (uint)state << 12;
            tvItem.stateMask = TVIS_STATEIMAGEMASK;
            IntPtr itemPtr = Marshal.AllocHGlobal(TVItemSize);
            Marshal.StructureToPtr(tvItem, itemPtr, false);
            try
            {
                SendMessage(node.TreeView.Handle, TVM_SETITEM, 0, itemPtr);
            }
            finally
            {
                Marshal.DestroyStructure(itemPtr, typeof(tagTVITEMA));
                Marshal.FreeHGlobal(itemPtr);
            }
        }

        /// <summary>
        /// Sends the same item layout with TVM_GETITEM, and the control writes the item's state
        /// back into the block.
        /// </summary>
        public static NodeState GetCheckedState(TreeNode node)
        {
            tagTVITEMA tvItem;
            tvItem.mask = TVIF_STATE | TVIF_HANDLE;
            tvItem.hItem = node.Handle;
            tvItem.cChildren = 0;
            tvItem.cchTextMax = 0;
            tvItem.iImage = 0;
            tvItem.iSelectedImage = 0;
            tvItem.lParam = 0;
            tvItem.pszText = "";
            tvItem.state = 0;
            tvItem.stateMask = TVIS_STATEIMAGEMASK;
            IntPtr itemPtr = Marshal.AllocHGlobal(TVItemSize);
            Marshal.StructureToPtr(tvItem, itemPtr, false);
            NodeState state;
            try
            {
                SendMessage(node.TreeView.Handle, TVM_GETITEM, 0, itemPtr);
                // The struct is read again from unmanaged memory, because SendMessage changed the
                // block and not the local copy.
                tvItem = (tagTVITEMA)Marshal.PtrToStructure(itemPtr, typeof(tagTVITEMA));
                // 0x3000 >> 12 gives 3, which is Grayed. A node with no state image gives 0, and 0
                // is no named NodeState member.
                state = (NodeState)(tvItem.state >> 12);
            }
            finally
            {
                Marshal.DestroyStructure(itemPtr, typeof(tagTVITEMA));
                Marshal.FreeHGlobal(itemPtr);
            }
            return state;
        }

        public static void SetStateImageList(TreeView treeView, ImageList imageList)
        {
            // TVSIL_STATE as wParam makes the list the state image list, not the normal icon list.
            SendMessage(treeView.Handle, TVM_SETIMAGELIST, TVSIL_STATE, imageList.Handle);
        }

        /// <summary>
        /// The fields keep TVITEMA order with ANSI text, so the control finds each field at its
        /// native offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
        private struct tagTVITEMA
        {
            public uint mask;
            public IntPtr hItem;
            public uint state;
            public uint stateMask;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszText;
            public int cchTextMax;
            public int iImage;
            public int iSelectedImage;
            public int cChildren;
            public int lParam;

            public override int GetHashCode()
            {
                int hashCode = this.pszText == null ? 0 : this.pszText.GetHashCode();
                // XORs the fields, with null text counted as 0.
                return (int)((long)this.mask ^ this.hItem.ToInt32() ^ (long)this.state ^ (long)this.stateMask ^ hashCode ^ this.cchTextMax ^ this.iImage ^ this.iSelectedImage ^ this.cChildren ^ this.lParam);
            }
        };

        /// <summary>
        /// The values are state image indices that are shifted into the item's state bits.
        /// </summary>
        public enum NodeState
        {
            Unchecked = 1,
            Checked = 2,
            Grayed = 3
        };
    }
}
