/*
 * Downloads files from the update server at oUrl into local folders and reports progress to the
 * xUpdateControl stored by Initialize, which must run before any method that logs. Both Download
 * overloads start an asynchronous WebClient transfer. Its Completed and ProgressChanged handlers
 * update the static downloadState and downloadError and the control's progress. The
 * xUpdateDownload DownloadWait overload transfers synchronously and sets the state itself. Because
 * the state is static, only one transfer at a time can be tracked through downloadState.
 */
using System;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Configuration;

namespace xUpdate.Framework
{
    public static class WebDownload {
        /// <summary>
        /// Only ProgressChanged and the URL log in the tuple Download check it for null; every
        /// other logging call needs Initialize to have run.
        /// </summary>
        static xUpdateControl controlName { get; set; }
        // The update server: setting UpdateServerUrl in the program's .exe.config, else the default.
        public static string oUrl = ConfigurationManager.AppSettings["UpdateServerUrl"] ?? "http://www.updates-host.example/downloads/";
        /// <summary>
        /// Cleared when each download starts and set to the exception message on failure, so it is
        /// empty after a success.
        /// </summary>
        public static string downloadError { get; set; }
        /// <summary>
        /// Written by DownloadWait, the catch blocks and Completed, and polled by the tuple
        /// DownloadWait to learn when a transfer ends.
        /// </summary>
        public static DownloadState downloadState { get; set; }

        public static void Initialize(xUpdateControl name)
        {
            controlName = name;
            // Resetting here keeps a Complete or Error left from an earlier transfer from being
            // read as the result of the next one.
            downloadState = DownloadState.None;
        }

        public static DateTime LastModified(string filepath_)
        {
            controlName.rtbAdd(string.Format("    Checking Last Modified Data Time for {0} {1}",oUrl,filepath_), false);
            // When the header is missing or cannot be parsed, TryParse leaves result at
            // DateTime.MinValue, and that value is returned.
            DateTime result = DateTime.MinValue;
            // https://stackoverflow.com/questions/3934466/get-update-date-of-ftp-file-in-c
            try
            {
                // OpenRead sends the request so that ResponseHeaders is filled in; the stream is
                // disposed without being read.
                using (WebClient req = new WebClient())
                using(req.OpenRead(oUrl + filepath_))
                {
                    string lastmodified = req.ResponseHeaders["last-modified"];
                    var resdt = DateTime.TryParse(lastmodified, out result);
                }
            }
            catch (Exception ex)
            {
                // Any failure returns DateTime.MaxValue, which keeps it apart from the MinValue
                // returned for a missing header.
                var err = ex.Message;
                // the ftp site may be down we do not know
                result = DateTime.MaxValue;
            }
            return result;
        }



        /// <summary>
        /// Item1 is the server folder, Item2 the file name and Item3 the local folder.
        /// </summary>
        public static void DownloadWait(Tuple<string, string, string> item_)
        {
            // Set before calling Download because Download never sets Downloading itself; without
            // this the wait loop below would exit at once.
            downloadState = DownloadState.Downloading;
            WebDownload.Download(item_);
            // Spins until Completed, or the catch block in Download, moves the state off
            // Downloading.
            while (WebDownload.downloadState == DownloadState.Downloading) { }

            controlName.rtbAdd("    downloading File: " + item_.Item2 + " To " + item_.Item3, false);
            WebClient webClient = new WebClient();
            // Backslashes in the folder become slashes: folder "app\bin" and file "a.dll" give
            // oUrl + "app/bin/a.dll".
            Uri dlUri = new Uri(WebDownload.oUrl + item_.Item1.Replace('\\', '/') + "/" + item_.Item2);
            controlName.rtbAdd("   " + dlUri.ToString(), false);
            // After the wait, the same file is fetched again, synchronously, to Item3 joined with
            // Item2.
            webClient.DownloadFile(dlUri, Path.Combine(item_.Item3, item_.Item2));
        }



        /// <summary>
        /// Blocks until the file is saved or the transfer fails. Passing false for useControl skips
        /// every control call, so it can run without a control.
        /// </summary>
        public static void DownloadWait(xUpdateDownload item_, bool useControl = true)
        {

            downloadError = string.Empty;
            if (useControl)
            {
                controlName.InvokeIfRequired(code =>
                {
                    controlName.ResetProgress();
                    controlName.rtbAdd("    downloading File: " + item_.fileName + " To: " + item_.dstPath, false);
                });
            }

            // ensure target directory to the file exists
            if (!Directory.Exists(item_.dstPath))
            {
                // Creates every missing folder in dstPath, so DownloadFile has a place to write
                // the file.
                Directory.CreateDirectory(item_.dstPath);
            }

            WebClient webClient = new WebClient();
            Uri dlUri = new Uri(WebDownload.oUrl + item_.ftpPath.Replace('\\', '/') + "/" + item_.fileName);
            if (useControl)
            {
                controlName.InvokeIfRequired(code =>
                {
                    controlName.rtbAdd("    " + dlUri.ToString(), false);
                });
            }

            
            downloadError = string.Empty;
            downloadState = DownloadState.Downloading;

            try
            {

                // The using block disposes the client whether DownloadFile returns or throws.
                using (webClient)
                {
                    webClient.DownloadFile(dlUri, Path.Combine(item_.dstPath, item_.fileName));
                }

            }
            catch (Exception ex)
            {
                if (useControl)
                {
                    controlName.InvokeIfRequired(code =>
                    {
                        controlName.rtbAdd("Error Downloading: " + ex.Message, false);
                    });
                }
                // The error message is stored before the state is set, so a caller that sees Error
                // can read why.
                downloadError = ex.Message;
                downloadState = DownloadState.Error;
                return;
            }
            downloadState = DownloadState.Complete;
            return;
        }





        /// <summary>
        /// Returns as soon as the transfer has started, and the result arrives later through
        /// Completed. It never sets Downloading, so a caller that polls downloadState must set it
        /// first.
        /// </summary>
        public static void Download(xUpdateDownload item_, bool useControl = true)
        {

            downloadError = string.Empty;
            if (useControl)
            {
                controlName.InvokeIfRequired(code =>
                {
                    controlName.ResetProgress();
                    controlName.rtbAdd("    downloading File: " + item_.fileName + " To: " + item_.dstPath, false);
                });
            }

            // ensure target directory to the file exists
            if (!Directory.Exists(item_.dstPath))
            {
                Directory.CreateDirectory(item_.dstPath);
            }


            try
            {

                WebClient webClient = new WebClient();
                // The handlers are attached before DownloadFileAsync starts, so no completion or
                // progress event can be missed.
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Completed);
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
                // Builds the URI the same way as DownloadWait, from oUrl, the server folder and
                // the file name.
                Uri dlUri = new Uri(WebDownload.oUrl + item_.ftpPath.Replace('\\', '/') + "/" + item_.fileName);
                if (useControl)
                {
                    controlName.InvokeIfRequired(code =>
                    {
                        controlName.rtbAdd("    " + dlUri.ToString(), false);
                    });
                }

                webClient.DownloadFileAsync(dlUri, Path.Combine(item_.dstPath, item_.fileName));


            }
            catch (Exception ex)
            {
                if (useControl)
                {
                    controlName.InvokeIfRequired(code =>
                    {
                        controlName.ResetProgress();
                        controlName.rtbAdd(" *** webClient Download fault:", false);
                        controlName.rtbAdd(ex.Message, false);
                    });
                }
                downloadError = ex.Message;
                downloadState = DownloadState.Error;

            }

        }


        /// <summary>
        /// Unlike the xUpdateDownload overload, it always logs through the control and does not
        /// clear downloadError when it fails to start.
        /// </summary>
        public static void Download(Tuple<string, string, string> item_)
        {

            downloadError = string.Empty;
            controlName.InvokeIfRequired(code =>
            {
                controlName.ResetProgress();
                controlName.rtbAdd("    downloading File: " + item_.Item2 + " To: " + item_.Item3, false);
            });


            // ensure target directory to the file exists
            if (!Directory.Exists(item_.Item3))
            {
                Directory.CreateDirectory(item_.Item3);
            }


            try
            {

                WebClient webClient = new WebClient();
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Completed);
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
                Uri dlUri = new Uri(WebDownload.oUrl + item_.Item1.Replace('\\', '/') + "/" + item_.Item2);
                if (controlName != null) controlName.InvokeIfRequired(code =>
                {
                    controlName.rtbAdd("    " + dlUri.ToString(), false);
                });
                webClient.DownloadFileAsync(dlUri, Path.Combine(item_.Item3, item_.Item2));


            }
            catch (Exception ex)
            {

                    controlName.InvokeIfRequired(code =>
                    {
                        controlName.ResetProgress();
                        controlName.rtbAdd(" *** webClient Download fault:", false);
                        controlName.rtbAdd(ex.Message, false);
                    });
                    downloadState = DownloadState.Error;

            }
        }





        /// <summary>
        /// InvokeIfRequired calls IncProgress directly when already on the control's thread, and
        /// through Invoke otherwise.
        /// </summary>
        private static void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (controlName != null) controlName.InvokeIfRequired(code =>
            {
                controlName.IncProgress(e.ProgressPercentage);
            });
        }


        /// <summary>
        /// An error in the transfer becomes Error with its message; a transfer that ends without an
        /// error becomes Complete.
        /// </summary>
        private static void Completed(object sender, AsyncCompletedEventArgs e)
        {
            downloadError = string.Empty;
            if (e.Error != null)
            {
                downloadError = e.Error.Message;
                downloadState = DownloadState.Error;
            }
            else
            {
                downloadState = DownloadState.Complete;
            }

        }


    }
}
