/*
 * Walks an FTPItem tree against a target directory tree and marks each item Changed, Unchanged or
 * Orphaned, while subclasses supply the target side through the abstract hooks. Visit handles each
 * node: the root and each folder go through CheckTargetFolder, which merges the sorted target
 * listing with the node's sorted children, and files go through IsFileDifferent, which runs only
 * the checks enabled in the mirror options. Target paths are built from the target root plus the
 * parent's relative path from GenerateRelativePath, joined with GetDirSep. A node whose state is
 * already set is skipped, so marks made while handling a parent, such as a whole missing subtree,
 * are kept.
 */
using System;
using System.Collections.Generic;
using RentaRel.Collections.Tree;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    internal abstract class FTPDiffVisitorBase : TreeVisitor<FTPItem>
    {
        /// <summary>
        /// Mirror options decide which file checks run, whether the time skew applies, and whether
        /// target entries with no source item become orphan nodes.
        /// </summary>
        private readonly List<FTPMirrorOption> _mirrorOpts;
        /// <summary>
        /// Added to the target time before comparing, and only when MirrorDateTime is among the
        /// options.
        /// </summary>
        private readonly TimeSpan _serverTimeSkew;
        /// <summary>
        /// Base that every target path is built on; the root node is checked against it directly.
        /// </summary>
        private readonly string _targetRootDir;

        // True is folder exists, false is not
        protected abstract bool TargetFolderExists(string parentPath, string directoryName, FTPItem ftpItem);
        /// <summary>
        /// Called with the full path of a folder found on the target, just before that folder's
        /// contents are read.
        /// </summary>
        protected abstract bool ChangeToFolder(string target);
        /// <summary>
        /// The merge walk in CheckTargetFolder assumes these names ascend in the order
        /// string.Compare with InvariantCulture gives, like the node's children; with another
        /// order, names present on both sides can be passed over as unmatched.
        /// </summary>
        protected abstract List<string> GetSortedFolderContents(string target);
        /// <summary>
        /// Builds a node, with any subtree, for a target entry that has no source item;
        /// CheckTargetFolder adds it under the folder node once the walk is done.
        /// </summary>
        protected abstract TreeNode<FTPItem> CreateOrphanNode(string target, string name);

        // True if target FILE exists, false if not
        protected abstract bool TargetFileExists(string target, string name, FTPItem ftpItem);
        /// <summary>
        /// An empty result on either side makes CRCIsDifferent report no difference.
        /// </summary>
        protected abstract string GetTargetFileCRC(string target, string name, FTPItem fptItem);
        protected abstract long GetTargetSize(string target, string name, FTPItem ftpItem);
        protected abstract DateTime GetTargetDate(string target, string name, FTPItem ftpItem);
        /// <summary>
        /// Separator used for joining and trimming every path built in this class.
        /// </summary>
        protected abstract string GetDirSep();

        protected FTPDiffVisitorBase(List<FTPMirrorOption> mirrorOpts, TimeSpan serverTimeSkew, string targetRootDir,
            OnContinueRecursion<FTPItem> onContinueRecursion = null)
            : base(onContinueRecursion)
        {
            _mirrorOpts = mirrorOpts;
            _serverTimeSkew = serverTimeSkew;
            _targetRootDir = targetRootDir;
        }

        // Updates all children with the current state
        protected void UpdateDifferenceInTree(TreeNode<FTPItem> node, FTPDifference state)
        {
            // Runs over node's subtree through Accept, setting the state on each node reached and
            // letting every child be visited; the root test looks at the starting node, so a call
            // on the root marks nothing.
            node.Accept((TreeNode<FTPItem> treeNode, out bool children) =>
            {
                children = true;
                if (node.IsRoot())
                    return true;
                treeNode.Data.UpdateDifference(state);
                return true;
            }, default(RecursionMethod), default(VisitorDirection));
        }

        /// <summary>
        /// Missing checksums on either side count as equal, so the CRC check can only flag a file
        /// when both sides produced a value; otherwise the comparison is exact and case-sensitive.
        /// </summary>
        protected bool CRCIsDifferent(string sourceCRC, string destCRC)
        {
            if (string.IsNullOrEmpty(sourceCRC) || string.IsNullOrEmpty(destCRC))
                return false;
            return !string.Equals(sourceCRC, destCRC);
        }

        protected bool SizeIsDifferent(long sourceSize, long destSize)
        {
            return sourceSize != destSize;
        }


        /// <summary>
        /// Reports a difference of at least one whole second once both times lose their
        /// milliseconds. Example: source 10:00:05.900 and target 10:00:05.100 both become 10:00:05,
        /// giving 0 and false; with MirrorDateTime and a one-hour skew, a target of 09:00:05 first
        /// becomes 10:00:05.
        /// </summary>
        protected bool DateIsDifferent(DateTime sourceDate, DateTime destDateTime)
        {

            var sourceDateTime = sourceDate;
            var targetDateTime = destDateTime;

            if (_mirrorOpts.Contains(FTPMirrorOption.MirrorDateTime))
                targetDateTime = targetDateTime.Add(_serverTimeSkew); // Add the skew to the dest so it's up on the server
            // set milliseconds to 0, becuase of FTP servers's way to present date-time.
            sourceDateTime = sourceDateTime.AddMilliseconds(-sourceDateTime.Millisecond);
            targetDateTime = targetDateTime.AddMilliseconds(-targetDateTime.Millisecond);

            var totalSeconds = Math.Floor(Math.Abs((targetDateTime - sourceDateTime).TotalSeconds));
            return totalSeconds > 0;
        }

        /// <summary>
        /// Children are visited unless CheckTargetFolder turns that off for a missing folder; the
        /// result is false only when Continue stopped the walk inside a folder.
        /// </summary>
        public override bool Visit(TreeNode<FTPItem> node, out bool callChildren)
        {
            callChildren = true;
            var targetPath = "";


            if (node.IsRoot())
            {
                // root node, we don't need to create it on the server
                CheckTargetFolder(node, _targetRootDir, "", node.Data, ref callChildren);
                return true;
            }
            var ftpItem = node.Data;
            // Items already marked, by UpdateDifferenceInTree for a missing folder or as orphans,
            // keep their state and are not checked again.
            if (ftpItem.Difference != default(FTPDifference))
                return true;

            // Folder holding this item on the target: root "/site" and parent folder "img" give
            // "/site/" + "img/", then "/site/img"; for a child of the root the relative part is ""
            // and the result is "/site".
            targetPath = (_targetRootDir.EnsureLast(GetDirSep()) + GenerateRelativePath(node.Parent, false, GetDirSep()))
                .EnsureLastNot(GetDirSep());

            try
            {
                var itemName = ftpItem.Name;
                if (ftpItem.IsFile())
                {
                    // CHECK FOR FILE UPDATE
                    if (IsFileDifferent(ftpItem, targetPath, itemName))
                        ftpItem.UpdateDifference(FTPDifference.Changed);
                }
                else
                {
                    // For a folder this is the target folder that contains it; CheckTargetFolder
                    // joins the folder's own name onto it.
                    var parentPath = _targetRootDir.EnsureLastNot(GetDirSep());
                    if (node.Parent != null)
                        parentPath = (_targetRootDir.EnsureLast(GetDirSep()) +
                                      GenerateRelativePath(node.Parent, false, GetDirSep())).EnsureLastNot(
                            GetDirSep());
                    // False here means Continue stopped the walk inside this folder; the finally
                    // block still runs before returning.
                    if (!CheckTargetFolder(node, parentPath, itemName, ftpItem, ref callChildren))
                        return false;
                }
            }
            finally
            {
                // Make sure that a difference state is set, when there was no change
                // This needs to be in a finally block, becuase of the return statement setting it up.
                if (ftpItem.Difference == default(FTPDifference))
                    ftpItem.UpdateDifference(FTPDifference.Unchanged);
            }

            return true;
        }

        /// <summary>
        /// For an existing folder (the root always counts as one), walks the sorted target names
        /// and the node's children side by side: equal names advance both, a child with no target
        /// match is marked Changed, and a target name with no child becomes an orphan when
        /// DeleteOrphans is set. Example: target [a, c] and children [a, b] match a, mark b
        /// Changed, then leave c for the orphan loop. Returns false as soon as Continue does.
        /// </summary>
        private bool CheckTargetFolder(TreeNode<FTPItem> node, string parentPath, string directoryName, FTPItem ftpItem, ref bool callChildren)
        {
            if (TargetFolderExists(parentPath, directoryName, ftpItem) || node.IsRoot())
            {
                // The folder exists, so it is not copied as a whole; its children are judged one
                // by one below.
                ftpItem.UpdateDifference(FTPDifference.Unchanged);

                var fullPath = (parentPath.EnsureLast(GetDirSep()) + directoryName).EnsureLastNot(GetDirSep());

                ChangeToFolder(fullPath);

                var hasOrphans = false;

                var remoteFolderContents = GetSortedFolderContents(fullPath);
                var index = 0;
                var childIndex = 0;
                var newOrphans = new List<TreeNode<FTPItem>>();
                while (index < remoteFolderContents.Count && childIndex < node.ChildrenCount())
                {
                    var childName = node.Children[childIndex].Data;
                    // Positive means the target name sorts after this child, so the child has no
                    // match and, if it is a folder, its whole subtree is marked so Visit later
                    // skips each node in it; negative means the target name has no child.
                    var compareResult = string.Compare(remoteFolderContents[index], childName.Name, StringComparison.InvariantCulture);
                    if (compareResult == 0)
                    {
                        index++;
                        childIndex++;
                    }
                    else if (compareResult > 0)
                    {
                        // local name > remote name
                        // there's a child that is not part of the remote folder
                        if (node.Children[childIndex].HasChildren())
                            UpdateDifferenceInTree(node.Children[childIndex], FTPDifference.Changed);
                        else
                            node.Children[childIndex].Data.UpdateDifference(FTPDifference.Changed);

                        childIndex++;
                    }
                    else
                    {
                        // local name < remote name
                        // there's a folder or file in the remote folder that is not part of the local folder
                        if (_mirrorOpts.Contains(FTPMirrorOption.DeleteOrphans))
                        {
                            // mark it as an orphan
                            var orphanNode = CreateOrphanNode(fullPath, remoteFolderContents[index]);
                            // Orphans are collected and added only after the walk, so
                            // node.Children does not change while childIndex indexes into it.
                            newOrphans.Add(orphanNode);
                            hasOrphans = true;
                        }
                        index++;
                    }

                    if (!Continue(node))
                        return false;
                }

                // Children left over once the target names run out are all missing on the target.
                while (childIndex < node.ChildrenCount())
                {
                    // there's a child that is not part of the remote folder
                    if (node.Children[childIndex].HasChildren())
                        UpdateDifferenceInTree(node.Children[childIndex], FTPDifference.Changed);
                    else
                        node.Children[childIndex].Data.UpdateDifference(FTPDifference.Changed);

                    if (!Continue(node))
                        return false;
                    childIndex++;
                }

                // Target names left over once the children run out become orphans only with
                // DeleteOrphans; without it they are ignored.
                if (_mirrorOpts.Contains(FTPMirrorOption.DeleteOrphans))
                {
                    while (index < remoteFolderContents.Count)
                    {
                        // there's a folder or file in the remote folder that is not part of the local folder
                        // mark it as an orphan
                        var orphanNode = CreateOrphanNode(fullPath, remoteFolderContents[index]);
                        newOrphans.Add(orphanNode);
                        hasOrphans = true;
                        index++;
                        if (!Continue(node))
                            return false;
                    }
                }
                
                if (!hasOrphans)
                    return true;

                foreach (var orphan in newOrphans)
                {
                    node.AddChild(orphan);
                }
                // resort the children
                node.SortChildren((node1, node2) => string.Compare(node1.Data.Name, node2.Data.Name, StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                // Need to create new folder mark all as changed
                // and stop the iteration on this child, so it will be copied (in it's entirety)
                UpdateDifferenceInTree(node, FTPDifference.Changed);
                // Not descending keeps Visit from checking items inside a folder that has to be
                // created anyway.
                callChildren = false;
            }

            return true;
        }


        /// <summary>
        /// A file missing on the target is always different; otherwise the CRC, size and date
        /// checks run in that order, each only when its option is set, and the first difference
        /// found returns true. With none of these options an existing file is never different.
        /// </summary>
        private bool IsFileDifferent(FTPItem ftpItem, string targetPath, string nodeName)
        {
            if (!TargetFileExists(targetPath, nodeName, ftpItem))
                return true;
            // An item that already has a state is not compared again.
            if (ftpItem.Difference != default(FTPDifference))
                return false;

            if (_mirrorOpts.Contains(FTPMirrorOption.OverwriteCRC))
            {
                // if CRC is not empty make the comparison
                var remoteCRC = GetTargetFileCRC(targetPath, nodeName, ftpItem);
                if (CRCIsDifferent(ftpItem.CRC, remoteCRC))
                    return true;
            }


            if (_mirrorOpts.Contains(FTPMirrorOption.OverwriteSize))
            {
                var remoteSize = GetTargetSize(targetPath, nodeName, ftpItem);
                if (SizeIsDifferent(ftpItem.Size, remoteSize))
                    return true;
            }

            if (_mirrorOpts.Contains(FTPMirrorOption.OverwriteDate))
            {
                var remoteDateTime = GetTargetDate(targetPath, nodeName, ftpItem);
                if (DateIsDifferent(ftpItem.LastEdited, remoteDateTime))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs FTPPathVisitor upward from node and returns the names it gathers, each folder
        /// followed by folderSep; with includeRootNode false the root adds nothing, so a child of
        /// the root yields "". The visitor shares this visitor's ContinueRecursion callback.
        /// </summary>
        private string GenerateRelativePath(TreeNode<FTPItem> node, bool includeRootNode, string folderSep)
        {
            var visitor = new FTPPathVisitor(ContinueRecursion){Path = "", IncludeRootNode = includeRootNode, FolderSep = folderSep};
            node.Accept(visitor, RecursionMethod.TopDown, VisitorDirection.Up);
            return visitor.Path;
        }
    }
}
