/*
 * Watches one file path and raises Changed when that file is changed, created, deleted or renamed,
 * or when the directory holding it is renamed while the file is inside. Both FileSystemWatcher
 * instances are rooted at the parent of the file's directory with subdirectories included, so
 * events still arrive when the rules directory itself is renamed. Start and Stop rebuild and tear
 * down the watchers under one lock. The change handler reads the watcher field under that same
 * lock.
 */
using System;
using System.IO;
using Oblatix.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// Reports every event for entries named like the file anywhere below the parent directory;
        /// the handler keeps only those whose full path equals _path.
        /// </summary>
        private FileSystemWatcher _directoryChangeWatcher;
        /// <summary>
        /// Unfiltered watcher that sees renames of any entry below the parent, including the rules
        /// directory itself.
        /// </summary>
        private FileSystemWatcher _renameChangeWatcher;

        private readonly string _path;
        private readonly string _fileName;
        private readonly string _directory;
        private readonly string _directoryParent;
        /// <summary>
        /// Guards watcher creation, disposal and the change handler, so no event is acted on while
        /// watchers are being swapped.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Starts with an empty handler so raising the event never needs a null check.
        /// </summary>
        public event EventHandler Changed = (e, r) => { };

        public CustomTitleFileWatcher(string path)
        {
            _path = path;
            _fileName = Path.GetFileName(path);
            _directory = Path.GetDirectoryName(path);
            // Root for both watchers; for a file whose directory is a drive root this is null, the
            // FileSystemWatcher constructor then throws, and Start logs it.
            _directoryParent = Path.GetDirectoryName(_directory);
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                try
                {
                    // Calling Start twice must not leave old watchers running; the lock is
                    // re-entrant, so Stop can take it again here.
                    Stop();

                    // The filter is the bare file name, for example CustomTitle.txt, so only
                    // entries with that name reach DirectoryChangeWatcher_Changed.
                    _directoryChangeWatcher = new FileSystemWatcher(_directoryParent, _fileName);

                    _directoryChangeWatcher.Changed += DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Created += DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Deleted += DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Renamed += DirectoryChangeWatcher_Changed;

                    _directoryChangeWatcher.IncludeSubdirectories = true;
                    _directoryChangeWatcher.EnableRaisingEvents = true;

                    _renameChangeWatcher = new FileSystemWatcher(_directoryParent);

                    _renameChangeWatcher.Renamed += RenameChangeWatcher_Renamed;

                    _renameChangeWatcher.IncludeSubdirectories = true;
                    _renameChangeWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    // Failures such as a missing parent directory are only logged, and no events
                    // will be raised.
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                if (_directoryChangeWatcher != null)
                {
                    // Events are switched off before the handlers are detached and the watcher
                    // disposed.
                    _directoryChangeWatcher.EnableRaisingEvents = false;

                    _directoryChangeWatcher.Changed -= DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Created -= DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Deleted -= DirectoryChangeWatcher_Changed;
                    _directoryChangeWatcher.Renamed -= DirectoryChangeWatcher_Changed;

                    _directoryChangeWatcher.Dispose();
                    _directoryChangeWatcher = null;
                }

                if (_renameChangeWatcher != null)
                {
                    _renameChangeWatcher.EnableRaisingEvents = false;

                    _renameChangeWatcher.Renamed -= RenameChangeWatcher_Renamed;

                    _renameChangeWatcher.Dispose();
                    _renameChangeWatcher = null;
                }
            }
        }

        private void DirectoryChangeWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (_syncRoot)
            {
                // The null check drops events that arrive after Stop; the case-insensitive
                // comparison keeps only the exact watched file, not same-named files in other
                // subdirectories.
                if (_directoryChangeWatcher != null && string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    OnChanged();
                }
            }
        }

        private void RenameChangeWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            // Fires in three cases: the rules directory is renamed away and the file is in its new
            // location; some directory is renamed to the rules directory and the file exists
            // there; or the file itself is renamed away.
            if (string.Compare(e.OldFullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
                string.Compare(e.FullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) ||
                string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
            {
                OnChanged();
            }
        }

        private void OnChanged()
        {
            // Runs on the watcher's thread, inside the lock when it comes from
            // DirectoryChangeWatcher_Changed.
            Changed(this, EventArgs.Empty);
        }
    }
}
