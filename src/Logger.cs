/*
 * Downloads a still image from an HTTP camera URI into a snapshot folder, keeps an in-memory list
 * of snapshot items for that folder, and pushes the list, newest first, to the host through
 * ContentAvailable. Open must run first: it creates the list and starts a FileSystemWatcher, whose
 * Created and Deleted events add and remove items. GetContent loads existing files once and
 * records the parent id that later watcher events and filter requests reuse. Item count is capped
 * by MaximumItems, which deletes the oldest files from disk. The list is shared between host calls
 * and watcher threads and is guarded by a single lock.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Itgmbh.Elvis.CustomBehaviour;

namespace WebCamLogger
{
    /// <summary>
    /// Host-facing port: the host calls Open, GetContent, WriteValue and Close, and receives item
    /// lists back through ContentAvailable.
    /// </summary>
    public class Logger : ICustomMediaProcessPort, ICustomProcessPort
    {
        private ICustomProcessPortHost _host;
        private IElvisLog _log;
        /// <summary>
        /// Parent id from the last GetContent call; it stays null until then, so watcher events and
        /// filter replies before that carry a null parent.
        /// </summary>
        private string _parentId;
        private ObservableCollection<MediaContent> _snapshotItems;
        private FileSystemWatcher _watcher;
        private DateTime _dateTime;
        // Watcher events arrive on pool threads; the list is read and changed only under this lock.
        private readonly object _snapshotItemsLock = new object();

        /// <summary>
        /// Collapses each run of non-alphanumeric characters into one hyphen, so "a.b..c" becomes
        /// "a-b-c".
        /// </summary>
        private static readonly Regex NonAlphaNumericSequence = new Regex(@"[^a-zA-Z0-9]+");

        /// <summary>
        /// Zero or less, including the default -1, turns trimming off in CheckMaximumItems.
        /// </summary>
        [Parameter]
        [DefaultValue(-1)]
        public int MaximumItems { get; set; }
        [Parameter]
        public string SnapshotDirectory { get; set; }
        [Parameter]
        public string JpegUri { get; set; }
        [Parameter]
        public string Username { get; set; }
        [Parameter]
        public string Password { get; set; }

        public void Open(ICustomProcessPortHost host, object configuration)
        {
            _host = host;
            _log = _host.Project.GetLogger("WebCamLogger");
            _host.OnStatusChanged(true);
            _snapshotItems = new ObservableCollection<MediaContent>();

            // OnCreated still requires the snapshot name prefix.
            WatcherStart(SnapshotDirectory, "*.png");
        }

        /// <summary>
        /// Open must have run first; otherwise _watcher is null and the first line throws
        /// NullReferenceException.
        /// </summary>
        public void Close()
        {
            _watcher.Created -= OnProcess;
            _watcher.Deleted -= OnProcess;
            _watcher.EnableRaisingEvents = false;
            _watcher = null;
        }

        /// <summary>
        /// The address is compared case-insensitively; any address other than "snapshot" or
        /// "filter" is ignored.
        /// </summary>
        public void WriteValue(string address, object value, string processTypeInfo)
        {
            if (!string.IsNullOrEmpty(address) &&
                (address.ToLower().Equals("snapshot")))
            {
                // Runs outside the lock; the new file reaches the list only later, through the
                // watcher's Created event.
                TakeSnapshot();
                return;
            }
            if (!string.IsNullOrEmpty(address) &&
                (address.ToLower().Equals("filter")))
            {
                lock (_snapshotItemsLock)
                {
                    try
                    {
                        // A non-string value throws InvalidCastException here, which the catch
                        // below logs and rethrows.
                        if (!String.IsNullOrEmpty((string)value))
                        {
                            DateTime dt;
                            if (DateTime.TryParse((string)value, out dt))
                                ListFiltering(dt);
                            else
                                _log.ErrorFormat("Unable to parse '{0}'.", value);
                        }
                        else
                        {
                            // An empty or null filter clears any filter by resending the full
                            // list, newest first.
                            _host.ContentAvailable(
                                _parentId,
                                true,
                                true,
                                _snapshotItems.OrderByDescending(e => e.DisplayName).ToArray());
                        }

                    }
                    catch (Exception ex)
                    {
                        _log.WarnFormat("WriteValue Error({0}, {1}) : {2}.",
                           address, value, ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Reads are not answered; this port only takes writes and content requests.
        /// </summary>
        public void ReadValue(string address, Type dataType, string processTypeInfo)
        {
        }

        public void GetContent(string parentId, bool includeFolders, bool includeItems)
        {
            // Folder-only requests get no reply.
            if (includeItems)
            {
                lock (_snapshotItemsLock)
                    InitialElvisCamFile(parentId, SnapshotDirectory);
            }
        }

        /// <summary>
        /// Apply list filtering
        /// </summary>
        /// <param name="dateTime">Parse DateTime</param>
        private void ListFiltering(DateTime dateTime)
        {
            _host.ContentAvailable(
                             _parentId,
                             true,
                             true,
                             _snapshotItems.Where(e => DateTime.Parse(e.DisplayName) <= dateTime)
                             .ToArray());
        }

        /// <summary>
        /// Initial ElvisCam File
        /// 1. Find file in SnapshotDirectory
        /// 2. Add ContentAvailable
        /// 3. When a new file is created, 
        /// the OnCreated event will be triggered
        /// </summary>
        private void InitialElvisCamFile(string parentId, string filePath)
        {
            // The folder is scanned only while the list is empty, so later calls resend the cached
            // list rather than adding duplicates.
            if (_snapshotItems.Count == 0 && Directory.Exists(filePath))
            {
                var directoryInfo = new DirectoryInfo(filePath);
                // Oldest first, so that trimming from index 0 drops the oldest.
                var files = directoryInfo.GetFiles("*.png", SearchOption.TopDirectoryOnly).OrderBy(f => f.CreationTime);
                foreach (var file in files)
                {
                    if (file.Name.StartsWith("Elvis3-WebCam-Snapshot"))
                    {
                        // The fixed-width, zero-padded format makes ordinary string order match
                        // time order, which the descending DisplayName sorts rely on.
                        var fileDate = file.CreationTime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                        var snapshotContent = new MediaContent(fileDate, parentId, false, fileDate);
                        // The file URI is stored so that trimming can find the file to delete and
                        // OnDeleted can match a deleted path against it.
                        snapshotContent.MetaInfo["ImageUri"] = (new Uri(file.FullName)).ToString();
                        _snapshotItems.Add(snapshotContent);
                    }
                }
            }

            CheckMaximumItems();
            _log.InfoFormat("ContentAvailable({0}, {1} items)", parentId, _snapshotItems.Count);
            _host.ContentAvailable(parentId, true, true, _snapshotItems.OrderByDescending(e => e.DisplayName).ToArray());
            // Stored after the send, so watcher events and filters that follow use this parent id.
            _parentId = parentId;
        }

        /// <summary>
        /// ELViS Snapshot 檔名前置為：Elvis3-WebCam-Snapshot-
        /// </summary>
        /// <param name="dateTime">當前日期時間</param>
        private string PictureSavePath(DateTime dateTime)
        {
            // Throws if JpegUri is not an absolute URI; only its host part goes into the file
            // name.
            Uri url = new Uri(JpegUri);
            string path = string.Format("Elvis3-WebCam-Snapshot-{0}-{1}.png",
                dateTime.ToString("yyyy-MM-dd-HH-mm-ss"),
                NonAlphaNumericSequence.Replace(url.Host, "-")
            );
            // Rewrites "${NAME}" as "%NAME%" before expansion, so "${TEMP}\snaps" becomes the
            // expanded TEMP path plus "\snaps".
            string directory = Environment.ExpandEnvironmentVariables(SnapshotDirectory.Replace("${", "%").Replace("}", "%"));
            if (!string.IsNullOrEmpty(directory))
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                return Path.Combine(directory, path);
            }
            // Reached only when SnapshotDirectory expands to an empty string; the file then goes
            // to the user's Pictures folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                path
            );
        }

        private void CheckMaximumItems()
        {
            if (_snapshotItems != null && MaximumItems > 0)
            {
                // Example: with 12 items and MaximumItems 10, total is 2 and the two items at
                // index 0 and 1 are removed: the folder is read oldest first and new files are
                // added after it, so these are the oldest.
                var total = _snapshotItems.Count - MaximumItems;
                if (total > 0)
                {
                    for (var i = 0; i < total; i++)
                    {
                        // Each pass reads index 0 again, because the previous RemoveAt shifted the
                        // list down by one.
                        var filePath = new Uri(_snapshotItems[0].MetaInfo["ImageUri"]).LocalPath;
                        _snapshotItems.RemoveAt(0);

                        // This pause happens while the caller holds the list lock, so a trim of n
                        // items blocks other list users for at least n times 100 ms.
                        Thread.Sleep(100);
                        // Deleting the file raises a Deleted event, but its handler waits for the
                        // lock and then finds no matching item.
                        DeletePngFile(filePath);
                        _log.Info("Successfully.");
                    }
                }
            }
        }

        private void DeletePngFile(string filePath)
        {
            // A delete failure is only logged; the item is already gone from the list, so the file
            // stays on disk untracked.
            if (File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    _log.WarnFormat("Warn DeletePngFile({0}), {1}",
                        Path.GetFileName(filePath), ex);
                }
            }
            else
                _log.WarnFormat("File.Exists({0}) == false", filePath);
        }

        /// <summary>
        /// ELVIS CAM File Watcher
        /// https://msdn.microsoft.com/zh-tw/library/system.io.filesystemwatcher%28v=vs.100%29.aspx
        /// </summary>
        /// <param name="path">watch directory</param>
        /// <param name="filter">watch file (eg. *.png)</param>
        private void WatcherStart(string path, string filter)
        {
            // Setting Path throws if the folder does not exist, which makes Open fail.
            _watcher = new FileSystemWatcher();
            _watcher.Path = path;
            _watcher.Filter = filter;
            _watcher.Created += new FileSystemEventHandler(OnProcess);
            _watcher.Deleted += new FileSystemEventHandler(OnProcess);
            // Events can arrive on pool threads as soon as this is set, before the lines below
            // have run.
            _watcher.EnableRaisingEvents = true;
            _watcher.NotifyFilter = NotifyFilters.FileName |
                NotifyFilters.DirectoryName |
                NotifyFilters.Attributes |
                NotifyFilters.Size |
                NotifyFilters.LastWrite |
                NotifyFilters.LastAccess |
                NotifyFilters.CreationTime |
                NotifyFilters.Security;
            _watcher.IncludeSubdirectories = false;
        }

        /// <summary>
        /// Both events come through here so that all list changes run under the same lock as
        /// WriteValue and GetContent.
        /// </summary>
        private void OnProcess(object source, FileSystemEventArgs e)
        {
            lock (_snapshotItemsLock)
            {
                if (e.ChangeType == WatcherChangeTypes.Created)
                {
                    OnCreated(source, e);
                    return;
                }
                if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    OnDeleted(source, e);
                    return;
                }
            }
        }

        /// <summary>
        /// FileSystemWatcher's Create Event
        /// </summary>
        private void OnCreated(object source, FileSystemEventArgs e)
        {
            var fileInfo = new FileInfo(e.FullPath);
            // The creation time, not the name, becomes the display text, so two files created in
            // the same second get the same DisplayName.
            if (fileInfo.Name.StartsWith("Elvis3-WebCam-Snapshot"))
            {
                var fileDate = fileInfo.CreationTime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                var snapshotContent = new MediaContent(fileDate, _parentId, false, fileDate);
                snapshotContent.MetaInfo["ImageUri"] = (new Uri(fileInfo.FullName)).ToString();
                if (!_snapshotItems.Contains(snapshotContent))
                {
                    _snapshotItems.Add(snapshotContent);
                    _log.InfoFormat("ContentAvailable({0}, {1} items)", _parentId, _snapshotItems.Count);
                    // Trimming runs before the send, so the host never sees more than MaximumItems
                    // items.
                    CheckMaximumItems();
                    _host.ContentAvailable(
                        _parentId,
                        true,
                        true,
                        _snapshotItems.OrderByDescending(p => p.DisplayName).ToArray());
                }
            }
        }

        /// <summary>
        /// FileSystemWatcher's Delete Event
        /// </summary>
        private void OnDeleted(object source, FileSystemEventArgs e)
        {
            // Builds the URI string in the same way as the stored ImageUri values, so the plain
            // string comparison below can match.
            var imageUri = (new Uri(new FileInfo(e.FullPath).FullName)).ToString();
            var snapshotContent = _snapshotItems.FirstOrDefault(p => p.MetaInfo["ImageUri"] == imageUri);
            // Nothing is sent when no item stands for the file, as after trimming.
            if (_snapshotItems.Remove(snapshotContent))
            {
                _log.InfoFormat("ContentAvailable({0}, {1} items)", _parentId, _snapshotItems.Count);
                _host.ContentAvailable(_parentId, true, true, _snapshotItems.OrderByDescending(p => p.DisplayName).ToArray());
            }
        }

        private void TakeSnapshot()
        {
            if (!string.IsNullOrEmpty(JpegUri))
            {
                using (var client = new WebClient())
                {
                    // Credentials are set only when both username and password are non-empty.
                    if (!string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password))
                        client.Credentials = new NetworkCredential(Username, Password);
                    // Uses the system's default proxy settings for the request.
                    client.Proxy = WebProxy.GetDefaultProxy();
                    // A network or HTTP failure throws out through WriteValue to the caller. On
                    // success, the file is picked up by the watcher only if it lands in the
                    // watched folder.
                    client.DownloadFile(new Uri(JpegUri), PictureSavePath(DateTime.Now));
                }
            }
            else
            {
                _log.Warn("TakeSnapshot: WebCamUri is Empty.)");
            }
        }
    }
}
