/*
 * Drives one serial port that talks to an inverter in TORLERIO serial, Modbus RTU or Modbus ASCII
 * framing, opening it with given line settings and pulsing RTS/DTR for hardware resets. Most
 * public transactions (parameter reads, monitoring, mode changes, commands, parameter writes)
 * first take the shared _lockObj, then call private helpers that build a protocol master over
 * StreamResource and read or write ParameterNode values. Because Monitor locks are reentrant,
 * helpers that call back into locked public methods on the same thread do not deadlock. Every byte
 * read or written through this class's own helpers is also posted to the event bus as an
 * RxTxEvent, and log text goes out through LogEvent. The read and write loops update status,
 * bytessent and totalbytes, which StatusText turns into a progress line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalroRio;
using DorteVik;
using ZenvoRia;
using Modbus;
using IntelHex;
using TORLERIOCommon;

namespace WelreLor
{
   public class TORLERIOComPort : BaseNode, IWelreLor, INode
   {
      /// <summary>
      /// The single port instance shared by every operation; the Connect methods create it or
      /// retune it in place, and OpenCOMPort opens it.
      /// </summary>
      protected System.IO.Ports.SerialPort ComPort;
      /// <summary>
      /// Outcome of the latest operation; set to COMMUNICATING when work starts and to DONE or
      /// ERROR when it ends, and read by StatusText.
      /// </summary>
      protected ComStatus status;
      /// <summary>
      /// Milliseconds a transaction waits for _lockObj before giving up; 10 s.
      /// </summary>
      private const int LOCKTIMEOUT = 10000;
      /// <summary>
      /// Master kept between setparameter calls so WriteParameterNoOpenClose can write without
      /// creating a new one.
      /// </summary>
      private DorteVik.ISerialMaster _master;
      #region BaseNode
      public virtual bool IsOpen { get { if (ComPort == null) { return false; } return ComPort.IsOpen; } }
      public virtual string NodeName { get { return Name; } }
      public bool MonitorStatus { get; set; }
      public ComStatus Status { get { return status; } set { status = value; } }
      /// <summary>
      /// Progress is shown only while work is under way: DONE, ERROR, UNUSED and MONITORING states
      /// show just the name and state. For example bytessent 5 and totalbytes 20 give "COM3 -
      /// COMMUNICATING 25.00% done".
      /// </summary>
      public string StatusText
      {
         get
         {
            string s = Name + " - " + status.ToString();
            if (status != ComStatus.DONE && status != ComStatus.ERROR && status != ComStatus.UNUSED && status != ComStatus.MONITORING)
            {
               s += " " + ((double)bytessent / (double)totalbytes * 100.0).ToString("0.00") + "% done";
            }
            return s;
         }
      }
      /// <summary>
      /// Builds a label such as "COM3 (9600 baud 8d None One stop MODBUS_RTU)" from the inverter's
      /// configured settings, whatever the port currently uses.
      /// </summary>
      public string Description(IInverterInfo info)
      {
         return Name +
            " (" + info.ComBaudRate.ToString() + " baud " +
            info.ComDataBits.ToString() + "d " +
            info.ComParity.ToString() + " " +
            info.ComStopBits.ToString() + " stop " +
            info.Protocol.ToString() + ")";
      }
      /// <summary>
      /// Same label from the port's live settings; no protocol part, since a SerialPort carries
      /// none.
      /// </summary>
      public string Description(System.IO.Ports.SerialPort info)
      {
         return Name +
            " (" + info.BaudRate.ToString() + " baud " +
            info.DataBits.ToString() + "d " +
            info.Parity.ToString() + " " +
            info.StopBits.ToString() + " stop )";
      }
      #endregion
      public int WorkersRunning { get; set; }
      /// <summary>
      /// Bytes collected by CheckForData and consumed by WaitForBytes when it checks
      /// acknowledgements; ClearCom and any WaitForBytes failure empty it.
      /// </summary>
      protected List<byte> inBuffer = new List<byte>();
      protected List<HexData> TIFirmware = null;
      /// <summary>
      /// Progress counters: totalbytes is the number of parameters in the current batch and
      /// bytessent the number handled so far, not byte counts.
      /// </summary>
      public int bytessent = 0;
      public int totalbytes = 0;
      /// <summary>
      /// Guards every request/response exchange on the port so transactions from different threads
      /// never interleave.
      /// </summary>
      private readonly Object _lockObj = new Object();
      /// <summary>
      /// Set after a failed open so repeated failures are logged once; reset by the next successful
      /// open.
      /// </summary>
      private bool openErrored = false;
      /// <summary>
      /// Set to true by ReadParameters when the error log has more entries than at the previous
      /// read; this class never sets it back to false.
      /// </summary>
      public bool ErrorLogHasUpdated = false;
      /// <summary>
      /// Number of error-log entries counted by the previous ReadParameters call.
      /// </summary>
      private int errorLogCount = 0;
      #region Constructor
      /// <summary>
      /// The base receives no parent; the port itself is not created until a Connect method runs.
      /// </summary>
      public TORLERIOComPort(string name)
         : base(null)
      {
         Name = name;
         ClearLog();
         status = ComStatus.UNUSED;
      }
      #endregion
      /// <summary>
      /// Opens the port at 38400 8N1, raises RTS and DTR, then after 200 ms drops DTR and after
      /// another 200 ms drops RTS; the using block closes the port when the pulse ends.
      /// </summary>
      public void HardwareCopReset()
      {
         // The previous instance is closed first so the new one can open the same port name.
         ComPort?.Close();
         using (ComPort = new System.IO.Ports.SerialPort(this.Name, 38400, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One))
         {
            try
            {
                if (ComPort.IsOpen)
                {
                    ComPort.Close();
                    while (ComPort.IsOpen)
                    {
                        System.Threading.Thread.Sleep(50);
                    }
                }
               ComPort.Open();
               ComPort.RtsEnable = true;
               ComPort.DtrEnable = true;
               System.Threading.Thread.Sleep(200);
               ComPort.DtrEnable = false;
               System.Threading.Thread.Sleep(200);
               ComPort.RtsEnable = false;
            }
            finally
            {
            }
         }
      }
      /// <summary>
      /// Same pulse as HardwareCopReset but RTS is released before DTR, so the two resets differ
      /// only in the order the lines fall.
      /// </summary>
      public void HardwareReset()
      {
         ComPort?.Close();
         using (ComPort = new System.IO.Ports.SerialPort(this.Name, 38400, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One))
         {
            try
            {
               // Opened first, so the line changes reach the device.
               ComPort.Open();
               ComPort.RtsEnable = true;
               ComPort.DtrEnable = true;
               System.Threading.Thread.Sleep(200);
               ComPort.RtsEnable = false;
               System.Threading.Thread.Sleep(200);
               ComPort.DtrEnable = false;
            }
            finally
            {
            }
         }
      }
      #region Public methods
    
      /// <summary>
      /// Fixed 38400 8N1 settings; Inverterinfo is left unchanged, so the log line describes the
      /// port itself rather than the inverter settings.
      /// </summary>
      public virtual void ConnectForDspFlash()
      {
         if (IsOpen)
         {
            Close();
         }
         if (Globals.LogClearBeforeStart) ClearLog();
         if (ComPort == null)
            ComPort = new System.IO.Ports.SerialPort(this.Name, 38400, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
         else
         {
            ComPort.BaudRate = 38400;
            ComPort.Parity = System.IO.Ports.Parity.None;
            ComPort.DataBits = 8;
            ComPort.StopBits = System.IO.Ports.StopBits.One;
         }
         Log("Connecting: " + Description(ComPort), Inverterinfo, Globals.LogType.MESSAGE);
         OpenCOMPort();
      }

      /// <summary>
      /// Replaces Inverterinfo with a new BasicInverterInfo that keeps the old protocol and
      /// inverter ID but uses the given baud rate and 8N1; Inverterinfo must already be set, since
      /// its Protocol and InverterID are read.
      /// </summary>
      public virtual void ConnectForCoPFlash(int  baudrate)
      {
         if (IsOpen)
         {
             Close();
         }
         BasicInverterInfo  info = new BasicInverterInfo()
         {
            ComBaudRate = baudrate,
            ComParity = System.IO.Ports.Parity.None,
            ComDataBits = 8,
            ComStopBits = System.IO.Ports.StopBits.One,
            Protocol = Inverterinfo.Protocol,
            InverterID = Inverterinfo.InverterID
         };
         Inverterinfo = info;

         // Close may return before the driver reports the port closed, so this waits until it does
         // before the port is reconfigured.
         while (ComPort!=null && ComPort.IsOpen)
         {
            System.Threading.Thread.Sleep(50);
         }

         if (Globals.LogClearBeforeStart) ClearLog();

         if (ComPort == null)
         {
             ComPort = new System.IO.Ports.SerialPort(this.Name, baudrate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One); 
         }

         else
         {
             ComPort.Parity = System.IO.Ports.Parity.None;
             ComPort.DataBits = 8;
             ComPort.BaudRate = baudrate;
             ComPort.StopBits = System.IO.Ports.StopBits.One;
         }
         Log("Connecting: " + Description(Inverterinfo), Inverterinfo, Globals.LogType.MESSAGE);
         OpenCOMPort();
      }
      /// <summary>
      /// Only stores info and applies its line settings; the port is not opened here, so
      /// OpenCOMPort must still be called before any transaction.
      /// </summary>
      public virtual void ConnectForReading(IInverterInfo info)
      {
         Inverterinfo = info;
         if (Globals.LogClearBeforeStart) ClearLog();

         if (ComPort == null)
         {
            ComPort = new System.IO.Ports.SerialPort(this.Name, info.ComBaudRate, info.ComParity, info.ComDataBits, info.ComStopBits);
            Log("Connecting: " + Description(info), info, Globals.LogType.MESSAGE);
         }
         else
         {
            // Settings are reapplied and logged only when one of the four differs, so repeated
            // calls with the same info stay silent.
            if (ComPort.BaudRate != info.ComBaudRate ||
                ComPort.Parity != info.ComParity ||
                ComPort.DataBits != info.ComDataBits||
                ComPort.StopBits != info.ComStopBits)
            {
               ComPort.BaudRate = info.ComBaudRate;
               ComPort.Parity = info.ComParity;
               ComPort.DataBits = info.ComDataBits;
               ComPort.StopBits = info.ComStopBits;
                  Inverterinfo.InverterID = info.InverterID;
               Log("Connecting: " + Description(info), info, Globals.LogType.MESSAGE);
            }
         }
      }

      /// <summary>
      /// A port not yet created counts as not different, so a caller gets false before any Connect
      /// method has run.
      /// </summary>
      public bool IsSettingsDifferent(IInverterInfo info)
      {
         if (ComPort == null) return false;

         if (ComPort.BaudRate != info.ComBaudRate ||
                ComPort.Parity != info.ComParity ||
                ComPort.DataBits != info.ComDataBits ||
                ComPort.StopBits != info.ComStopBits)
         {
            return true;
         }
         return false;
      }
      /// <summary>
      /// Pending input is drained before closing, and status becomes DONE even when the port was
      /// already closed.
      /// </summary>
      public virtual void Close()
      {
         ClearCom();
         status = ComStatus.DONE;
         if (ComPort.IsOpen)
         {
             ComPort.Close();
            Log("Port closed", Inverterinfo, Globals.LogType.MESSAGE);
         }
      }

      /// <summary>
      /// Sequence: close if open, wait for the close to take effect, pause 250 ms, open, raise RTS
      /// and DTR, wait 200 ms, then discard whatever arrived while the lines settled. A failure
      /// sets status to ERROR instead of throwing, and logError only controls whether the first
      /// failure is logged.
      /// </summary>
      public virtual void OpenCOMPort(bool logError=true)
      {
         if (ComPort.IsOpen)
         {
            Close();
         }
         while (ComPort.IsOpen)
         {
            System.Threading.Thread.Sleep(50);
         }
         try
         {
            System.Threading.Thread.Sleep(250);
            ComPort.Open();
            try { // a pseudo-terminal has no RTS/DTR lines
             ComPort.RtsEnable = true;
            ComPort.DtrEnable = true;
            } catch (System.IO.IOException) { }
            System.Threading.Thread.Sleep(200);
            ClearCom();
            Log("Port opened", Inverterinfo, Globals.LogType.MESSAGE);
            openErrored = false;
         }
         catch (Exception e)
         {
            if (ComPort.IsOpen)
            {
               Close();
            }
            status = ComStatus.ERROR;
            // Only the first failure in a run of failed opens is logged, so polling callers do not
            // flood the log.
            if (!openErrored)
            {
               if (logError)
               {
                  Log("Port failed to open | "+e.Message, Inverterinfo, Globals.LogType.ERROR);
                  Log(e.Message, null, Globals.LogType.EXCEPTION);
               }
            }
            openErrored = true;
         }
      }
      /// <summary>
      /// Non-blocking: copies only the bytes already waiting in the driver into target, posting
      /// them as received traffic first; nothing is added when none are waiting.
      /// </summary>
      public virtual void ReadBuffer(List<byte> target)
      {
         if (ComPort.BytesToRead > 0)
         {            
            byte[] buf=new byte[ComPort.BytesToRead];
            ComPort.Read(buf, 0, buf.Length);
            TORLERIOCommon.EventBus.Instance.PostEvent(new TORLERIOCommon.Events.RxTxEvent(TORLERIOCommon.Events.RxTxEvent.TransmitType.Received, buf));
            for(int i=0; i < buf.Length; i++)
            {
               target.Add(buf[i]);
            }
         }
      }
      public virtual void Write(byte[] data, int start, int length)
      {
        // The posted event holds a copy of just the [start, start+length) slice, taken before the
        // bytes go to the port.
        TORLERIOCommon.EventBus.Instance.PostEvent(new TORLERIOCommon.Events.RxTxEvent(TORLERIOCommon.Events.RxTxEvent.TransmitType.Sent, new ArraySegment<byte>(data, start, length).ToArray()));
        ComPort.Write(data, start, length);
      }
      #endregion      
      #region Private methods
      public override string ToString()
      {
         return StatusText;         
      }
      /// <summary>
      /// Same non-blocking drain as ReadBuffer, but into inBuffer; WaitForBytes calls it in its
      /// polling loop.
      /// </summary>
      protected virtual void CheckForData()
      {
        if (ComPort.BytesToRead > 0)
        {
            byte[] buf = new byte[ComPort.BytesToRead];
            ComPort.Read(buf, 0, buf.Length);
            TORLERIOCommon.EventBus.Instance.PostEvent(new TORLERIOCommon.Events.RxTxEvent(TORLERIOCommon.Events.RxTxEvent.TransmitType.Received, buf));
            for (int i = 0; i < buf.Length; i++)
            {               
               inBuffer.Add(buf[i]);
            }
         }
      }
      /// <summary>
      /// Clears inBuffer and discards any bytes waiting in the driver; discarded bytes are still
      /// posted as received so the traffic view stays complete.
      /// </summary>
      public virtual void ClearCom()
      {
         inBuffer.Clear();
         if (ComPort.IsOpen && ComPort.BytesToRead > 0)
         {
            byte[] buf = new byte[ComPort.BytesToRead];
            ComPort.Read(buf, 0, buf.Length);
        	 TORLERIOCommon.EventBus.Instance.PostEvent(new TORLERIOCommon.Events.RxTxEvent(TORLERIOCommon.Events.RxTxEvent.TransmitType.Received, buf));
         }
      }
      /// <summary>
      /// Raises logEvent with empty text and the ClearLog flag set, which handlers read as a
      /// request to clear their log.
      /// </summary>
      public void ClearLog()
      {
         LogEventArgs e = new LogEventArgs("", true, null);
         if (logEvent != null) { logEvent(this, e); }
      }
      #region Commands
      public virtual void Rename(string name)
      {
         return;
      }

      public virtual void ReadParameters(INode  node)
      {
         if (node == null) return;
         // Reads hidden parameters as excluded and error-log entries as included, per the
         // GetParameters arguments.
         ReadParameters(node.GetParameters<ParameterNode>(true,true),node.Inverterinfo,node);
      }

      public virtual void ReadParameters(INode  node, IInverterInfo inverter, bool includeHidden, bool includeErrorLog, bool logEvents=true)
      {
         if (node == null) return;
         // includeHidden is inverted because GetParameters takes an exclude flag.
         List<ParameterNode > parameterlist = node.GetParameters<ParameterNode>(!includeHidden, includeErrorLog);
         ReadParameters(parameterlist, inverter, node, logEvents);
      }

      public virtual void ReadParameters(INode  node, IInverterInfo inverter)
      {
         if (node == null) return;
         ReadParameters(node.GetParameters<ParameterNode>(true, true), inverter, node);
      }

      public virtual void ReadParameters(List<ParameterNode> parameterlist, IInverterInfo inverter, INode node,bool logEvents=true)
      {
         // Every transaction takes _lockObj so request/response pairs on the shared port never
         // interleave. A busy port blocks the caller for up to LOCKTIMEOUT (10 s). If the lock is
         // not taken the read is silently skipped.
         if (System.Threading.Monitor.TryEnter(_lockObj, LOCKTIMEOUT))
         {
            try
            {
               status = ComStatus.COMMUNICATING;
               totalbytes = parameterlist.Count;
               bytessent = 0;
               bool nodeDataExists = false;
               int count = 0;
               foreach (ParameterNode node1 in parameterlist) 
               {                  
                  // Error-log entries (IDs starting E02 or E04) are counted until an E02 entry
                  // with HighValue 0 has been read; every later log entry gets RealValue 0 and is
                  // not read. Example: E0200, E0400, E0201 (HighValue 0), E0401 reads the first
                  // three, count becomes 3, and E0401 is zeroed. The continue also skips
                  // bytessent, so progress may not reach 100%.
                  if (!string.IsNullOrEmpty(node1.ID) && (node1.ID.Substring(0, 3) == "E02"|| node1.ID.Substring(0, 3) == "E04")) //read log
                  {
                     if (nodeDataExists == true)
                     {
                        node1.RealValue = 0;
                        continue;
                     }
                     else
                     {
                        count++;
                     }
                  }
                  readparameter(node1, inverter, logEvents,false);
                  // On TORLERIO serial a parameter with nextID holds a 32-bit value split over two
                  // IDs: the low 16 bits come from this ID and the high 16 bits from nextID.
                  // Example: low 0x1234 and high 0x0001 give 0x00011234.
                  if (!string.IsNullOrEmpty(node1.nextID) && inverter.Protocol == Protocol.TORLERIO_SERIAL)
                  {
                     ParameterNode node2 = new ParameterNode(node1.nextID, "", "", "", 0, "", false);
                     readparameter(node2, inverter,logEvents,false);
                     node1.Error = node2.Error;
                     node1.Value = (ushort)node1.Value + (node2.Value << 16); //pack value                       
                  }
                  if (!string.IsNullOrEmpty(node1.ID) && node1.ID.Substring(0, 3) == "E02" && node1.HighValue == 0) //read log
                  {
                     // The flag is raised only when this read found more entries than the previous
                     // one.
                     if (count > errorLogCount)
                     {
                        ErrorLogHasUpdated = true;
                     }
                     nodeDataExists = true;
                  }
                  bytessent++;
               }
               // Stored only after the whole list is read, so the next call compares against this
               // read's count.
               errorLogCount = count;
               status = ComStatus.DONE;
            }
            catch (Exception e)
            {
               throw e;
            }
            finally
            {
               System.Threading.Monitor.Exit(_lockObj);
            }
         }
      }

      /// <summary>
      /// Reads only parameters with MonitorEnabled unless forceRead is set. A lockTimeout of 0 or
      /// less means the default 10 s. Errors are logged and status set to ERROR but never rethrown.
      /// If the lock is not taken in time the call does nothing.
      /// </summary>
      public void Monitoring(MonitorNode monitor, int lockTimeout=0, bool forceRead=false)
      {
         bool lockTaken = false;
         if (System.Threading.Monitor.TryEnter(_lockObj, lockTimeout>0?lockTimeout:LOCKTIMEOUT))   //Wait our turn, different transactions must not overlap
         {
            try
            {
               lockTaken = true;
               foreach (ParameterNode node in monitor.Parameters)
               {
                  if (forceRead || node.MonitorEnabled)
                  {
                     readparameter(node, monitor, false, false);
                  }
               }
               status = ComStatus.DONE;
               // The lock is released as soon as the reads finish; lockTaken then stops the
               // finally block from releasing it a second time.
               System.Threading.Monitor.Exit(_lockObj);
               lockTaken = false;

            }
            catch (Exception e)
            {
               status = ComStatus.ERROR;
               Log(e.Message, monitor.Inverterinfo, Globals.LogType.ERROR);
            }
            finally 
            {
               if (lockTaken) System.Threading.Monitor.Exit(_lockObj); 
            }
         }
      }

      // Returns a monitoring status code:
      //  0 - No Problem
      //  1 - Port working, but no/faulty communication with inverter
      //  2 - Port not working
      public int MonitoringStatus(MonitorNode monitor, int state)
      {
         // state carries over between calls: any success resets it to 0, and a failure is
         // classified and logged only when the previous state was 0 and no flash is running, so an
         // ongoing problem is reported once until communication recovers. Reads use forceThrow so
         // any read failure reaches the catch. If the lock is not taken in time, state comes back
         // unchanged.
         bool lockTaken = false;
         try
         {
            if (System.Threading.Monitor.TryEnter(_lockObj, LOCKTIMEOUT))
            {
               lockTaken = true;
               foreach (ParameterNode node in monitor.Parameters)
               {
                  if (node != null)
                  {
                     readparameter(node, monitor, false, true);
                  }
               } // Everything went ok, we have communication
               System.Threading.Monitor.Exit(_lockObj);
               lockTaken = false;
               if (state > 0) { state = 0; }
            }
         }
         catch (Exception ex)
         { // We have problems
            if (state == 0 && !(status == ComStatus.FLASHING))
            {
               status = ComStatus.ERROR;
               // SlaveException or TimeoutException means the port answered the write but the
               // inverter did not respond correctly (1). InvalidOperationException, which
               // SerialPort raises on a closed port, and any other exception map to 2.
               if (ex is SlaveException || ex is TimeoutException)
               {
                  Log(System.Windows.Application.Current.FindResource("LogComFailed")?.ToString() ?? "", Inverterinfo, Globals.LogType.ERROR);
                  state = 1; // Port is working, but we can't talk to inverter
               }
               else if (ex is System.InvalidOperationException)
               {
                  Log(System.Windows.Application.Current.FindResource("LogDisconnected")?.ToString() ?? "", Inverterinfo, Globals.LogType.ERROR);
                  state = 2; // Port closed or not available
               }
               else
               {
                  Log(System.Windows.Application.Current.FindResource("MsgComError")?.ToString() ?? "", Inverterinfo, Globals.LogType.ERROR);
                  state = 2; // We assume port is the issue
               }
               Log(ex.Message, null, Globals.LogType.EXCEPTION);
            }
         }
         if (lockTaken) System.Threading.Monitor.Exit(_lockObj);
         return state;
      }
      /// <summary>
      /// Always passes through STOP before the requested mode. On Modbus, SetMode writes through
      /// SetParameter, which takes _lockObj again on the same thread; the reentrant Monitor allows
      /// that.
      /// </summary>
      public void GoToMode(IInverterInfo inverter, SIProtocol.MODE mode)
      {
         status = ComStatus.COMMUNICATING;
         if (System.Threading.Monitor.TryEnter(_lockObj, LOCKTIMEOUT))
         {
            try
            {               
      	       SetMode(SIProtocol.MODE.STOP,inverter); //stop inverter first to prevent any safety violations
      	       SetMode(mode,inverter);
               status = ComStatus.DONE;
            }
            catch
            {
               status = ComStatus.ERROR;
               throw;
            }
            finally
            {
               System.Threading.Monitor.Exit(_lockObj);
            }
         }
      }

      /// <summary>
      /// The lock held here is also held while sendcommand calls GoToMode and SetParameter, which
      /// lock again on the same thread.
      /// </summary>
      public void SendCommand(Command command, IInverterInfo inverter)
      {
         status = ComStatus.COMMUNICATING;
         if (System.Threading.Monitor.TryEnter(_lockObj, LOCKTIMEOUT))
         {
            try
            {
               sendcommand(command,inverter);
               status = ComStatus.DONE;
            }
            catch
            {
               status = ComStatus.ERROR;
               throw;
            }
            finally
            {
               System.Threading.Monitor.Exit(_lockObj);
            }
         }
      }
      
      /// <summary>
      /// Collects the node's parameters, error log included, sets totalbytes to their count, and
      /// hands them to setparameter; an empty list leaves the port untouched.
      /// </summary>
      public void SetParameter(INode node, IInverterInfo inverter, bool excludeHidden)
      {
         if (System.Threading.Monitor.TryEnter(_lockObj, LOCKTIMEOUT))
         {
            try
            {
               status = ComStatus.COMMUNICATING;
               bytessent = 0;
               List<ParameterNode> parameters = node.GetParameters<ParameterNode>(excludeHidden,true);
               totalbytes = parameters.Count;
               if (parameters.Count > 0)
               {
                  setparameter(parameters, inverter);
               }
               status = ComStatus.DONE;
            }
            catch
            {
               status = ComStatus.ERROR;
               throw;
            }
            finally
            {
               System.Threading.Monitor.Exit(_lockObj);
            }
         }
      }

      /// <summary>
      /// Takes no lock and passes createMaster false, so the master left by the previous
      /// setparameter call is reused when one exists.
      /// </summary>
      public void WriteParameterNoOpenClose(INode node, IInverterInfo inverter)
      {
          status = ComStatus.COMMUNICATING;
          List<ParameterNode> parameters = node.GetParameters<ParameterNode>(true, true);
          if (parameters.Count > 0)
          {
              setparameter(parameters, inverter, false);
          }
          
      }

      /// <summary>
      /// Returns null for any protocol outside the three listed; each call wraps the port in a new
      /// StreamResource.
      /// </summary>
      public ISerialMaster CreateSerialMaster(Protocol protocol)
      {
          ISerialMaster master = null;
          switch (protocol)
          {
              case Protocol.TORLERIO_SERIAL:
                  master = TORLERIOSerialMaster.Create(StreamResource);
                  break;
              case Protocol.MODBUS_RTU:
                  master = ModbusRtuSerialMaster.Create(StreamResource);
                  break;
              case Protocol.MODBUS_ASCII:
                  master = ModbusAsciiSerialMaster.Create(StreamResource);
                  break;
          }
          return master;
      }
      #endregion
      /// <summary>
      /// Always uses the TORLERIO master whatever the configured protocol, and returns the next raw
      /// ID/value pair it reads. Returns null when the lock is not taken within LOCKTIMEOUT.
      /// </summary>
      public ZenvoRia.RawParameter ReadParameterFromBuffer()
      {
         if (System.Threading.Monitor.TryEnter(_lockObj, LOCKTIMEOUT))
         {
            try
            {
                var master = TORLERIOSerialMaster.Create(StreamResource);
               master.Retries = Globals.Retries;
               master.ReadTimeout = Globals.TimeOut;
               var data = master.ReadRawParameter();
               return new RawParameter() { ID = data.Item1, Value = data.Item2 };
            }
            catch
            {
               throw;
            }
            finally
            {
               System.Threading.Monitor.Exit(_lockObj);
            }
         }
         return null;
      }

        /// <summary>
        /// Null or Ignore targets are skipped. Error and Modified are cleared before the read and
        /// Error is set again on failure. A new master is made for each read.
        /// </summary>
        private void readparameter(ParameterNode target, IInverterInfo inverter, bool logEvents, bool forceThrow = false)
        {
            if (target == null) return;
            if (target.Ignore) return;
         // A closed port turns logging off, as does a read of the StatusNoAck parameter.
         if(!IsOpen) logEvents = false; //suppres loging if port is no longer open, we are prob flashing
         if (target.ModbusID == ParameterFunction.StatusNoAck.ModbusId)
         {
            logEvents = false;
         }
         var master = CreateSerialMaster( inverter.Protocol);
            master.Retries = Globals.Retries;
            master.ReadTimeout = Globals.TimeOut;
            try
            {
                target.Error = false;
                target.Modified = false;
                master.ReadParameter(target, inverter.InverterID);
                if(logEvents) Log(LogReadParameter(target, inverter.InverterID) + " ;Data=" + master.LogDataParameter(target)+" (hex)", inverter, Globals.LogType.READWRITE);
            }
            catch (Exception ex)
            {
                status = ComStatus.ERROR;
                target.Error = true;
                if (logEvents) Log(LogReadParameter(target, inverter.InverterID) + " ;FAILED", inverter, Globals.LogType.READWRITEWARNING);
                if (logEvents) Log(ex.Message, null, Globals.LogType.EXCEPTION);
                // The non-short-circuit | evaluates both flags; the exception is rethrown when
                // ContinueOnError is off or forceThrow is set, and otherwise only the node's Error
                // flag records the failure.
                if (!Globals.ContinueOnError | forceThrow)  //continue or throw Exception
                {
                    throw;
                }
            }
        }
      private void SetMode(SIProtocol.MODE mode,IInverterInfo inverter)
      {
         Log("\r\nSetting mode: " + mode.ToString(), inverter,Globals.LogType.MESSAGE);          
        // TORLERIO serial sends a framed mode command and requires the acknowledgement bytes from
        // SIProtocol.Ack to come back within the timeout; WaitForBytes throws on timeout or
        // mismatch.
        switch (inverter.Protocol)
        {
            case Protocol.MODBUS_RTU:
            case Protocol.MODBUS_ASCII:
                // On Modbus the mode is written as a value to holding register 660 instead of as a
                // framed command. SetRealValue is always called with MODBUS_RTU, so the scaling is
                // the same for ASCII.
                var node = new ParameterNode("E0029", "Dummy", "", "", 0, "", false) { ModbusID = 660, ModbusType = ModbusType.UINT16 };
                node.SetRealValue(Protocol.MODBUS_RTU, (byte)mode);
                SetParameter(node, inverter, false);
                break;
            case Protocol.TORLERIO_SERIAL:
                byte[] towrite = SIProtocol.SetMode(mode, (byte)inverter.InverterID);
                Write(towrite, 0, towrite.Length);
                WaitForBytes(SIProtocol.Ack((byte)inverter.InverterID), Globals.TimeOut / 1000.0);  //wait for 2: $00(stx)[OWN ADR]<ACK> $03(ctl)($52 STOP/$43 RUN)
                break;
        }
      }
      /// <summary>
      /// Same send-and-acknowledge exchange as SetMode, for the serial-interface sub-mode; used
      /// only on the TORLERIO serial path.
      /// </summary>
      private void SetSMode(SIProtocol.SMODE smode, IInverterInfo inverter)
      {
         byte[] towrite = SIProtocol.SetSMode(smode, (byte)inverter.InverterID);
         Write(towrite, 0, towrite.Length);
         WaitForBytes(SIProtocol.Ack((byte)inverter.InverterID), Globals.TimeOut / 1000.0);  //wait for 2: $00(stx)[OWN ADR]<ACK> $03(ctl)($53 SMODE)
      }
      /// <summary>
      /// Counts as a one-step job for progress (totalbytes 1). Before the command is written, the
      /// inverter is brought into RUN and, on TORLERIO serial, into CTRL sub-mode. The command is
      /// written to ID E00AD or Modbus register 664.
      /// </summary>
      private void sendcommand(Command command, IInverterInfo inverter)
      {
         bytessent = 0;
         totalbytes = 1;

         ParameterNode modenode = new ParameterNode("E0029", "Dummy", "", "", 0, "", false) { ModbusID = 660, ModbusType = ModbusType.UINT16 };
         ParameterNode smodenode = new ParameterNode("E00AE", "Dummy", "", "", 0, "", true);
         ParameterNode sioerrnode = new ParameterNode("E00AC", "Dummy", "", "", 0, "", true) { ModbusID = ParameterFunction.SioErr.ModbusId, ModbusType = ModbusType.UINT16 };
         ParameterNode commandnode = new ParameterNode("E00AD", "Dummy", "", "", 0, "", false) { ModbusID = 664, ModbusType = ModbusType.UINT16 };
         commandnode.Value = command.value;

         Log("Sending command: " + command.Name + " on invID=" + inverter.InverterID.ToString(), inverter, Globals.LogType.MESSAGE);

         switch (inverter.Protocol)
         {
            case Protocol.MODBUS_RTU:
            case Protocol.MODBUS_ASCII:
               // The command value is scaled through the Modbus RTU rules, which the code also
               // applies for ASCII.
               commandnode.SetRealValue( Protocol.MODBUS_RTU,command.value);
               readparameter(sioerrnode, inverter, true);
               readparameter(modenode, inverter, true);
               // A mode other than RUN goes through GoToMode, so the inverter passes STOP before
               // RUN.
               if (modenode.RealValue != (double)SIProtocol.MODE.RUN) { GoToMode(inverter, SIProtocol.MODE.RUN); }
               SetParameter(commandnode, inverter, false);
               break;
            case Protocol.TORLERIO_SERIAL:
               readparameter(sioerrnode, inverter, true);
               readparameter(modenode, inverter,true);
               // Mode value 0 aborts with an exception, 1 switches to RUN, and 2 goes through STOP
               // then RUN; any other value leaves the mode as it is.
               switch (modenode.Value)
               {
                  case 0:
                     string msg = "Inverter not available for serial interface control (INHIBIT mode). For older firmware versions exiting Ext Mode (by manually pressing stop) may solve the problem.";
                     Log(msg, inverter, Globals.LogType.MESSAGE);
                     throw new Exception(msg);
                  case 1:
                     SetMode(SIProtocol.MODE.RUN, inverter);
                     break;
                  case 2:
                     SetMode(SIProtocol.MODE.STOP, inverter);
                     SetMode(SIProtocol.MODE.RUN, inverter);
                     break;
               }
               readparameter(smodenode, inverter, true);
               // Sub-mode 0 moves straight to CTRL and 1 passes through PROG first; other values
               // are left unchanged. This targets CTRL, while PrepareForWriting targets COMM for
               // parameter writes.
               switch (smodenode.Value)
               {
                  case 0: //PROG
                     SetSMode(SIProtocol.SMODE.CTRL, inverter);
                     break;
                  case 1: //PROG + COMM
                     SetSMode(SIProtocol.SMODE.PROG, inverter);
                     SetSMode(SIProtocol.SMODE.CTRL, inverter);
                     break;
               }
               // A fresh TORLERIO master with a fixed 3000 write timeout sends the command, not
               // the master from CreateSerialMaster.
               ISerialMaster serialmaster = TORLERIOSerialMaster.Create(StreamResource);
               serialmaster.WriteTimeout = 3000;
               serialmaster.WriteParameter(commandnode, inverter.InverterID);
               break;
            default:
               break;
         }
      }
      /// <summary>
      /// Writes each parameter in order and increments bytessent per parameter written. Parameters
      /// are skipped when marked Ignore, when read-only (except ProdDate while hidden parameters
      /// are shown), or when out of range. A failed write of a single parameter is logged and the
      /// loop moves on without counting it.
      /// </summary>
      private void setparameter(List<ParameterNode> parameters, IInverterInfo inverter, bool createMaster=true)
      {
         if (createMaster || _master == null)
         {
             _master = CreateSerialMaster(inverter.Protocol);
             _master.Retries = Globals.Retries;
             _master.WriteTimeout = Globals.TimeOut;
         }
         
         bool logParameters = true;
         try
         {
             // Mode and sub-mode are prepared only when the master is a TORLERIO serial one.
             if(_master is TORLERIOSerialMaster) PrepareForWriting(parameters, inverter);
             foreach (ParameterNode node in parameters)
             {
                if (node.Ignore) continue;
                if(node.ReadOnly)
                {
                   if(node.Function == "ProdDate" && Globals.ShowHiddenParameters)
                   {
                      //override readonly for prodate for debuging
                   }
                   else
                   {
         	          continue;
                   }
                }
                if (!node.IsValueInRange)
                {
         	       Log("\r\nParameter " + node.Name + " has value out of range!.. skipping", inverter, Globals.LogType.READWRITEWARNING);
         	       continue;
                }
                try
                {
                   _master.WriteParameter(node, inverter.InverterID);               
                }
                catch
                {
         	       Log("\r\n" + LogWriteParameter(node, inverter.InverterID) + " ;failed to write", inverter, Globals.LogType.READWRITEWARNING);
         	       Log("Access key might be required for " + node.Name, inverter, Globals.LogType.READWRITEWARNING);
                    continue; //dont save, skip and try to write next parameter
                 }
                 if (logParameters) Log("\r\n" + LogWriteParameter(node, inverter.InverterID) + " ;Data=" + _master.LogDataParameter(node)+" (hex)", inverter, Globals.LogType.READWRITE);
                 // Reverse of the packing in ReadParameters: the high 16 bits are written to
                 // nextID, e.g. 0x00011234 sends 0x0001 to nextID.
                 if (!string.IsNullOrEmpty(node.nextID) && inverter.Protocol == Protocol.TORLERIO_SERIAL)
                 {
                   ParameterNode node2 = new ParameterNode(node.nextID, "", "", "", 0, "", false);
                   node2.Value = (ushort)(node.Value >> 16); //unpack value
                   if (logParameters) Log("\r\n" + LogWriteParameter(node2, inverter.InverterID) + " ;Data=" + _master.LogDataParameter(node2) + " (hex)", inverter, Globals.LogType.READWRITE);
                   _master.WriteParameter(node2, inverter.InverterID);
                   node.Error = node2.Error;
                 }
                 node.Error = false;
                 node.Modified = false;
                 bytessent++;
             }
         }
         catch (Exception ex)
         {
            // Failures outside the per-parameter catch, such as from PrepareForWriting or the
            // nextID write, stop the whole batch and are rethrown unless ContinueOnError is set.
            status = ComStatus.ERROR;
            Log(ex.Message, null, Globals.LogType.EXCEPTION);
            if (!Globals.ContinueOnError) throw;
         }
      }
      public string LogWriteParameter(IParameterNode node, int inverterId)
      {
         // The verb and name are padded to 32 characters so ID columns line up in the log.
         return ("Writing param " + node.Name).PadRight(32) + " ID: " + node.ID + " on SlaveID=" + inverterId.ToString();
      }
      public string LogReadParameter(IParameterNode node, int inverterId)
      {
         return ("Reading param " + node.Name).PadRight(32) + " ID: " + node.ID + " on SlaveID=" + inverterId.ToString();
      }
      /// <summary>
      /// Need to change COM status to CTRL and SMOD to PROG+COMM to be able to write parameters, some parameters self-reset after timeout
      /// </summary>
      /// <param name="parameters"> parameters to be written</param>
      /// <param name="inverter">should point to inverter info where info stored</param>
      private void PrepareForWriting(List <ParameterNode> parameters, IInverterInfo inverter)
      {
         // The mode handling matches sendcommand, and status 0 aborts with an exception. Sub-mode
         // 0 goes to COMM and 1 is kept. Sub-mode 2 goes through PROG and then COMM only when some
         // parameter in the batch lacks the CTRL flag. Any other sub-mode value is left alone.
         if (!(inverter.Protocol == Protocol.TORLERIO_SERIAL)) return;  //only valid for TORLERIO
         ParameterNode modenode = new ParameterNode("E0029", "Dummy", "", "", 0, "",true);
         ParameterNode smodenode = new ParameterNode("E00AE", "Dummy", "", "", 0, "", true);
         ParameterNode sioerrnode = new ParameterNode("E00AC", "Dummy", "", "", 0, "", true);
         readparameter(sioerrnode, inverter, true);
         readparameter(modenode, inverter, true);
         switch (modenode.Value)
         {
            case 0:
               string msg = "Inverter not available for serial interface control (INHIBIT mode). For older firmware versions exiting Ext Mode (by manually pressing stop) may solve the problem.";
               Log(msg, inverter, Globals.LogType.MESSAGE);         
               throw new Exception(msg);
            case 1:
               SetMode(SIProtocol.MODE.RUN, inverter);
               break;
            case 2:
               SetMode(SIProtocol.MODE.STOP, inverter);
               SetMode(SIProtocol.MODE.RUN, inverter);
               break;
         }
         readparameter(smodenode, inverter, true);
         switch (smodenode.Value)
         {
            case 0: //PROG
               SetSMode(SIProtocol.SMODE.COMM, inverter);
               break;
            case 1: //PROG + COMM
               //nothing
               break;
            case 2:  //EEPROM
               bool changeSMOD = false;
               foreach(ParameterNode param in parameters)
               {

                  if (!param.CTRL) changeSMOD = true;
               }
               if(changeSMOD)
               {
                  Log("\r\nSetting SMODE to PROG due to parameter requirement", inverter, Globals.LogType.MESSAGE);
                  SetSMode(SIProtocol.SMODE.PROG, inverter);
                  SetSMode(SIProtocol.SMODE.COMM, inverter);
               }
               break;
         }

      }
      /// <summary>
      /// Polls CheckForData, yielding with Sleep(0), until inBuffer holds at least b.Length bytes
      /// or the delay summed from UpdateDeltaTime runs out. Expected bytes must match the start of
      /// inBuffer exactly. Only the matched prefix is removed, so any extra bytes stay for later
      /// reads.
      /// </summary>
      private void WaitForBytes(byte[] b, double delay)
      {
         PerformanceCounter performanceCounter = new PerformanceCounter();
         double timecount = 0;
         while (timecount < delay && inBuffer.Count < b.Length)
         {
            System.Threading.Thread.Sleep(0);
            timecount += performanceCounter.UpdateDeltaTime();
            CheckForData();
         }
         // On timeout the partial reply is discarded so it cannot be mistaken for the next
         // acknowledgement.
         if (timecount >= delay)
         {
            inBuffer.Clear();
            throw new Exception("Timeout waiting. Check to see if COM settings are correct.");
         }
         for (int i = 0; i<inBuffer.Count && i < b.Length; i++)
         {
            if (inBuffer[i] != b[i])
            {
               string message = "Transmission error got: " + inBuffer[i].ToString();
               message += "\r\nShould be:" + b[i].ToString();
               inBuffer.Clear();
               throw new Exception(message);
            }
         }
         inBuffer.RemoveRange(0, b.Length);
      }
      #endregion
      #region Log events
      event EventHandler logEvent;
      /// <summary>
      /// CR and LF are stripped, so the "\r\n" prefixes callers add never reach handlers. Handlers
      /// run synchronously on the calling thread, inside any lock that caller holds.
      /// </summary>
      public void Log(string text, IInverterInfo inverter = null, Globals.LogType logType = Globals.LogType.MESSAGE)
      {
         string s = text.Replace("\n", "").Replace("\r", "");
         LogEventArgs e = new LogEventArgs(s, inverter);
         e.logType = logType;
         if (logEvent != null) { logEvent(this, e); }
      }
      
      /// <summary>
      /// Exposes the delegate field itself, so assigning replaces all current subscribers instead
      /// of adding one.
      /// </summary>
      public EventHandler LogEvent
      {
         get { return logEvent; }
         set { logEvent = value; }
      }

      #endregion

      #region Properties
      public int TotalBytes { get { return totalbytes; } set { totalbytes = value; } }
      public int BytesSent { get { return bytessent; } set { bytessent = value; } }
      public System.IO.Ports.SerialPort SerialPort { get { return ComPort; } set { ComPort = value; } }
      /// <summary>
      /// The line the protocol masters talk over; a gateway connection has no serial port.
      /// </summary>
      public virtual Modbus.IO.IStreamResource StreamResource { get { return new Modbus.IO.SerialPortAdapter(ComPort); } }
      #endregion


      #region plus,unused interface methods
      public override bool Valid { get { return true; } }
      public override int ImageIndex { get { return 3; } }
      public override int SelectedImageIndex { get { return 3; } }
      public override INode Parent { get; set; }
      public override INode RootNode { get { return null; } }
      /// <summary>
      /// The port node holds no parameters, so both lists come back empty and a port passed to
      /// ReadParameters reads nothing.
      /// </summary>
      public override List<T> GetParameters<T>(bool excludeHidden, bool includeErrorLog) { return new List<T>(); }
      public override List<T> GetAllParameters<T>() { return new List<T>(); }

      public override System.Collections.Generic.List<T> GetParameters<T>(int modbusID)
      {
          throw new NotSupportedException();
      }

      public override bool Supported(Protocol protocol) { return false; }
      public override double GetRealValue(Protocol protocol) {return 0;}
      public override void SetRealValue(Protocol protocol, double value){}

      #endregion
      #region additional classes
      /// <summary>
      /// Str holds the log text; when ClearLog is true the handler is asked to clear its log rather
      /// than append.
      /// </summary>
      public class LogEventArgs : EventArgs
      {
         public IInverterInfo Inverter;
         public System.Text.StringBuilder Str;
         public bool ClearLog = false;
         public Globals.LogType logType = Globals.LogType.MESSAGE;
         public LogEventArgs(System.Text.StringBuilder str, IInverterInfo inverter) { Str = str; Inverter = inverter; }
         public LogEventArgs(System.Text.StringBuilder str, bool clearLog, IInverterInfo inverter) { Str = str; ClearLog = clearLog; Inverter = inverter; }
         public LogEventArgs(string str, IInverterInfo inverter) { Str = new System.Text.StringBuilder(); Str.Append(str); Inverter = inverter; }
         public LogEventArgs(string str, IInverterInfo inverter, Globals.LogType logType) { Str = new System.Text.StringBuilder(); Str.Append(str); Inverter = inverter; this.logType = logType; }
         public LogEventArgs(string str, bool clearLog, IInverterInfo inverter) { Str = new System.Text.StringBuilder(); Str.Append(str); ClearLog = clearLog; Inverter = inverter; }
      }
      #endregion
   }
}
