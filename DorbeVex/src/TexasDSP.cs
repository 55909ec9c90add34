/*
 * Loads firmware into a DSP over the inverter port one byte at a time, checking every byte against
 * its echo. Connect opens the port and sets torlerioCom, which every byte helper uses, so it must
 * run before Sync or ProgramDSPProcessor. Sync sends carriage returns until any byte comes back.
 * ProgramDSPProcessor then loads the kernel, clear, erase and programmer images from HexContainer,
 * each closed with 0xEE and a 0x00 reply, and finally sends the firmware blocks. Received bytes
 * collect in inBuffer, and each wait helper consumes them from the front.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntelHex;
using System.Threading;
using WelreLor;
using ZenvoRia;
using System.Resources;
using System.ComponentModel;
using ZalroRio;

namespace DorbeVex
{
    public class TexasDSP
    {
        /// <summary>
        /// Counts firmware blocks and split frames for the log; reset at the start of
        /// ProgramDSPProcessor.
        /// </summary>
        protected int blockCnt = 0;

        /// <summary>
        /// Bytes read from the port but not yet consumed; CheckForData passes it to ReadBuffer, and
        /// the wait helpers remove matched bytes from index 0.
        /// </summary>
        protected List<byte> inBuffer = new List<byte>();
        /// <summary>
        /// Set only by DoWork when its sender is a BackgroundWorker; while null, ReportProgress
        /// does nothing.
        /// </summary>
        protected BackgroundWorker thread = null;
        /// <summary>
        /// Set by Connect and used by every helper that writes or waits, so those helpers need
        /// Connect first.
        /// </summary>
        private IWelreLor torlerioCom;

      protected virtual void Connect(FlashDSPParameterArgs e)
      {
        // A null port becomes an exception, so the caller's catch fills the error fields.
        if(e.COMPort == null) throw new Exception("Invalid COM port specified\r\nPlease check connection setting for inverter!");
        e.COMPort.ConnectForDspFlash();
        // Clearing the buffer drops bytes from an earlier session so the first echo check sees
        // only new bytes.
        inBuffer.Clear();
        torlerioCom = e.COMPort;
      }

      /// <summary>
      /// Runs only connect and sync; on failure it sets Success false, fills the error fields and
      /// logs, but does not close the port.
      /// </summary>
      public void DoSync(FlashDSPParameterArgs e)
      {
        try 
        {
          e.Success    = true;
          this.Connect(e);
          this.Sync(e);
        }
        catch(Exception exc)
        {
          e.Success = false;
          e.ErrorText = exc.Message+"\r\nCheck log for more details.";
          e.ErrorCaption = "Flash error!";
          ((TORLERIOComPort)e.COMPort)?.Log("Failed to detect DSP sync!", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
          ((TORLERIOComPort)e.COMPort)?.Log(exc.Message, null, Globals.LogType.ERROR);
        }
      }

      public void DoWork(object sender, FlashDSPParameterArgs e)
      {
          // Progress is reported only when the caller is a BackgroundWorker.
          if (sender is BackgroundWorker)
            thread = sender as BackgroundWorker;

          DateTime start = DateTime.Now;
          // When the helper images are not loaded, Success becomes false and a warning is logged,
          // but ErrorText stays as it was and the port is not touched.
          if (!HexContainer.Loaded)
          {
            e.Success = false;
            ((TORLERIOComPort)e.COMPort)?.Log("One or more files needed for flashing the DSP is missing from the hex\\required folder. Please correct and restart program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
          }
          else
          {
            try
            {
              e.Success = true;
              this.Connect(e);
              this.Sync(e);
              this.ProgramDSPProcessor(e);

              // The elapsed time is logged as minutes:seconds:milliseconds, for example 2:05:030;
              // hours are not shown.
              TimeSpan timespent = DateTime.Now - start;
              ((TORLERIOComPort)e.COMPort).Log("DSP flashed OK!, time spent: " + timespent.Minutes + ":" + timespent.Seconds.ToString("00") + ":" + timespent.Milliseconds.ToString("000"), ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
              e.COMPort.Status = ComStatus.DONE;
              e.COMPort.Close();
            }
            catch (Exception exc)
            {
              // The null checks here cover a port that was null when Connect threw.
              e.COMPort?.Close();
              e.Success = false;
              e.ErrorText = exc.Message+"\r\nCheck log for more details.";
              e.ErrorCaption = "Flash error!";
              ((TORLERIOComPort)e.COMPort)?.Log("DSP Processor flash FAIL!", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
              ((TORLERIOComPort)e.COMPort)?.Log(exc.Message, null, Globals.LogType.ERROR);
              e.COMPort?.Status = ComStatus.ERROR;
            }
        }
      }

    /// <summary>
    /// Waits until inBuffer holds at least b.Length bytes, polling the port, then requires those
    /// first bytes to equal b and removes them. Time is the sum of
    /// PerformanceCounter.UpdateDeltaTime between polls. The timeout test looks only at that sum,
    /// so reaching delay throws even if the bytes arrived on the last poll.
    /// </summary>
    private void WaitForBytes(byte[] b, double delay)
    {
      PerformanceCounter pc = new PerformanceCounter();
      double t = 0;
      // Thread.Sleep(0) gives up the rest of the time slice between polls without a fixed wait.
      while ((t < delay) && (inBuffer.Count < b.Length))
      {
        System.Threading.Thread.Sleep(0);
        t += pc.UpdateDeltaTime();
        CheckForData(torlerioCom);
      }

      if (t >= delay)
      {
        ((TORLERIOComPort)torlerioCom).Log("Time out waiting.. Check if COM settings are correct. ", torlerioCom.Inverterinfo, Globals.LogType.WARNING);
        throw new Exception("Time out waiting.. Check if COM settings are correct.");
      }

      for (int i = 0; (i < inBuffer.Count) && (i < b.Length); i++)
      {
        if (inBuffer[i] != b[i])
        {
          ((TORLERIOComPort)torlerioCom).Log("Transmission error got: " + inBuffer[i] + "\r\nShould be:" + b[i], torlerioCom.Inverterinfo, Globals.LogType.WARNING);
          throw new Exception("Transmission error");
        }
      }

      inBuffer.RemoveRange(0, b.Length);
    }


    /// <summary>
    /// Waits for one byte and returns true only if it equals b, then removes it. On timeout or
    /// mismatch it logs and returns false. A mismatched byte stays at the front of inBuffer, so the
    /// next wait sees it first.
    /// </summary>
    private bool WaitForByte(byte b, double delay)
    {
      PerformanceCounter pc = new PerformanceCounter();
      double t = 0;
      while ((t < delay) && (inBuffer.Count == 0))
      {
        System.Threading.Thread.Sleep(0);
        t += pc.UpdateDeltaTime();
        CheckForData(torlerioCom);
      }

      if ((t >= delay) && (inBuffer.Count == 0))
      {
        ((TORLERIOComPort)torlerioCom).Log("Time out sending.. Check if COM settings are correct. ", torlerioCom.Inverterinfo, Globals.LogType.WARNING);
        return false;
      }

      if (inBuffer[0] == b)
      {
        inBuffer.RemoveAt(0);
        return true;
      }

      byte error = inBuffer[0];
      ((TORLERIOComPort)torlerioCom).Log("Transmission error, didn't get echo.. got:" + error.ToString("X").PadLeft(2, '0') + "\r\nShould be:" + b.ToString("X").PadLeft(2, '0'), torlerioCom.Inverterinfo, Globals.LogType.WARNING);
      return false;
    }

    private void CheckForData(IWelreLor ComPort)
    {
      ComPort.ReadBuffer(inBuffer);
    }

    protected void Sync(FlashDSPParameterArgs e)
    {
      // A port already synced on these args, for example by DoSync, skips the handshake.
      if (e.Synced)
      {
        ((TORLERIOComPort)e.COMPort).Log("DSP already synced sync. Skipping sync process.", e.COMPort.Inverterinfo, Globals.LogType.MESSAGE);
        return;
      }

      e.COMPort.Status = ComStatus.SYNCING;
      // ClearCom discards old port data before the first sync byte.
      e.COMPort.ClearCom();

      ((TORLERIOComPort)e.COMPort).Log("Starting Baud sync.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
      ((TORLERIOComPort)e.COMPort).Log("Waiting for 0xAA from DSP...", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);

      // The sync byte is 13, a carriage return.
      byte[] syncByte = new byte[] { 13 };
      int tries = 0;

        // Maximum of 20 tries.
      PerformanceCounter pc = new PerformanceCounter();
      // tries starts at 0 and the loop runs while tries<=20, so there are 21 writes before failure is
      // reported; an answer to the last of them still counts.
      while ((tries <= 20)  && (inBuffer.Count == 0))
      {
          ++tries;
          e.COMPort.Write(syncByte, 0, syncByte.Length);
          
          double t = 0;

          // Progress is reported on even tries: try 2 gives 10 and try 20 gives 100.
          if ((tries & 1) == 0)
            this.ReportProgress((tries*100)/20, "Syncing");

          // Each try keeps polling while the summed delta time is under 0.4 and nothing has
          // arrived, then the next byte is sent.
          while ((t < 0.4) && (inBuffer.Count == 0))
          {
              System.Threading.Thread.Sleep(0);
              t += pc.UpdateDeltaTime();
              CheckForData(e.COMPort);
          }

          // Any received byte ends the search; its value is not checked here.
          if (inBuffer.Count == 1)
              break;
      }
      
      if (inBuffer.Count == 0)
      {
          ((TORLERIOComPort)e.COMPort).Log("No response from DSP.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
          e.COMPort.Status = ComStatus.ERROR;
          throw new Exception("No response from DSP.");
      }

      ((TORLERIOComPort)e.COMPort).Log("\r\nLocked Baud rate at " + tries + "th byte.\r\n\r\n", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
      // After a short pause, late replies to earlier sync bytes are read and then dropped with the
      // buffer and ClearCom, so they cannot be taken as echoes later.
      System.Threading.Thread.Sleep(100);
      CheckForData(torlerioCom);
      inBuffer.Clear();
      e.COMPort.ClearCom();
      e.Synced = true;
    }

    protected virtual void ReportProgress(int percent, Object state)
    {
      if (thread != null)
        thread.ReportProgress(percent, state);
    }

        protected void ProgramDSPProcessor(FlashDSPParameterArgs e)
        {
            List<HexData> blocks = e.Target;
            ((TORLERIOComPort)e.COMPort).Log("Start flashing DSP on " + e.COMPort.Name + "...", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            e.COMPort.BytesSent = 0;
            blockCnt = 0;

            // Only the first image of each HexContainer list is used. Their sizes plus all
            // firmware blocks make TotalBytes, against which SendProgram's per-byte BytesSent
            // count is measured.
            int total = HexContainer.TIClear[0].DataBuffer.Length;
            total += HexContainer.TIErase[0].DataBuffer.Length;
            total += HexContainer.TIKernel[0].DataBuffer.Length;
            total += HexContainer.TIProgram[0].DataBuffer.Length;
            
            for (int i = 0; i < blocks.Count; i++)
            {
                total += blocks[i].DataBuffer.Length;
            }

            e.COMPort.TotalBytes = total;

            byte[] endOfBlock = new byte[] { 0xEE };
            byte[] carriage = new byte[] { 0x0D };
            byte[] zeroByte = new byte[1];

            ((TORLERIOComPort)e.COMPort).Log("Loading Kernel Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            e.COMPort.Status = ComStatus.LOADING_KERNEL;
            this.ReportProgress(0, "Loading kernel program");
            // Each helper image is sent unsplit and closed with 0xEE. GetByte then needs a reply
            // within 3, and any byte other than 0x00 aborts with an exception; a timeout throws
            // from GetByte itself.
            if (SendProgram(HexContainer.TIKernel[0], false))
            {
                e.COMPort.Write(endOfBlock, 0, 1);
                byte b = 0;
                GetByte(ref b, 3);
                if (b != 0x00)
                {
                    ((TORLERIOComPort)e.COMPort).Log("Error waiting for Kernel Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                    throw new Exception("Error waiting for Kernel Program.");
                }
                ((TORLERIOComPort)e.COMPort).Log("Program OK!" + e.COMPort.Name + "...", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            }
            else
            {
                ((TORLERIOComPort)e.COMPort).Log("Error sending Kernel Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                throw new Exception("Error sending Kernel Program.");
            }

            ((TORLERIOComPort)e.COMPort).Log("Loading Clear Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            e.COMPort.Status = ComStatus.LOADING_CLEAR;
            this.ReportProgress(0, "Loading clear program");
            if (SendProgram(HexContainer.TIClear[0], false))
            {
                e.COMPort.Write(endOfBlock, 0, 1);
                byte b = 0;
                GetByte(ref b, 3);
                if (b != 0x00)
                {
                    ((TORLERIOComPort)e.COMPort).Log("Error waiting for Clear Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                    throw new Exception("Error waiting for Clear Program.");
                }
                ((TORLERIOComPort)e.COMPort).Log("Program OK!", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            }
            else
            {
                ((TORLERIOComPort)e.COMPort).Log("Error sending Clear Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                throw new Exception("Error sending Clear Program.");
            }

            ((TORLERIOComPort)e.COMPort).Log("Loading Erase Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            e.COMPort.Status = ComStatus.LOADING_ERASE;
            this.ReportProgress(0, "Loading erase program");
            if (SendProgram(HexContainer.TIErase[0], false))
            {
                e.COMPort.Write(endOfBlock, 0, 1);
                byte b = 0;
                GetByte(ref b, 3);
                if (b != 0x00)
                {
                    ((TORLERIOComPort)e.COMPort).Log("Error waiting for Erase Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                    throw new Exception("Error waiting for Erase Program.");
                }
                ((TORLERIOComPort)e.COMPort).Log("Program OK!", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            }
            else
            {
                ((TORLERIOComPort)e.COMPort).Log("Error sending Erase Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                throw new Exception("Error sending Erase Program.");
            }

            ((TORLERIOComPort)e.COMPort).Log("Loading Prog Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            e.COMPort.Status = ComStatus.LOADING_PROGRAMMER;
            this.ReportProgress(0, "Loading prog program");
            if (SendProgram(HexContainer.TIProgram[0], false))
            {
                e.COMPort.Write(endOfBlock, 0, 1);
                byte b = 0;
                GetByte(ref b, 3);
                if (b != 0x00)
                {
                    ((TORLERIOComPort)e.COMPort).Log("Error waiting for Prog Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                    throw new Exception("Error waiting for Prog Program.");
                }
                ((TORLERIOComPort)e.COMPort).Log("Program OK!", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            }
            else
            {
                ((TORLERIOComPort)e.COMPort).Log("Error sending Prog Program.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                throw new Exception("Error sending Prog Program.");
            }


            ((TORLERIOComPort)e.COMPort).Log("Loading Firmware.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            e.COMPort.Status = ComStatus.FLASHING;
            for (int i = 0; i < blocks.Count; i++)
            {
                blockCnt++;
                // done is taken before the block is sent, so 5000 of 20000 bytes logs 25.00%.
                double done = ((double)e.COMPort.BytesSent / (double)e.COMPort.TotalBytes) * 100.0;
                ((TORLERIOComPort)e.COMPort).Log(done.ToString("0.00") + "% done\r\n Loading block " + blockCnt + "...\r\n", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
                this.ReportProgress((int)done, "Flashing");
                if (SendProgram(blocks[i], true))
                {
                    int error = 0;
                    e.COMPort.Write(endOfBlock, 0, 1);
                    // 0xEE ends the block and must be answered with 0x00 within 20.
                    if (!WaitForByte(0x00, 20))
                        ++error;
                    // The last block is closed with two zero bytes and every other block with two
                    // carriage returns, each expected back within 80. Failures are counted so all
                    // bytes are sent before one exception.
                    if (i == (blocks.Count - 1))
                    {
                        e.COMPort.Write(zeroByte, 0, 1);
                        if (!WaitForByte(0, 80))
                            ++error;
                        e.COMPort.Write(zeroByte, 0, 1);
                        if (!WaitForByte(0, 80))
                            ++error;
                    }
                    else
                    {
                        e.COMPort.Write(carriage, 0, 1);
                        if (!WaitForByte(0x0D, 80))
                            ++error;
                        e.COMPort.Write(carriage, 0, 1);
                        if (!WaitForByte(0x0D, 80))
                            ++error;
                    }

                    if (error != 0)
                    {
                        ((TORLERIOComPort)e.COMPort).Log("Error waiting for Flash block.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                        throw new Exception("Error waiting for Flash block.");
                    }
                    ((TORLERIOComPort)e.COMPort).Log("Flash block OK!", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
                }
                else
                {
                    ((TORLERIOComPort)e.COMPort).Log("Error sending Flash block.", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.WARNING);
                    throw new Exception("Error sending Flash block.");
                }
            }
        }

        private void SendNewDestAndSize(int dest, int size)
        {
            int error = 0;
            // Packs the destination and size - 1 as two little-endian 16-bit values, dropping bits
            // above 16. Example: dest 0x10C0 and size 192 give C0 10 BF 00.
            byte[] dss = new byte[] { (byte)(dest & 0xFF),
                                      (byte)(dest >> 8),
                                      (byte)((size - 1) & 0xFF),
                                      (byte)((size - 1) >> 8)};

            // Each byte is written and echo-checked on its own; all four are sent even after a
            // failure, then one exception covers them.
            torlerioCom.Write(dss, 0, 1);
            if (!WaitForByte(dss[0], 5))
                ++error;

            torlerioCom.Write(dss, 1, 1);
            if (!WaitForByte(dss[1], 5))
                ++error;

            torlerioCom.Write(dss, 2, 1);
            if (!WaitForByte(dss[2], 5))
                ++error;

            torlerioCom.Write(dss, 3, 1);
            if (!WaitForByte(dss[3], 5))
                ++error;

            if (error != 0)
                throw new Exception("Error sending destination and size");
        }


        /// <summary>
        /// Sends 0xEE, which must be answered with 0x00, then two carriage returns that must echo;
        /// returns true only if all three replies are right.
        /// </summary>
        private bool SendNewFrame()
        {
            byte[] endOfBlock = new byte[] { 0xEE };
            byte[] carriage = new byte[] { 0x0D };
            int error = 0;

            torlerioCom.Write(endOfBlock, 0, 1);
            if (!WaitForByte(0, 10))
                ++error;
            torlerioCom.Write(carriage, 0, 1);
            if (!WaitForByte(0x0D, 5))
                ++error;
            torlerioCom.Write(carriage, 0, 1);
            if (!WaitForByte(0x0D, 5))
                ++error;

            return error == 0;
        }

        /// <summary>
        /// Sends a HexData buffer byte by byte with an echo check on each byte. With split set and
        /// a size above 192, the data goes out as frames of at most 192 each. Returns false at the
        /// first missing or wrong echo.
        /// </summary>
        private bool SendProgram(HexData data, bool split)
        {
            int data_dest = data.Destination;
            int data_size = data.Size;
            int cnt = 0;

            if (data_size > 192 && split)
            {
                // Bytes 2 and 3 are overwritten with 191 and 0, the size-minus-one value
                // SendNewDestAndSize writes for 192, and this change stays in the HexData object.
                // cnt = -4 keeps the four header bytes out of the frame count.
                data.DataBuffer[2] = 191;
                data.DataBuffer[3] = 0;
                cnt = -4;
            }

            for (int i = 0; i < data.DataBuffer.Length; i++)
            {
                // BytesSent rises before the write, so a byte that fails its echo is still
                // counted.
                torlerioCom.BytesSent++;

                torlerioCom.Write(data.DataBuffer, i, 1);
                if (!WaitForByte(data.DataBuffer[i], 5))
                {
                    return false;
                }

                cnt++;

                // A frame ends after 384 counted bytes, twice the 192 size step, while more than
                // 192 remain. Example: size 500 at dest 0x1000 sends a 191 header. After 384 bytes
                // it opens a frame for 192 at 0x10C0, and after 384 more a frame for 116 at
                // 0x1180. With 116 left, no further split happens.
                if (cnt == 384 && ((data_size - 192) > 0) && split)
                {
                    //I,9F,N Setup DP RAM
                    cnt = 0;
                    blockCnt++;
                    double done = ((double)torlerioCom.BytesSent / (double)torlerioCom.TotalBytes) * 100.0;
                    ((TORLERIOComPort)torlerioCom).Log(done.ToString("0.00") + "% done\r\n Loading block " + blockCnt + "...\r\n", torlerioCom.Inverterinfo, Globals.LogType.MESSAGE);
                    this.ReportProgress((int)done, "Flashing");

                    // I,9F,N Switch to new frames
                    if (!SendNewFrame())
                    {
                        return false;
                    }

                    data_size = data_size - 192;
                    //Split if the hex file contains a big chunk... Some hexfiles can be alit bit tricky.. so lets split.
                    data_dest = data_dest + 192;
                    if (data_size > 192)
                        SendNewDestAndSize(data_dest, 192);
                    else
                        SendNewDestAndSize(data_dest, data_size);
                }
            }
            return true;
        }

        /// <summary>
        /// Waits for one byte, removes it from inBuffer and returns it without checking its value,
        /// so the caller does the comparison; throws on timeout.
        /// </summary>
        private void GetByte(ref byte b, double delay)
        {
            PerformanceCounter pc = new PerformanceCounter();
            double t = 0;
            while ((t < delay) && (inBuffer.Count == 0))
            {
                System.Threading.Thread.Sleep(0);
                t += pc.UpdateDeltaTime();
                CheckForData(torlerioCom);
            }

            if ((t >= delay) && (inBuffer.Count == 0))
            {
                ((TORLERIOComPort)torlerioCom).Log("Time out sending.. Check if COM settings are correct.", torlerioCom.Inverterinfo, Globals.LogType.WARNING);
                throw new Exception("Time out sending.. Check if COM settings are correct.");
            }
            b = inBuffer[0];
            inBuffer.RemoveAt(0);
        }
    }
}
