/*
 * Burns an .mcs file by running the external sxp_flash_burn.exe from sxp/programming under the
 * current directory. An input file stored elsewhere is first copied into that folder. Only its
 * file name is passed, which resolves because the process runs with that folder as its working
 * directory. Output and error lines are forwarded as messages, a placeholder progress loop runs on
 * a thread-pool thread until autoEvent is set, and a nonzero exit code throws.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using native = Intel.GALDETRO.Common.Paths;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class SxpFlash : BaseEEprom, IDisposable
    {
        string progBinaryFolder = Path.Combine(native.Paths.CurrentDirectory, "sxp", "programming"); 
        string progFile;         
        string verifyFile; 

        Process P;
        AutoResetEvent autoEvent;

        public SxpFlash()
            : base()
        {
            progFile = Path.Combine(progBinaryFolder, "sxp_flash_burn.exe");
            autoEvent = new AutoResetEvent(false);
        }

        public override void BurnEEprom(string path)
        {
            try
            {
                if (!File.Exists(path))
                    throw new Exception(string.Format("Cannot find file:{0}",path));

                if (Path.GetExtension(path).ToLower() != ".mcs")
                    throw new Exception("File should be with '.mcs' extention only");

                // The copy is made, and later deleted, only when the two paths differ after
                // ignoring case and surrounding spaces, so a file already in the folder is left in
                // place.
                string fileFullNamePath = Path.Combine(progBinaryFolder, Path.GetFileName(path));

                if (fileFullNamePath.ToLower().Trim() != path.ToLower().Trim())
                {
                    File.Copy(path, fileFullNamePath , true);
                }

                SetProgressBarMax(100);
                // The progress loop shares autoEvent with the finally block, whose Set stops the
                // loop on success and on failure alike.
                ThreadPool.QueueUserWorkItem(new WaitCallback(RunProgressDummy), autoEvent);
                Execute(progFile, "\"" + Path.GetFileName(path) + "\"");

                if (fileFullNamePath.ToLower().Trim() != path.ToLower().Trim())
                    File.Delete(fileFullNamePath);
                // P is the process Execute just ran; its exit code is checked after the copy is
                // removed.
                if (P.ExitCode != 0)
                    throw new Exception(string.Format("Burning file:{0} failed, exit code {1}", path, P.ExitCode));
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                autoEvent.Set();
            }
        }


        /// <summary>
        /// Advances the bar every 500 ms through values 0 to 98, since cur wraps to 0 on reaching
        /// 99. The zero-timeout wait tests the event without blocking, and once signalled the loop
        /// sets the maximum to 0 and ends.
        /// </summary>
        private void RunProgressDummy(object stateInfo)
        {
            int cur = 0;
            while (true)
            {
                if (((AutoResetEvent)stateInfo).WaitOne(0, true))
                {
                    SetProgressBarMax(0);
                    return;
                }
                UpdateProgressBar(cur++);
                Thread.Sleep(500);
                if (cur == 99) cur = 0;
            }
        } 
 
        /// <summary>
        /// Disposes any previous process, then starts the new one without a window and with both
        /// output streams redirected. It begins asynchronous line reading and blocks until the
        /// process exits.
        /// </summary>
        public void Execute(string exePath, string arguments)
        {
            try
            {
                if (P != null)
                    P.Dispose();
                P = new System.Diagnostics.Process();
                DataReceivedEventHandler outhandler = new DataReceivedEventHandler(OnOutputDataReceivedMsg);
                DataReceivedEventHandler errhandler = new DataReceivedEventHandler(OnOutputDataReceivedErrMsg);

                P.OutputDataReceived += outhandler;
                P.ErrorDataReceived += errhandler;

                P.StartInfo.UseShellExecute = false;
                P.StartInfo.RedirectStandardOutput = true;
                P.StartInfo.RedirectStandardError = true;
                P.StartInfo.CreateNoWindow = true;
                P.StartInfo.FileName = exePath;
                P.StartInfo.Arguments = arguments;
                P.StartInfo.WorkingDirectory = Path.GetDirectoryName(exePath);
                P.Start();

                P.BeginOutputReadLine();
                P.BeginErrorReadLine();

                P.WaitForExit();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each redirected line becomes a message, and a null Data marks the end of the stream.
        /// Exceptions are swallowed so a failing handler does not escape on the reader thread.
        /// </summary>
        private void OnOutputDataReceivedMsg(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (e != null)
                {
                    if (e.Data != null)
                    {
                        this.SendMessage(e.Data.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnOutputDataReceivedErrMsg(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (e != null)
                {
                    if (e.Data != null)
                    {
                        SendErrorMessage(e.Data.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Releases the last process started by Execute.
        /// </summary>
        public void Dispose() 
        {
            if (P != null )
            {
                P.Dispose();
            }
        }
    }
}
