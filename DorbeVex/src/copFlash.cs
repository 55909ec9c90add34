using System;
using System.Collections.Generic;
using System.Linq;
using WelreLor;
using System.Threading;
using System.ComponentModel;
using IntelHex;


namespace DorbeVex
{
    /// <summary>
    /// Base class for implementation if copprocessor flashing
    /// </summary>
    public abstract class copFlash
    {
        //Buffer to store incomming data from device
        protected List<byte> inBuffer = new List<byte>(); 
        
        //Parent name
        protected string Name = "";

        //Background worker thread
        protected BackgroundWorker thread = null; 

        //Instance of comport
        private IWelreLor torlerioCom = null;

        /// <summary>
        /// Devices baud rate
        /// </summary>
        protected virtual int BaudRate
        {
            get { return 57600; }
        }

        /// <summary>
        /// Each device must know how to flash itself
        /// </summary>
        protected abstract void DoFlash(FlashCopParameterArgs e);

        /// <summary>
        /// ... And how to verify itself
        /// </summary>
        protected abstract void DoVerify(FlashCopParameterArgs e);

        /// <summary>
        /// Cleanup and finalizing flash operation
        /// </summary>
        protected abstract void PostFlash(FlashCopParameterArgs e);

        /// <summary>
        /// Cleanup and finalizing verify
        /// </summary>
        protected abstract void PostVerify(FlashCopParameterArgs e);

        /// <summary>
        /// Initialize device and erase memory before
        /// writing
        /// </summary>
        protected abstract void PreFlash(FlashCopParameterArgs e);

        /// <summary>
        /// Initialize data and send sync commands before verify
        /// </summary>
        protected abstract void PreVerify(FlashCopParameterArgs e);

        /// <summary>
        /// restart device after operation
        /// </summary>
        protected abstract void RestartDevice(FlashCopParameterArgs e);

        /// <summary>
        /// Send sync and received command before processing
        /// </summary>
        protected abstract void Sync(FlashCopParameterArgs e);


        /// <summary>
        /// Validate incoming commands
        /// </summary>
        /// <param name="ComPort"></param>
        private void CheckForData(IWelreLor ComPort)
        {
            // Appends whatever bytes the port holds. Send reads the received data from the front
            // of inBuffer.
            ComPort.ReadBuffer(inBuffer);
        }

        /// <summary>
        /// COmmon function for each device that open 
        /// commuincation port
        /// </summary>
        protected virtual void Connect(FlashCopParameterArgs e)
        {
            // The null check comes before the port is used, so a null COMPort gets the
            // explicit message.
            if (e.COMPort == null)
            {
                throw new Exception("Invalid COM port specified.");
            }
            if (e.COMPort.IsOpen) e.COMPort.Close();

            e.COMPort.ConnectForCoPFlash(BaudRate);
            // Clears leftover bytes so that the first reply lines up with the start of its mask.
            inBuffer.Clear();
            e.COMPort.ClearCom();
            torlerioCom = e.COMPort;
        }

        /// <summary>
        /// Synchronize device for flashing:
        /// Implements base class hadle of flashing
        /// </summary>
        public void DoSync(FlashCopParameterArgs e)
        {
            try
            {
                if (e.COMPort != null && e.COMPort.IsOpen) e.COMPort.Close();

                Connect(e);
                Sync(e);
                e.Success = true;
            }
            catch (Exception ex)
            {
                e.Success = false;
                e.ErrorText = ex.Message;
                e.ErrorCaption = "Flash error!";

                TORLERIOComPort mCom = ((TORLERIOComPort)e.COMPort);
                mCom?.Log("Failed to detect CoProcessor sync! " + e.ErrorText, mCom.Inverterinfo, Globals.LogType.MESSAGE);
                mCom?.Log(ex.Message, null, Globals.LogType.EXCEPTION);
            }
        }

        /// <summary>
        /// Common thread out for external controller
        /// </summary>
        public void DoWork(object sender, FlashCopParameterArgs e)
        {
            if (sender is BackgroundWorker)
            {
                this.thread = sender as BackgroundWorker;
            }

            DateTime start = DateTime.Now;
            // Starts true so that Verify and restart run when Flash is skipped. Flash and Verify
            // set it to false on failure, which blocks the later steps.
            e.Success = true; //Initial!

            //Clear log if needed
            if (Globals.LogClearBeforeStart)
            {
                e.COMPort.ClearLog();
            }

            if (e.Flash) { this.Flash(e); }
            if (e.Verify && e.Success) { this.Verify(e); }
            if (e.StartDevice && e.Success) { this.RestartDevice(e); }

            if (e.Success)
            {
                TimeSpan diff = DateTime.Now - start;

                (e.COMPort as TORLERIOComPort).Log("Totalt time spent: " + diff.Minutes + ":" + diff.Seconds.ToString("00") + ":" + diff.Milliseconds.ToString("000"), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.MESSAGE);

                e.COMPort.Status = ComStatus.DONE;
            }
            else
            {
                e.COMPort.Status = ComStatus.ERROR;
            }
        }

        /// <summary>
        /// Common flash procedure handler
        /// </summary>
        protected virtual void Flash(FlashCopParameterArgs e)
        {
            bool failed = false;
            DateTime start = DateTime.Now;

            e.COMPort.Status = ComStatus.FLASHING;

            try
            {
                torlerioCom = e.COMPort;
                (e.COMPort as TORLERIOComPort).Log("Flashing " + Name + " on " + e.COMPort.Name + "...", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.MESSAGE);
                this.PreFlash(e);
                this.DoFlash(e);
                this.PostFlash(e);
            }
            catch(Exception ex)
            {
                e.Success = false;                
                e.ErrorText = ex.Message + "\r\nCheck log for more details.";
                e.ErrorCaption = "Flash error!";

                (e.COMPort as TORLERIOComPort).Log("CoProcessor flash FAIL!", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.ERROR);
                (e.COMPort as TORLERIOComPort).Log(ex.Message, null, Globals.LogType.EXCEPTION);
                failed = true;
            }

            if (!failed )
            {
                TimeSpan diff = DateTime.Now - start;
                (e.COMPort as TORLERIOComPort).Log("CoProcessor Flash OK!, time spent: " + diff.Minutes + ":" + diff.Seconds.ToString("00") + ":" + diff.Milliseconds.ToString("000"), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.MESSAGE);
            }            
        }

        /// <summary>
        /// Report back progress to BackgroundWorker
        /// </summary>
        protected virtual void ReportProgress(int percent, object state)
        {
            if (this.thread!=null )
            {
                this.thread.ReportProgress(percent, state);
            }
        }

        /// <summary>
        /// Send data out from inverter.
        /// Specify what is expected back
        /// </summary>
        protected void Send(string command, string response, double delay)
        {
            byte result = 0x00;
            this.Send(command, response, delay, ref result);
        }

        /// <summary>
        /// Send data out from inverter.
        /// Specify what is expected back, and where to put it
        /// </summary>
        protected void Send(string command, string response, double delay, ref byte target)
        {
            // Keeps the time elapsed since sending. The delay is checked against this accumulated
            // time, in seconds.
            PerformanceCounter mCounter = new PerformanceCounter();
            double accTime = 0.0;
            // target is reset, then built from the "o" positions of the mask, most significant
            // nibble first. Example: reply "1E" gives 0x1E.
            target = 0x00;

            //Convert string to byte array
            byte[] outBuffer = IntelHEX.StringToBytes(command);
            byte[] inMask = IntelHEX.StringToBytes(response);

            // Use sync transfer to send data to com port.
            this.torlerioCom.Write(outBuffer, 0, outBuffer.Length);

            // Wait for data:
            while (accTime < delay && inBuffer.Count < inMask.Length)
            {
                System.Threading.Thread.Sleep(0);
                accTime += mCounter.UpdateDeltaTime();
                CheckForData(torlerioCom);
            }

            //Check for timed out
            if (accTime >= delay)
            {
                throw new Exception("Timed out waiting.");
            }
            else
            {
                //Check received data:
                for (int i = 0; i < inBuffer.Count && i < inMask.Length; i++)
                {
                    // Checks the response text, not its bytes. This works only if StringToBytes
                    // maps one character to one byte.
                    if (response[i] == 'x')
                    {
                        // do not care : x
                        continue;
                    }
                    else
                    {
                        if (response[i] == 'o')
                        {
                            //Data to be saved: O
                            target <<= 4; //Shift and add next nyble
                            target += byte.Parse(((char)inBuffer[i]).ToString(), System.Globalization.NumberStyles.HexNumber);
                        }
                        else
                        {
                            if (inBuffer[i] != inMask[i])
                            {
                                //Data mismatch
                                (torlerioCom as TORLERIOComPort).Log("Unexpected response.. aborting", torlerioCom.Inverterinfo, Globals.LogType.ERROR);
                                throw new Exception("Unexpected response.. aborting");
                            }
                        }
                    }
                }
                //Remove that data:
                inBuffer.RemoveRange(0, inMask.Length);
            }
        }

        /// <summary>
        /// Common handler for verify procedure
        /// </summary>
        protected virtual void Verify(FlashCopParameterArgs e)
        {
            bool failed = false;
            DateTime start = DateTime.Now;

            e.COMPort.Status = ComStatus.VERIFYING;

            try
            {
                torlerioCom = e.COMPort;
                // After a flash, waits 1 s and clears the port so that leftover flash replies do
                // not spoil the verify replies.
                if (e.Flash)
                {
                    System.Threading.Thread.Sleep(1000);
                    e.COMPort.ClearCom(); //Clear buffers and collections
                }
                (e.COMPort as TORLERIOComPort).Log("Verifying " + Name + " on " + e.COMPort.Name + "...", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.MESSAGE);
                this.PreVerify(e);
                this.DoVerify(e);
                this.PostVerify(e);
            }
            catch (Exception ex)
            {
                e.Success = false;
                e.ErrorText = ex.Message + "\r\nCheck log for more details.";
                e.ErrorCaption = "Verify error!";

                (e.COMPort as TORLERIOComPort).Log("CoProcessor verify FAIL!", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.ERROR);
                (e.COMPort as TORLERIOComPort).Log(ex.Message, null, Globals.LogType.EXCEPTION);
                failed = true;
            }
            

            if (!failed )
            {
                TimeSpan diff = DateTime.Now - start;

                (e.COMPort as TORLERIOComPort).Log("CoProcessor Verify OK!, time spent: " + diff.Minutes + ":" + diff.Seconds.ToString("00") + ":" + diff.Milliseconds.ToString("000"), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.MESSAGE);
            }
        }
    }
}
