using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        readonly object locker = new();
        public event EventHandler Changed = delegate { };

        FileSystemWatcher fileWatcher;
        FileSystemWatcher folderWatcher;

        readonly string filePath;
        readonly string fileName;
        readonly string folderPath;
        readonly string parentFolderPath;


        public CustomTitleFileWatcher(string path)
        {
            this.filePath = path;
            this.fileName = Path.GetFileName(path);
            this.folderPath = Path.GetDirectoryName(path);
            this.parentFolderPath = Path.GetDirectoryName(folderPath);
        }

        public void Start()
        {
            lock (this.locker)
            {
                Stop();

                try
                {
                    this.fileWatcher = new FileSystemWatcher(this.parentFolderPath, this.fileName);
                    this.fileWatcher.IncludeSubdirectories = true;
                    this.fileWatcher.EnableRaisingEvents = true;

                    this.fileWatcher.Created += FileWatcherEventHandler;
                    this.fileWatcher.Deleted += FileWatcherEventHandler;
                    this.fileWatcher.Changed += FileWatcherEventHandler;
                    this.fileWatcher.Renamed += FileWatcherEventHandler;

                    this.folderWatcher = new FileSystemWatcher(this.parentFolderPath);
                    this.folderWatcher.IncludeSubdirectories = true;
                    this.folderWatcher.EnableRaisingEvents = true;

                    this.folderWatcher.Renamed += FolderWatcherEventHandler;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public void Stop()
        {
            lock (this.locker)
            {
                if (this.fileWatcher != null)
                {
                    this.fileWatcher.EnableRaisingEvents = false;
                    this.fileWatcher.Created -= FileWatcherEventHandler;
                    this.fileWatcher.Deleted -= FileWatcherEventHandler;
                    this.fileWatcher.Changed -= FileWatcherEventHandler;
                    this.fileWatcher.Renamed -= FileWatcherEventHandler;

                    this.fileWatcher.Dispose();
                    this.fileWatcher = null;
                }

                if (this.folderWatcher != null)
                {
                    this.folderWatcher.EnableRaisingEvents = false;
                    this.folderWatcher.Renamed -= FolderWatcherEventHandler;

                    this.folderWatcher.Dispose();
                    this.folderWatcher = null;
                }
            }
        }

        void FileWatcherEventHandler(object sender, FileSystemEventArgs e)
        {
            lock (this.locker)
            {
                if (this.fileWatcher == null)
                {
                    return;
                }

                if (string.Compare(e.FullPath, this.filePath, StringComparison.Ordinal) == 0)
                {
                    this.OnChanged();
                }
            }
        }

        void FolderWatcherEventHandler(object sender, RenamedEventArgs e)
        {
            /*
                We need to reload if any of these conditions is true:
                    - The existing folder is destroyed
                        (happens when in Windows 7 a user clicks on "Remove from this list" option)
                    - The existing file is destroyed
                        (happens when in Windows 10 a user clicks on "Remove from this list" option)
                    - Completely new folder/file is created
                        (happens when in Windows 7 a user clicks
                            "Clear Recent Documents" or "Clear this list" options)
                */
            if (string.Compare(e.OldFullPath, this.folderPath, StringComparison.Ordinal) == 0 &&
                File.Exists(Path.Combine(e.FullPath, this.fileName)))
            {
                // This is the case where the renamed folder is the one that contains the file we're watching.
                // Which means that the file is created on it's place. 
            }
            else if (string.Compare(e.FullPath, this.folderPath, StringComparison.Ordinal) == 0 &&
                File.Exists(Path.Combine(e.FullPath, this.fileName)))
            {
                // This is the case where the renamed folder is overwritten with a new one that contains the same file.
            }
            else if (string.Compare(e.OldFullPath, this.filePath, StringComparison.Ordinal) == 0)
            {
                // This is the case where the file is deleted/destroyed. 
            }
            else
            {
                return;
            }

            this.OnChanged();
        }

        private void OnChanged()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
