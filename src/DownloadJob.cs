/*
 * Runs two kinds of background work whose results a caller polls: extracting a zip package on a
 * thread-pool thread, and downloading a URL to a file with WebClient. Neither type raises events
 * of its own. The caller calls Start once, then reads Finished until it is true, and only then
 * relies on Success, Error and the result fields. The download records byte counts as progress
 * arrives and, on completion, checks the saved file's size before it reports success.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace TorleNix
{
    /// <summary>Extracts a portable zip package on a worker thread.</summary>
    internal sealed class PortableInstallJob
    {
        private readonly string _zipPath;
        private readonly string _destDir;

        /// <summary>
        /// Written by the worker thread and read by pollers. Finished is set last, after Success
        /// and either NodePath or Error, so a caller should check it before reading the others.
        /// </summary>
        public volatile bool Finished;
        public volatile bool Success;
        public volatile string Error;
        public volatile string NodePath;

        public string ZipPath { get { return _zipPath; } }

        public PortableInstallJob(string zipPath, string destDir)
        {
            _zipPath = zipPath;
            _destDir = destDir;
        }

        public void Start()
        {
            // Returns at once. Extraction runs on a pool thread, and any exception from it becomes
            // Error with Success = false instead of escaping the thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    NodePath = ZipInstaller.ExtractNodeZip(_zipPath, _destDir);
                    Success = true;
                }
                catch (Exception ex)
                {
                    Error = ex.Message;
                    Success = false;
                }
                // Set on both outcomes, so a poller stops waiting even after an exception.
                Finished = true;
            });
        }
    }

    internal sealed class DownloadJob : IDisposable
    {
        private readonly string _url;
        private readonly string _filePath;
        /// <summary>
        /// Guards every mutable field below, because progress and completion events may arrive on
        /// another thread while the UI reads the properties.
        /// </summary>
        private readonly object _sync = new object();
        private WebClient _client;
        private long _received;
        /// <summary>
        /// Stays 0 until the first progress event. TotalBytesToReceive is -1 when the server sends
        /// no length, so the completion check only uses values above 0.
        /// </summary>
        private long _total;
        private bool _finished;
        private bool _success;
        private string _error;

        public DownloadJob(string url, string filePath)
        {
            _url = url;
            _filePath = filePath;
        }

        public string Url { get { return _url; } }
        public string FilePath { get { return _filePath; } }
        public long Received { get { lock (_sync) { return _received; } } }
        public long Total { get { lock (_sync) { return _total; } } }
        public bool Finished { get { lock (_sync) { return _finished; } } }
        public bool Success { get { lock (_sync) { return _success; } } }
        public string Error { get { lock (_sync) { return _error; } } }

        /// <summary>
        /// Prepares the target path and starts an asynchronous download. Failures before the
        /// download begins, such as a bad URL or an uncreatable directory, are recorded at once as
        /// a finished, failed job.
        /// </summary>
        public void Start()
        {
            try
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Removes any earlier file so a stale or partial copy cannot pass the size check
                // in OnCompleted.
                if (File.Exists(_filePath))
                {
                    File.Delete(_filePath);
                }
                _client = new WebClient();
                _client.Headers.Add("User-Agent", "torlenix/" + Program.AppVersion);
                _client.DownloadProgressChanged += OnProgress;
                _client.DownloadFileCompleted += OnCompleted;
                // Returns without waiting. From here OnProgress and OnCompleted carry the result.
                _client.DownloadFileAsync(new Uri(_url), _filePath);
            }
            catch (Exception ex)
            {
                lock (_sync)
                {
                    _finished = true;
                    _success = false;
                    _error = ex.Message;
                }
            }
        }

        private void OnProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            lock (_sync)
            {
                _received = e.BytesReceived;
                _total = e.TotalBytesToReceive;
            }
        }

        /// <summary>
        /// Marks the job finished in every branch. A cancellation, a transport error, a missing or
        /// empty file, or a size mismatch each produce a failure with a message.
        /// </summary>
        private void OnCompleted(object sender, AsyncCompletedEventArgs e)
        {
            lock (_sync)
            {
                _finished = true;
                if (e.Cancelled)
                {
                    _success = false;
                    _error = "下载已取消";
                }
                else if (e.Error != null)
                {
                    _success = false;
                    _error = e.Error.Message;
                }
                else
                {
                    try
                    {
                        var info = new FileInfo(_filePath);
                        if (!info.Exists || info.Length <= 0)
                        {
                            _success = false;
                            _error = "下载文件为空。";
                        }
                        else if (_total > 0 && info.Length != _total)
                        {
                            // Example: a reported total of 6000 bytes with 5000 on disk gives the
                            // incomplete-download message showing 5000 / 6000. When no total was
                            // reported, the length comparison is skipped.
                            _success = false;
                            _error = "下载不完整（" + info.Length + " / " + _total + " 字节）。";
                        }
                        else
                        {
                            _success = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        _success = false;
                        _error = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Releases the WebClient. A job that failed in Start may have no client, and a second call
        /// does nothing because the field is cleared.
        /// </summary>
        public void Dispose()
        {
            if (_client != null)
            {
                try { _client.Dispose(); } catch { }
                _client = null;
            }
        }
    }
}
