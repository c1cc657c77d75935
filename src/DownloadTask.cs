/*
 * Downloads one update file over HTTP to its local path and reports progress in kilobytes. Any old
 * local copy is removed first, then the file is requested, and the body is written only on a 200
 * OK answer. Copying stops early when the cancellation token fires.
 */
using System.IO;
using System.Net;
using System.Threading;

namespace Velnodex.Model
{
    public class DownloadTask : BaseTask
    {
        #region Constructor

        public DownloadTask(object thread, CancellationToken token, UpdateFile file)
            : base(thread, token)
        {
            Download = file;
        }

        #endregion

        #region Public Methods

        public override void DoTask()
        {
            try
            {
                if (string.IsNullOrEmpty(Download?.RemoteFile))
                    return;

                // Other existing local copies are deleted before the request; velnodex.exe,
                // matched after lowercasing, is left in place and later overwritten by
                // FileMode.Create.
                if (!Download.FileName.ToLower().Equals("velnodex.exe"))
                {
                    if (File.Exists(Download.LocalFile))
                        File.Delete(Download.LocalFile);
                }
            }
            catch (System.Exception ex)
            {
                App.ShowException(ex);
                return;
            }

            var request = (HttpWebRequest)WebRequest.Create(Download.RemoteFile);
            request.AllowAutoRedirect = true;
            request.ReadWriteTimeout = 30000;
            request.Referer = "Velnodex";
            request.Timeout = 5000;
            request.UserAgent = "Velnodex/Agent";

            WebResponse response;

            try
            {
                response = request.GetResponse();
            }
            catch (WebException e)
            {
                // An HTTP error status still carries the server's response, so it is kept here and
                // closed by the status check below; connection failures give a null response, and
                // the task returns quietly.
                response = e.Response;
            }

            var httpResponse = response as HttpWebResponse;

            if (httpResponse == null || httpResponse.StatusCode != HttpStatusCode.OK)
            {
                response?.Close();
                return;
            }

            var stream = httpResponse.GetResponseStream();

            if (stream == null)
                return;

            using (stream)
            {
                Progress = 0;
                // Total is in kilobytes: a ContentLength of 2,048,000 bytes gives 2000, while an
                // unknown length of -1 gives about -0.001.
                ProgressTotal = httpResponse.ContentLength / 1024f;

                var dirName = Path.GetDirectoryName(Download.LocalFile);

                if (dirName != null)
                {
                    if (!Directory.Exists(dirName))
                        Directory.CreateDirectory(dirName);
                }

                using (var localStream = File.Open(Download.LocalFile, FileMode.Create, FileAccess.ReadWrite))
                {
                    var buffer = new byte[1024];
                    var total = 0;
                    int read;

                    // Cancellation is checked after Read, so when it fires, one block that was
                    // read is not written.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0 && !CancelToken.IsCancellationRequested)
                    {
                        localStream.Write(buffer, 0, read);
                        total += read;

                        Progress = total / 1024f;
                    }
                }
            }

            httpResponse.Close();
        }

        #endregion

        #region Properties

        public UpdateFile Download
        {
            get { return Get<UpdateFile>("UpdateFile"); }
            set { Set("UpdateFile", value); }
        }

        #endregion
    }
}
