using System;
using System.Collections.Generic;
using RentaRel.Collections.Tree;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Logging;
using RentaRel.FTPS.Utilities;

namespace RentaRel.FTPS.Actions
{
    internal class FTPTreeVisitorMirrorToRemote : TreeVisitor<FTPItem>
    {
        private readonly FTPSObject _ftpsConnection;
        private readonly List<FTPMirrorOption> _mirrorOptions;
        private readonly Stack<string> _directoryStack = new Stack<string>();

        private const char RemotePathSeperator = '/';
        private const char LocalPathSeperator = '\\';
        private string _localPathToFile;
        private string _currentVisitorDir;
        private string _currentRemoteDir;
        private readonly IFTPSLogging _loggingContext;
        private readonly TimeSpan _serverSkewTime;

        /// <summary>
        ///   Initializes a new instance of the <see cref="FTPTreeVisitorMirrorToRemote" /> class.
        /// </summary>
        /// <param name="ftpsConnection">The FTPS connection.</param>
        /// <param name="localRootDir">The local root dir.</param>
        /// <param name="remoteRootDir">The remote root dir.</param>
        /// <param name="mirrorOptions">The mirror options.</param>
        /// <param name="logging">The logging context.</param>
        /// <param name="onContinueRecursion">The on continue recursion.</param>
        /// <param name="serverSkewTime">The time difference to the server.</param>
        public FTPTreeVisitorMirrorToRemote(FTPSObject ftpsConnection, string localRootDir, string remoteRootDir,
            List<FTPMirrorOption> mirrorOptions, IFTPSLogging logging, OnContinueRecursion<FTPItem> onContinueRecursion,
            TimeSpan serverSkewTime) :
            base(onContinueRecursion)
        {
            _ftpsConnection = ftpsConnection;
            _mirrorOptions = mirrorOptions;
            _loggingContext = logging;
            _serverSkewTime = serverSkewTime;
            // Unlike the local visitor, these paths always end with their separator. Enter and
            // Leave add and remove whole "name/" segments.
            _localPathToFile = localRootDir.EnsureLast(LocalPathSeperator);
            _currentVisitorDir = remoteRootDir.EnsureLast(RemotePathSeperator);
            // This tracks the server's actual working directory, separately from the path being
            // visited.
            _currentRemoteDir = _ftpsConnection.GetCurrentDirectory().EnsureLast(RemotePathSeperator);
        }

        /// <summary>
        ///   Called when a new directory is entered in the tree - sets up for the uploading of files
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
            if (!node.Data.IsFile())
            {
                // The pushed entry ends with "/". Leave pops it to know how many characters to
                // strip. For example, "/pub/" and "data" give "/pub/data/".
                var newDir = node.Data.Name.EnsureLast(RemotePathSeperator);
                _directoryStack.Push(newDir);
                _currentVisitorDir += newDir;
                _localPathToFile = (_localPathToFile + node.Data.Name).EnsureLast(LocalPathSeperator);
            }

            return true;
        }

        /// <summary>
        ///   Visits the context.
        /// </summary>
        /// <param name="node">(<see cref="TreeNode{FTPItem}" />) - The tree node we are at</param>
        /// <param name="callChildren">Always set to true</param>
        /// <returns> Always returns True as we are always visiting the child items</returns>
        public override bool Visit(TreeNode<FTPItem> node, out bool callChildren)
        {
            callChildren = true;
            //if the root node - no file to upload
            if (node.IsRoot())
                return true;

            var thisNode = node.Data;

            //establish if the node is different - and how
            switch (thisNode.Difference)
            {
                //Node can not be of Unknown Type
                case FTPDifference.Unknown:
                    throw new InvalidOperationException("Can not perform the action [unknown] for remote mirror.");
                case FTPDifference.Orphaned:
                    //this will remove the file or directory [and contents from the remote server]
                    if (thisNode.IsFile())
                        _ftpsConnection.DeleteFile(_currentVisitorDir + thisNode.Name);
                    else
                        _ftpsConnection.DeleteDir(_currentVisitorDir.EnsureLastNot(RemotePathSeperator), false);
                    break;
                case FTPDifference.Changed:
                    if (thisNode.IsFile())
                    {
                        //Make sure the santity of the current directory when being recursive creators
                        if (!string.Equals(_currentRemoteDir, _currentVisitorDir))
                            _ftpsConnection.ChangeToDirectory(_currentRemoteDir, _currentVisitorDir, true,
                                out _currentRemoteDir);

                        // The remote target is built from the directory the server reported after
                        // the change, not from the visited path.
                        UploadFile(_localPathToFile.EnsureLast(LocalPathSeperator) + thisNode.Name,
                            _currentRemoteDir.EnsureLast(RemotePathSeperator) + thisNode.Name);

                        //optional, this will overwrite the last edited date of the file with the date from the local directory
                        if (_mirrorOptions.Contains(FTPMirrorOption.OverwriteDate))
                            _ftpsConnection.SetFileTime(
                                _currentRemoteDir.EnsureLast(RemotePathSeperator) + thisNode.Name,
                                thisNode.LastEdited - _serverSkewTime);
                    }
                    else
                    {
                        // Without MirrorEmptyDirectories, a folder node changes nothing. Folders
                        // are only reached through a file upload.
                        if (!_mirrorOptions.Contains(FTPMirrorOption.MirrorEmptyDirectories)) break;
                        //Make sure the santity of the current directory when being recursive creators
                        if (!string.Equals(_currentRemoteDir, _currentVisitorDir))
                        {
                            _ftpsConnection.ChangeToDirectory(_currentRemoteDir, _currentVisitorDir, true,
                                out _currentRemoteDir);
                        }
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
        ///   Uploads the file from the local machine to the remote server
        /// </summary>
        /// <param name="localFilename">(<see cref="string" />) - The absolute path to the local filename</param>
        /// <param name="remoteFilename">(<see cref="string" />) - The absolute path to the remote filename</param>
        private void UploadFile(string localFilename, string remoteFilename)
        {
            if (_loggingContext.LoggingOptions.LogFiles)
                _loggingContext.LogMessage(
                    "Uploading [" + localFilename + "] to [" + remoteFilename + "].",
                    MessageType.Highlight);

            _ftpsConnection.UploadFile(localFilename, remoteFilename);
        }

        /// <summary>
        ///   Triggers at the end of the directory - unloads the last directory name off the current path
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
            var last = _directoryStack.Pop();
            //now work out the differnece and remove the last directory
            var difference = last.Length;
            if (!last.EndsWith('/'.ToString()))
                difference++;
            if (!node.IsRoot())
                _currentVisitorDir = _currentVisitorDir.Remove(_currentVisitorDir.Length - difference, difference);
            // The local path uses the same count because "name\" and "name/" have equal length.
            // For example, "C:\root\data\" minus 5 gives "C:\root\".
            _localPathToFile = _localPathToFile.Remove(_localPathToFile.Length - difference, difference);

            return true;
        }
    }
}
