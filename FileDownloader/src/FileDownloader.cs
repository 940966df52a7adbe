/*
 * Downloads a URL over HTTP to a file, streaming the body in chunks and reporting state and
 * progress through an optional callback. StartDownload sends a GET, rejects failed or explicitly
 * empty responses, creates the target directory, then copies the response stream into the file
 * until the stream ends or cancellation is seen. Callbacks are posted to the caller's
 * synchronization context and throttled during the transfer. It returns true only after the whole
 * stream has been copied.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using AsyncTypes;
namespace FileDownloader
{
    public class FileDownloader
    {
        public static async Task<bool> StartDownload (
            string from_,
            string saveTo_,
            CancellationToken cancelToken_,
            TimeSpan timeout_,
            Action<State, string, long, long> progress_)
        {
            // Captured before the first ConfigureAwait(false) await, because later code may resume
            // on pool threads. With no current context, the fallback's Post queues callbacks to
            // the thread pool.
            var sc = SynchronizationContext.Current ?? new SynchronizationContext();
            
            using (var http = new HttpClient())
            {
                http.Timeout = timeout_;

                // ResponseHeadersRead completes once the headers arrive, so the body is streamed
                // rather than buffered in memory.
                var response = await http.SendAsync (
                    new HttpRequestMessage (HttpMethod.Get, from_),
                    HttpCompletionOption.ResponseHeadersRead, cancelToken_).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    if (progress_ != null)
                        sc.Post(_ => progress_(State.Failed, "Failed to make a connection to " + from_, 0, 0), null);
                    return false;
                }
                // Falls back to 0 when the server sends no Content-Length.
                var bytesTotal = response.Content.Headers.ContentLength ?? 0;

                // A null Content-Length compares false, so a response without the header still
                // downloads with bytesTotal 0. Only an explicit length of 0 is rejected.
                if (response.Content.Headers.ContentLength <= 0)
                {
                    if (progress_ != null)
                        sc.Post(_ => progress_(State.Failed, "Requested file " + from_ + " is empty", 0, 0), null);
                    return false;
                }

                var bytesReceived = 0L;
                // MinValue ensures the first chunk always posts progress.
                var lastPost = DateTime.MinValue;
                // 8192 * 10 = 81920 bytes per read.
                var bytes = new byte[8192 * 10];

                Stream contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                var saveDir = Path.GetDirectoryName(saveTo_);
                if (!string.IsNullOrEmpty(saveDir))
                    Directory.CreateDirectory(saveDir);
                // FileMode.Create truncates any existing file.
                using (var fs = new FileStream(saveTo_, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    var bytesRead = 0;
                    while (true)
                    {
                        // Checked once per chunk. Returning here leaves the partial file on disk.
                        if (cancelToken_.IsCancellationRequested)
                        {
                            if (progress_ != null)
                                sc.Post(_ => progress_(State.Cancelled, "Canceled", bytesTotal, bytesReceived), null);
                            return false;
                        }

                        // A read of 0 marks the end of the stream.
                        bytesRead = await contentStream.ReadAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                        if (bytesRead <= 0)
                            break;

                        await fs.WriteAsync(bytes, 0, bytesRead).ConfigureAwait(false);
                        bytesReceived += bytesRead;
                        if (progress_ != null)
                        {
                            var now = DateTime.Now;
                            // Reports at most once per 500 ms. For example, chunks arriving at 0,
                            // 200 and 600 ms post at 0 and 600 ms.
                            if ((now - lastPost) > TimeSpan.FromMilliseconds(500))
                            {
                                sc.Post(_ => progress_(State.Working, "", bytesTotal, bytesReceived), null);
                                lastPost = now;
                            }
                        }
                    }
                }
                // Posted after the file stream is disposed, so the file is closed when the
                // callback runs.
                if(progress_ != null)
                    sc.Post(_ => progress_?.Invoke(State.Complete, "Complete", bytesTotal, bytesReceived), null);
                
                return true;
            }
        }
    } 
}
