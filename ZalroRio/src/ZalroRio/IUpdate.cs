using System;

namespace ZalroRio
{
    /// <summary>
    /// Update interface
    /// </summary>
    public interface IUpdate
    {
        /// <summary>
        /// <para>Update tree view control</para>
        /// Used to translate PlcTree
        /// <para>e07 = TreeViewTranslated.Text</para>
        /// <para>e01 = TreeNodeTranslated.Text</para>
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        void UpdateTreeView(object sender, EventArgs e);
    }
}
