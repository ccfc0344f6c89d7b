using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using RentaRel.Collections.Tree;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Logging;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    /// <summary>
    ///   <para>Tree Visitor for mirroring the remote file tree to the local machine</para>
    /// </summary>
    internal class FTPTreeVisitorMirrorToLocal : TreeVisitor<FTPItem>
    {
        private readonly FTPSObject _ftpsConnection;
        private readonly List<FTPMirrorOption> _mirrorOptions;
        private readonly IFileSystem _localFileSystem;

        private const char RemotePathSeperator = '/';
        private const char LocalPathSeperator = '\\';
        private string _currentVisitorDir;
        private string _pathToRemoteFile;
        private string _pathToLocalFile;
        private readonly IFTPSLogging _loggingContext;

        /// <summary>
        ///   Makes a new instance of the Visitor
        /// </summary>
        /// <param name="ftpsConnection">
        ///   (<see cref="FTPSObject" />) - The FTPS connection object
        /// </param>
        /// <param name="localRootDir">
        ///   (<see cref="string" />) - The local root directory
        /// </param>
        /// <param name="remoteRootDir">
        ///   (<see cref="string" />) - The remote root directory
        /// </param>
        /// <param name="mirrorOptions">
        ///   (<see cref="FTPMirrorOption" />) - A list of the mirror options to use when mirroring
        /// </param>
        /// <param name="logging">
        ///   (<see cref="IFTPSLogging" />) - An implementation of IFTPSLogging
        /// </param>
        /// <param name="onContinueRecursion">
        ///   (<see cref="OnContinueRecursion{FTPItem}" />) - A method to call when continuing the visiting
        /// </param>
        /// <param name="localFileSystem">
        ///   (<see cref="IFileSystem" />) - The local file system
        /// </param>
        public FTPTreeVisitorMirrorToLocal(FTPSObject ftpsConnection, string localRootDir, string remoteRootDir,
            List<FTPMirrorOption> mirrorOptions, IFTPSLogging logging,
            OnContinueRecursion<FTPItem> onContinueRecursion, IFileSystem localFileSystem) :
            base(onContinueRecursion)
        {
            _ftpsConnection = ftpsConnection;
            _mirrorOptions = mirrorOptions;
            _loggingContext = logging;
            // Both roots are stored without a trailing separator. Enter and Leave rely on this:
            // every path here names a folder and never ends in a separator.
            _pathToRemoteFile = remoteRootDir.EnsureLastNot(RemotePathSeperator);
            _pathToLocalFile = localRootDir.EnsureLastNot(LocalPathSeperator);
            _currentVisitorDir = _pathToRemoteFile;
            _localFileSystem = localFileSystem;
        }

        /// <summary>
        ///   Called when a new directory is entered in the tree - sets up for the downloading of files
        /// </summary>
        /// <param name="node">
        ///   (<see cref="TreeNode{FTPItem}" />) - The tree node we are at
        /// </param>
        /// <returns>
        ///   Always returns true as we are always visiting the child items
        /// </returns>
        public override bool Enter(TreeNode<FTPItem> node)
        {
            //we don't make a root directory
            if (node.IsRoot())
                return true;

            //files don't change the working directory
            var newData = node.Data;
            // A file node never descends, so the current paths stay on its parent folder.
            if (newData.IsFile())
                return true;

            //we must be in a new directory if we are here
            //so update the current working visitor directory
            //by appending the current folder name
            _currentVisitorDir =
                (_currentVisitorDir.EnsureLast(RemotePathSeperator) + newData.Name).EnsureLastNot(RemotePathSeperator);
            // Append "/" plus the folder name, then strip any trailing "/". For example, "/pub"
            // and "data" give "/pub/data".
            _pathToRemoteFile =
                (_pathToRemoteFile.EnsureLast(RemotePathSeperator) + newData.Name).EnsureLastNot(RemotePathSeperator);
            _pathToLocalFile =
                (_pathToLocalFile.EnsureLast(LocalPathSeperator) + newData.Name).EnsureLastNot(LocalPathSeperator);
            return true;
        }

        /// <summary>
        ///   Identifies if there is a mismatch between the remote directory and the local folder structures, if so, the
        ///   remote file/folder is downloaded to the local machine
        /// </summary>
        /// <param name="node">(<see cref="TreeNode{FTPItem}" />) - The tree node we are at</param>
        /// <param name="callChildren">Always set to true</param>
        /// <returns> Always returns True as we are always visiting the child items</returns>
        public override bool Visit(TreeNode<FTPItem> node, out bool callChildren)
        {
            callChildren = true;
            //if the root node - no file to download
            if (node.IsRoot())
                return true;

            var thisNode = node.Data;

            //establish if the node is different - and how
            switch (thisNode.Difference)
            {
                //Node can not be of Unknown Type
                case FTPDifference.Unknown:
                    // An Unknown difference aborts the whole mirror rather than guessing an
                    // action.
                    throw new InvalidOperationException("Can not perform the action [unknown] for remote mirror.");
                case FTPDifference.Orphaned:
                    //this will remove the local file or directory because it no longer exists remotely
                    if (thisNode.IsFile())
                    {
                        // For a file node the local path is still the parent folder, because Enter
                        // skips files, so the name is appended here.
                        _localFileSystem.File.Delete(_pathToLocalFile.EnsureLast(LocalPathSeperator) + thisNode.Name);
                    }
                    else
                    {
                        // This deletes the current local path as the folder itself, which relies
                        // on Enter having appended this directory's name before Visit. The
                        // recursive flag removes its contents too.
                        _localFileSystem.Directory.Delete(_pathToLocalFile, true);
                    }

                    break;
                case FTPDifference.Changed:
                    if (thisNode.IsFile())
                    {
                        // File.Open with FileMode.Create fails when the parent folder is missing,
                        // so the folder is created first.
                        if (!_localFileSystem.Directory.Exists(_pathToLocalFile))
                            _localFileSystem.Directory.CreateDirectory(_pathToLocalFile);

                        DownloadFile(
                            _pathToRemoteFile.EnsureLast(RemotePathSeperator) + thisNode.Name,
                            _pathToLocalFile.EnsureLast(LocalPathSeperator) + thisNode.Name);
                        //optional, this will overwrite the last edited date of the file with the date from the remote directory
                        if (_mirrorOptions.Contains(FTPMirrorOption.MirrorDateTime))
                            _localFileSystem.File.SetLastWriteTime(
                                _pathToLocalFile.EnsureLast(LocalPathSeperator) + thisNode.Name,
                                thisNode.LastEdited);
                    }
                    else
                    {
                        // Without MirrorEmptyDirectories, a folder is only created when a changed
                        // file inside it needs one.
                        if (!_mirrorOptions.Contains(FTPMirrorOption.MirrorEmptyDirectories)) break;
                        if (!_localFileSystem.Directory.Exists(_pathToLocalFile))
                            _localFileSystem.Directory.CreateDirectory(_pathToLocalFile);
                    }

                    break;
                case FTPDifference.Unchanged:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return true;
        }

        /// <summary>
        ///   Downloads the file from the remote server to the local machine
        /// </summary>
        /// <param name="remoteFilename">(<see cref="string" />) - The absolute path to the remote filename</param>
        /// <param name="localFilename">(<see cref="string" />) - The absolute path to the local filename</param>
        private void DownloadFile(string remoteFilename, string localFilename)
        {
            if (_loggingContext.LoggingOptions.LogFiles)
                _loggingContext.LogMessage(
                    "Download [" + remoteFilename + "] to [" + localFilename + "].",
                    MessageType.Highlight);

            // FileMode.Create truncates an existing local file or makes a new one. The stream is
            // closed before returning.
            using (var fileStream = _localFileSystem.File.Open(localFilename, FileMode.Create))
            {
                _ftpsConnection.DownloadFile(remoteFilename, fileStream);
            }
        }

        /// <summary>
        ///   Triggers at the end of the directory - unloads the last directory name off the working path
        /// </summary>
        /// <param name="node">(<see cref="TreeNode{FTPItem}" />) - The tree node we are at</param>
        /// <returns>True</returns>
        public override bool Leave(TreeNode<FTPItem> node)
        {
            //don't unload root
            if (node.IsRoot())
                return true;

            var theData = node.Data;

            //not really a directory so no need to process
            if (theData.IsFile())
                return true;

            //work out the difference and update the pathCurrentDir
            var difference = theData.Name.Length;
            // Remove the folder name's length from the end. Because Enter stripped the trailing
            // separator, the separator before the name remains and is stripped below. For example,
            // "/pub/data" minus 4 gives "/pub/", which becomes "/pub".
            _currentVisitorDir = _currentVisitorDir.Remove(_currentVisitorDir.Length - difference, difference);
            _pathToRemoteFile = _pathToRemoteFile.Remove(_pathToRemoteFile.Length - difference, difference);
            _pathToLocalFile = _pathToLocalFile.Remove(_pathToLocalFile.Length - difference, difference);

            //ensure no trailing separator
            _currentVisitorDir = _currentVisitorDir.EnsureLastNot(RemotePathSeperator);
            _pathToRemoteFile = _pathToRemoteFile.EnsureLastNot(RemotePathSeperator);
            _pathToLocalFile = _pathToLocalFile.EnsureLastNot(LocalPathSeperator);

            return true;
        }
    }
}
