/*
 * Supplies FTPDiffVisitorBase with a local directory as the target side, reading it through an
 * IFileSystem so every lookup goes through that abstraction. Paths are joined with a backslash,
 * and folder changes are no-ops because each hook receives a full path. Checksums come from the
 * FTPS client's local checksum helper, and orphan nodes are built by scanning local entries
 * recursively.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Collections.Generic;
using RentaRel.Collections.Tree;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    internal class FTPLocalDiffVisitor : FTPDiffVisitorBase
    {
        private readonly FTPSObject _ftpsClient;
        private readonly IFileSystem _fileSystem;

        public FTPLocalDiffVisitor(FTPSObject ftpsObject, IFileSystem fileSystem, List<FTPMirrorOption> mirrorOpts,
            TimeSpan serverTimeSkew, string localDir, OnContinueRecursion<FTPItem> onContinueRecursion = null)
            : base(mirrorOpts, serverTimeSkew, localDir, onContinueRecursion)
        {
            _ftpsClient = ftpsObject;
            _fileSystem = fileSystem;
        }


        protected override bool TargetFolderExists(string parentPath, string directoryName, FTPItem ftpItem)
        {
            var checkDir = parentPath.EnsureLast(GetDirSep()) + directoryName;
            return _fileSystem.Directory.Exists(checkDir);
        }

        /// <summary>
        /// Local lookups all take full paths, so there is no working folder to move to, and success
        /// is reported every time.
        /// </summary>
        protected override bool ChangeToFolder(string target)
        {
            return true;
        }

        protected override List<string> GetSortedFolderContents(string target)
        {
            var dirInfo = _fileSystem.DirectoryInfo.New(target.EnsureLast(GetDirSep()));
            // Ordered as the base merge walk compares, with InvariantCulture.
            return dirInfo.GetFileSystemInfos().Select(info => info.Name).OrderBy(item => item, StringComparer.InvariantCulture).ToList();
        }

        /// <summary>
        /// Builds an Orphaned node for one local entry; a folder gets its whole subtree, each child
        /// built by this same call and so also marked Orphaned, with the children sorted by name
        /// ignoring case.
        /// </summary>
        protected override TreeNode<FTPItem> CreateOrphanNode(string target, string name)
        {
            var vc = new FTPItem();
            var treeNode = new TreeNode<FTPItem>(vc);


            var targetPath = _fileSystem.DirectoryInfo.New(target);
            // The name is used as a search pattern, which can match other entries, so the first
            // result's name must equal it exactly or the call throws.
            var dirs = targetPath.GetFileSystemInfos(name);

            if (!dirs.Any() || dirs[0].Name != name)
            {
                throw new Exception("Could not create orpahn record for [" + name + "]");
            }

            var dir = dirs[0];

            var isFolder = (dir.Attributes & FileAttributes.Directory) == FileAttributes.Directory;

            vc.Name = name;
            vc.UpdateDifference(FTPDifference.Orphaned);
            // File is set first and replaced below only when the entry is a folder.
            vc.ItemType = FTPItemType.File;
            if (!isFolder)
            {
                return treeNode;
            }

            vc.ItemType = FTPItemType.Directory;

            // Child entries are looked up with the folder's own path plus a trailing separator as
            // their target.
            var newTarget = target.EnsureLast(GetDirSep()) + name.EnsureLast(GetDirSep());

            var files = _fileSystem.DirectoryInfo.New(newTarget).GetFileSystemInfos();
            foreach (var file in files)
            {
                //Don't send these invisable items
                if (file.Name == "." || file.Name == "..")
                    continue;

                var newNode = CreateOrphanNode(newTarget, file.Name);
                treeNode.AddChild(newNode);
            }

            treeNode.SortChildren((n1, n2) => string.Compare(n1.Data.Name, n2.Data.Name, StringComparison.InvariantCultureIgnoreCase));
            return treeNode;
        }


        protected override bool TargetFileExists(string target, string name, FTPItem ftpItem)
        {
            return _fileSystem.File.Exists(target.EnsureLast(GetDirSep()) + name);
        }


        /// <summary>
        /// Checksum of the local copy; an empty result makes CRCIsDifferent treat the file as
        /// unchanged on this check.
        /// </summary>
        protected override string GetTargetFileCRC(string target, string name, FTPItem fptItem)
        {
            var localFile = target.EnsureLast(GetDirSep()) + name;
            return _ftpsClient.GetLocalChecksum(localFile, 0);
        }

        /// <summary>
        /// The name acts as a search pattern and the first match's length is used; -1 for no match
        /// never equals a real length, so SizeIsDifferent reports a change.
        /// </summary>
        protected override long GetTargetSize(string target, string name, FTPItem ftpItem)
        {
            var files = _fileSystem.DirectoryInfo.New(target).GetFiles(name);

            if (!files.Any())
                return -1;
            return files[0].Length;
        }

        protected override DateTime GetTargetDate(string target, string name, FTPItem ftpItem)
        {
            var files = _fileSystem.DirectoryInfo.New(target).GetFiles(name);

            if (!files.Any())
            {
                // The earliest date, which differs from any real file's date.
                return DateTime.MinValue;
            }
                    
            return files[0].LastWriteTime;
        }

        protected override string GetDirSep()
        {
            return "\\";
        }
    }
}
