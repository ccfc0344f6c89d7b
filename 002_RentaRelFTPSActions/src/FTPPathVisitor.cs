/*
 * Gathers a path while visiting tree nodes: each non-root node adds its name, each folder then
 * adds FolderSep, and the root is skipped unless IncludeRootNode is set, in which case it adds
 * only a separator.
 */
using RentaRel.Collections.Tree;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    internal class FTPPathVisitor : TreeVisitor<FTPItem>
    {
        public string Path { get; set; }
        public bool IncludeRootNode { get; set; }
        public string FolderSep { get; set; }

        public FTPPathVisitor(OnContinueRecursion<FTPItem> onContinueRecursion)
            : base(onContinueRecursion)
        {
        }

        public override bool Visit(TreeNode<FTPItem> node, out bool callChildren)
        {
            callChildren = true;

            if (node.IsRoot() && !IncludeRootNode)
                return true;

            if (node.Parent != null)
                Path += node.Data.Name;

            if (!node.Data.IsFile())
            {
                Path += FolderSep;
            }

            return true;
        }
    }
}
