/*
 * Downloads a file over HTTP or HTTPS to a local path, making up to five attempts and resuming
 * each one from whatever bytes an earlier attempt left in the file. Download deletes any existing
 * file once, then calls DownloadAppointFile until an attempt returns true, and turns the outcome
 * into a Response. Each attempt sends a Range request when the file already holds bytes, and it
 * reads the body in 1024-byte chunks, waiting at most 60 seconds for each step. It can also push
 * progress to SystemInfo.DownloadForm on that form's UI thread. A static counter, shared by all
 * instances, grows by the instance's current value on each complete download.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NewLife.Log;
using DRARELOR.CPF.Update.Config;

namespace DRARELOR.CPF.Update.Util
{
    public class Downloads
    {
        private readonly long _total;
        /// 第一个进度条数值
        private static long _nDownloadedTotal = 0;
        /// <summary>
        /// Added to the shared static counter each time a download finishes with the expected byte
        /// count.
        /// </summary>
        private readonly long _current;

        public Downloads(long total, long current)
        {
            _total = total;
            _current = current;
        }

        /// <summary>
        /// Returns Status 1 with an empty message on the first successful attempt. If all five
        /// attempts fail without throwing, Status keeps the Response default of -1. An exception
        /// thrown here, for example by File.Delete, gives -1 and the exception message.
        /// </summary>
        public Response Download(string downloadUrl, string savePath, bool showProgressDialog)
        {
            var ret = new Response();

            try
            {
                // The file is deleted only once, before the loop, so later attempts in the same
                // call can resume from the partial bytes a failed attempt left.
                if (File.Exists(savePath))
                {
                    File.Delete(savePath);
                }

                for (var i = 1; i <= 5; i++)
                {
                    var stauts = DownloadAppointFile(downloadUrl, savePath, showProgressDialog);

                    if (stauts)
                    {
                        ret.Status = 1;
                        ret.Message = string.Empty;
                        break;
                    }

                    XTrace.WriteLine("下载指定文件失败, " + (i + 1) + "重试");
                    // Only after the third failed attempt does the loop pause, for 2 seconds,
                    // before trying again.
                    if (i == 3)
                    {
                        XTrace.WriteLine("下载指定文件失败, " + (i + 1) + "重试");
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception ex)
            {
                ret.Status = -1;
                ret.Message = ex.Message;
                XTrace.WriteException(ex);
            }
            return ret;
        }

        public bool DownloadAppointFile(string downloadPath, string savePath, bool showProgressDialog)
        {
            // Both settings are process-wide and are applied again on every attempt.
            ServicePointManager.DefaultConnectionLimit = 1000;
            GC.Collect();
            // The scheme check ignores case. For https, the handler that accepts only certificates
            // without policy errors is added to the process-wide callback.
            if (downloadPath.ToLower().StartsWith("https"))
                //校验服务器证书（回调）
                ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
            FileStream fs;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Stream stream = null;
            //已经接收文件的长度，上一次接收文件的长度
            long totalLength = 0;
            long nOffsetBegin = 0;
            // File.OpenWrite starts at position 0, so seeking by the file's length from Current
            // lands at its end. The length is both the Range start and the count already
            // downloaded. For example, 4096 bytes on disk means a request for byte 4096 onward,
            // with totalLength starting at 4096.
            if (File.Exists(savePath))
            {
                fs = File.OpenWrite(savePath);
                nOffsetBegin = fs.Length;
                totalLength += nOffsetBegin;
                fs.Seek(nOffsetBegin, SeekOrigin.Current);
            }
            else
            {
                fs = new FileStream(savePath, FileMode.Create);
                nOffsetBegin = 0;
                totalLength = 0;
            }
            try
            {
                bool bTimeOut = false;
                request = (HttpWebRequest)WebRequest.Create(downloadPath);
                // Both timeouts are in milliseconds, which is 120 seconds.
                request.Timeout = 120000;
                request.ReadWriteTimeout = 120000;
                if (nOffsetBegin > 0)
                {
                    request.AddRange((int)nOffsetBegin);
                }
                // The wait for the response is bounded at 60 seconds. On timeout the method
                // returns false and leaves the partial file for the next attempt, and finally
                // aborts the request.
                IAsyncResult asyncObject = request.BeginGetResponse(null, null);
                asyncObject.AsyncWaitHandle.WaitOne(60000, false);
                if(!asyncObject.IsCompleted)
                {
                    XTrace.WriteLine("获取响应流超时...");
                    return false;
                }
                response = (HttpWebResponse)request.EndGetResponse(asyncObject);
                // A server that ignores the Range request sends the whole file, which then replaces
                // the partial bytes instead of following them.
                if (nOffsetBegin > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    fs.SetLength(0);
                    totalLength = nOffsetBegin = 0;
                }
                //原始长度 = 之间文件 + 剩余长度
                long resContentLength = response.ContentLength;
                // A 206 response reports only the remaining bytes, so adding them gives the full
                // size: 4096 on disk plus 6000 remaining is 10096. When no length is reported,
                // ContentLength is -1, so the final comparison fails and the attempt returns
                // false.
                totalLength += resContentLength;

                stream = response.GetResponseStream();
                // Counting starts from the offset, so progress and the final check include the
                // bytes already on disk.
                decimal nDownloadFileLength = nOffsetBegin;
                byte[] nbytes = new byte[1024];
                // The first read happens before the loop so that the loop condition has a value to
                // test.
                asyncObject = stream.BeginRead(nbytes, 0, nbytes.Length, null, null);
                asyncObject.AsyncWaitHandle.WaitOne(60000, false);
                if(!asyncObject.IsCompleted)
                {
                    XTrace.WriteLine("读取响应流超时1...");
                    return false;
                }
                int nReadSize = stream.EndRead(asyncObject);
                while (nReadSize > 0)
                {
                    nDownloadFileLength += nReadSize;
                    fs.Write(nbytes, 0, nReadSize);
                    // Flushing each chunk keeps the bytes on disk, so a later attempt can resume
                    // from them.
                    fs.Flush();
                    
                    if (showProgressDialog)
                    {
                        // The value is copied to a local before Invoke. Invoke blocks until the UI
                        // thread has set the bar, whose maximum is the full size.
                        decimal downloadedByte = nDownloadFileLength;
                        SystemInfo.DownloadForm.Invoke(new Action(() =>
                        {
                            SystemInfo.DownloadForm.CurrentProgress.Maximum = (int)(totalLength);
                            SystemInfo.DownloadForm.CurrentProgress.Value = (int)(downloadedByte);
                        }));
                    }
                    
                    // Each read gets the same 60-second bound. A timeout leaves the loop and makes
                    // the attempt fail.
                    asyncObject = stream.BeginRead(nbytes, 0, nbytes.Length, null, null);
                    asyncObject.AsyncWaitHandle.WaitOne(60000, false);
                    if(!asyncObject.IsCompleted)
                    {
                        XTrace.WriteLine("读取响应流超时...");
                        bTimeOut = true;
                        break;
                    }
                    nReadSize = stream.EndRead(asyncObject);
                }

                if(bTimeOut)
                    return false;
                // Success requires that the bytes written, counting resumed ones, equal the
                // expected full size exactly.
                if (nDownloadFileLength == totalLength)
                {
                    _nDownloadedTotal += _current;

                    // The streams are closed before returning true. The finally block runs
                    // afterwards and closes them again.
                    if (fs != null)
                    {
                        fs.Close();
                    }

                    fs?.Dispose();

                    if (response != null)
                    {
                        response.Close();
                    }

                    if (stream != null)
                    {
                        stream.Close();
                    }

                    stream?.Dispose();

                    return true;
                }
                else
                {
                    XTrace.WriteLine("返回文件流大小不一致...");
                    return false;
                }
            }
            catch (Exception ex)
            {
                XTrace.WriteException(new Exception(ex.ToString() + "下载文件异常3 downloadPath=" + downloadPath));
                return false;
            }
            finally
            {
                // The finally block runs on every return path, including the timeout returns, so
                // the request is always aborted and the file released.
                if (request != null)
                {
                    request.Abort();
                }

                if (fs != null)
                {
                    fs.Close();
                }

                fs?.Dispose();

                if (response != null)
                {
                    response.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }

                stream?.Dispose();
            }
        }

        /// <summary>
        /// Accepts the server certificate only when there are no SSL policy errors at all.
        /// </summary>
        private static bool RemoteCertificateValidate(
            object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }
    }

    /// <summary>
    /// Carries a download result. Status starts at -1, and Download sets it to 1 only on success.
    /// </summary>
    public class Response
    {
        public int Status { get; set; } = -1;
        public string Message { get; set; } = string.Empty;

        public Response()
        {
        }

        public Response(int status, string message)
        {
            this.Status = status;
            this.Message = message;
        }
    }

    public class FileEntity
    {
        public long Size { get; set; }
        public string Path { get; set; }
        public string SavePath { get; set; }
    }
}
