/*
 * Supplies FTPDiffVisitorBase with a remote FTPS folder as the target side and keeps the
 * connection's working directory following the walk. Two paths are tracked: _currentVisitorDir
 * follows the tree, growing in Enter and shrinking in Leave, while _currentRemoteDir records where
 * the connection actually is after each ChangeToDirectory. Whenever the connection moves,
 * RemoteFolderChanged caches that folder's listing once, and folder and file lookups read from
 * that cache. Orphan subtrees are listed straight from the server instead, moving the connection
 * into each orphan folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SBSimpleFTPS;
using RentaRel.Collections.Tree;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    /// Matches cache keys by ordinal comparison, so paths differing only in case are separate
    /// entries; a null key throws from GetHashCode.
    /// </summary>
    internal class DirectoryCacheComparer : EqualityComparer<string>
    {
        public override bool Equals(string x, string y)
        {
            return string.CompareOrdinal(x, y) == 0;
        }

        public override int GetHashCode(string obj)
        {
            if (obj == null)
                throw new InvalidOperationException();
            return obj.GetHashCode();
        }
    }

    internal class FTPRemoteDiffVisitor : FTPDiffVisitorBase
    {
        private string _currentRemoteDir;
        private string _currentVisitorDir;
        private readonly FTPSObject _ftpsConnection;
        private List<string> _currentRemoteDirListing = new List<string>();

        /// <summary>
        /// Folder listings keyed by remote path without a trailing separator, each sorted by name
        /// ignoring case; entries are only added here, never replaced or removed.
        /// </summary>
        private readonly Dictionary<string, List<TElFTPFileInfo>> _directoryCache = new Dictionary<string, List<TElFTPFileInfo>>(new DirectoryCacheComparer());

        public FTPRemoteDiffVisitor(FTPSObject ftpsConnection, List<FTPMirrorOption> mirrorOpts, TimeSpan serverTimeSkew,
            string targetRootDir, OnContinueRecursion<FTPItem> onContinueRecursion = null)
            : base(mirrorOpts, serverTimeSkew, targetRootDir, onContinueRecursion)
        {
            _ftpsConnection = ftpsConnection;
            _currentVisitorDir = targetRootDir.EnsureLastNot(GetDirSep());
            // Starts from wherever the connection already is, so the first listing lookup can tell
            // whether it has to move.
            _currentRemoteDir = _ftpsConnection.GetCurrentDirectory().EnsureLastNot(GetDirSep());
        }

        /// <summary>
        /// On the root, caches the listing of the target root; on a folder, appends its name, e.g.
        /// "/site" and "img" give "/site/img".
        /// </summary>
        public override bool Enter(TreeNode<FTPItem> node)
        {
            var result = base.Enter(node);

            if (node.IsRoot())
            {
                RemoteFolderChanged(_currentVisitorDir);
                return result;
            }

            var item = node.Data;
            if (!item.IsFile())
            {
                _currentVisitorDir = (_currentVisitorDir.EnsureLast(GetDirSep()) + item.Name).EnsureLastNot(GetDirSep());
            }

            return result;
        }

        /// <summary>
        /// After the base checks, moves the connection into a folder whose children will be
        /// visited, but only when the folder is Unchanged (found on the server) and the connection
        /// is somewhere else; the move caches the listing that the children's lookups read.
        /// </summary>
        public override bool Visit(TreeNode<FTPItem> node, out bool callChildren)
        {
            var result =  base.Visit(node, out callChildren);

            if (!callChildren)
                return result;

            if (!node.IsRoot() && node.Data.IsFile())
                return result;

            if (string.Equals(_currentRemoteDir, _currentVisitorDir))
                return result;

            // Only folders found on the server as Unchanged are entered here; orphan folders, for
            // instance, keep their own state and are not entered.
            if (node.Data.Difference != FTPDifference.Unchanged)
                return result;

            if (_ftpsConnection.ChangeToDirectory(_currentRemoteDir, _currentVisitorDir, true, out _currentRemoteDir))
                RemoteFolderChanged(_currentRemoteDir);
            return result;
        }

        /// <summary>
        /// Removes the folder's name from the end of _currentVisitorDir, e.g. "/site/img" less
        /// "img" is "/site/" and then "/site", and moves the connection back there when the folder
        /// is Unchanged and the connection is elsewhere.
        /// </summary>
        public override bool Leave(TreeNode<FTPItem> node)
        {
            var result =  base.Leave(node);

            if (node.IsRoot())
                return result;

            var item = node.Data;
            if (item.IsFile())
                return result;



            var len = item.Name.EnsureLastNot(GetDirSep()).Length;
            // Relies on Enter having appended this same name, so Enter and Leave must stay paired.
            _currentVisitorDir = _currentVisitorDir.Remove(_currentVisitorDir.Length - len, len);

            _currentVisitorDir = _currentVisitorDir.EnsureLastNot(GetDirSep());

            if (item.Difference != FTPDifference.Unchanged)
                return result;
             
            if (!string.Equals(_currentRemoteDir, _currentVisitorDir))
                _ftpsConnection.ChangeToDirectory(_currentRemoteDir, _currentVisitorDir, false, out _currentRemoteDir);

            return result;
        }


        protected override bool TargetFolderExists(string parentPath, string directoryName, FTPItem ftpItem)
        {
            // Exact, case-sensitive name match against the cached listing of parentPath.
            return GetDirectoryListing(parentPath).Any(item => item.Name == directoryName);
        }

        /// <summary>
        /// Moves the connection to path when needed so that RemoteFolderChanged caches its listing,
        /// then returns the cached list; a path with no entry, for example after a failed move,
        /// throws.
        /// </summary>
        private List<TElFTPFileInfo> GetDirectoryListing(string path)
        {
            if (path.Length < 0)
                return new List<TElFTPFileInfo>();

            if(!string.Equals(_currentRemoteDir, path))
                ChangeToFolder(path);

            List<TElFTPFileInfo> result;
            if (!_directoryCache.TryGetValue(path, out result))
                throw new Exception("Directory listing not found in cache.");
            return result;
        }

        /// <summary>
        /// Skips the server call when already there; on success, trims the trailing separator from
        /// the folder the connection reports so it matches cache keys and visitor paths, then
        /// caches its listing. _currentRemoteDir takes the value the connection hands back either
        /// way.
        /// </summary>
        protected override bool ChangeToFolder(string target)
        {
            if (string.Equals(_currentRemoteDir, target))
                return true;
            var response = _ftpsConnection.ChangeToDirectory(_currentRemoteDir, target, true, out _currentRemoteDir);

            if (!response)
                return false;

            _currentRemoteDir = _currentRemoteDir.EnsureLastNot(GetDirSep());

            RemoteFolderChanged(_currentRemoteDir);
            return true;
        }

        private void RemoteFolderChanged(string target)
        {
            // Do this here so we can catache the directory listing
            // listing is usally requested immediatly after this.
            if (_directoryCache.ContainsKey(target))
                return;

            // Sorted ignoring case before caching; GetSortedFolderContents returns names in this
            // same order.
            var listing = _ftpsConnection.ListDirectory(target, "*");
            listing.Sort((info1, info2) => string.Compare(info1.Name, info2.Name, StringComparison.InvariantCultureIgnoreCase));

            _directoryCache.Add(target, listing);
        }

        protected override List<string> GetSortedFolderContents(string target)
        {
            return GetDirectoryListing(target).Select(item => item.Name).ToList();
        }

        /// <summary>
        /// Moves the connection into target, lists it straight from the server rather than from the
        /// cache, and builds a file node or a recursive folder subtree for the entry called name,
        /// throwing if none matches. The connection is left in the last folder the recursion
        /// entered, and _currentRemoteDir records that.
        /// </summary>
        protected override TreeNode<FTPItem> CreateOrphanNode(string target, string name)
        {
            TreeNode<FTPItem> treeNode = null;
            // target is the full path to the remote folder
            if(_currentRemoteDir != target)
            {
                if (!_ftpsConnection.ChangeToDirectory(_currentRemoteDir, target, false, out _currentRemoteDir))
                    throw new Exception("Unable to change to directory for orphaned directory [" + target + "]");
            }

            var items = _ftpsConnection.ListDirectory(_currentRemoteDir, "*");
            foreach (var item in items)
            {
                // If several entries share the name, the last one listed decides the node.
                if (item.Name != name)
                    continue;

                if (item.FileType == TSBFTPElementType.fetFolder)
                {
                    // Need to make sure this ends with a slash, so we can delete it when finished
                    var visibleTarget = (target.EnsureLast(GetDirSep()) + item.Name).EnsureLastNot(GetDirSep());

                    treeNode = CreateDirectoryOrphanNodes(visibleTarget, item.Name);
                }
                else
                {
                    treeNode = CreateFileOrphanNode(target, item.Name);
                }
            }

            if (treeNode == null)
                throw new Exception("Unable to create orphan for [" + name + "] in [" + target + "]");

            return treeNode;
        }

        /// <summary>
        /// Leaf orphan node holding just the name and the File type.
        /// </summary>
        protected TreeNode<FTPItem> CreateFileOrphanNode(string target, string name)
        {
            var vc = new FTPItem() {Name = name, ItemType = FTPItemType.File};
            vc.UpdateDifference(FTPDifference.Orphaned);

            var treeNode = new TreeNode<FTPItem>(vc);
            return treeNode;
        }


        /// <summary>
        /// Moves to target, lists it, adds an orphan child for every entry except "." and "..",
        /// recursing into subfolders, and marks the folder Orphaned once its children are built.
        /// </summary>
        protected TreeNode<FTPItem> CreateDirectoryOrphanNodes(string target, string name)
        {
            var vc = new FTPItem() { Name = name, ItemType = FTPItemType.Directory };
            var treeNode = new TreeNode<FTPItem>(vc);
            if (_currentRemoteDir != target)
            {
                if (!_ftpsConnection.ChangeToDirectory(_currentRemoteDir, target, false, out _currentRemoteDir))
                    throw new Exception("Unable to change to directory for orphaned directory [" + target + "]");
            }

            var items = _ftpsConnection.ListDirectory(_currentRemoteDir, "*");

            foreach (var item in items)
            {
                if (item.Name == "." || item.Name == "..")
                    continue;

                if (item.FileType == TSBFTPElementType.fetFolder)
                {
                    var visibleTarget = (target.EnsureLast(GetDirSep()) + item.Name).EnsureLastNot(GetDirSep());
                    treeNode.AddChild(CreateDirectoryOrphanNodes(visibleTarget, item.Name));
                }
                else
                {
                    treeNode.AddChild(CreateFileOrphanNode(target, item.Name));
                }
            }

            vc.UpdateDifference(FTPDifference.Orphaned);
            return treeNode;
        }

        
       protected override bool TargetFileExists(string target, string name, FTPItem ftpItem)
       {
           // Reading the listing also moves the connection into target, which GetTargetSize and
           // GetTargetDate depend on, since IsFileDifferent calls this first.
           var items = GetDirectoryListing(target);
           return items.Any(item => item.Name == name);
       }

       protected override string GetTargetFileCRC(string target, string name, FTPItem fptItem)
       {
           return _ftpsConnection.GetRemoteChecksum(target.EnsureLast(GetDirSep()) + name, 0);
       }
       /// <summary>
       /// Only the name is sent, so the size comes from the connection's current folder, which
       /// TargetFileExists has set.
       /// </summary>
       protected override long GetTargetSize(string target, string name, FTPItem ftpItem)
       {
           return _ftpsConnection.GetFileSize(name);
       }
       /// <summary>
       /// Also sends only the name; DateIsDifferent adds the skew to this time when MirrorDateTime
       /// is set.
       /// </summary>
       protected override DateTime GetTargetDate(string target, string name, FTPItem ftpItem)
       {
            return _ftpsConnection.GetFileTime(name);
       }
        /// <summary>
        /// Remote paths use forward slashes; all joining and trimming of remote paths here depends
        /// on it.
        /// </summary>
        protected override string GetDirSep()
        {
            return "/";
        }

    }
}
