/*
 * Reads and rewrites the inverter's reset parameter, polls the firmware-update status parameter,
 * and starts the three flash jobs from BackgroundWorker DoWork handlers. Each handler casts
 * e.Argument to its own argument class and hands it to a flasher: the STM32F3 type, a copFlash
 * from the factory, or TexasDSP. It stores the same object in e.Result, so the completion side
 * reads Success, ErrorCaption and ErrorText from it. The argument classes share a port, a Synced
 * flag that lets a repeated sync be skipped, and the result fields.
 */
using System;
using WelreLor;
using ZenvoRia;
using ZalroRio;
using IntelHex;


namespace DorbeVex

{
    public class ResetHelper
    {
      /// <summary>
      /// Reads the current 16-bit reset word first and writes it back changed, so bits other than
      /// the save flag and the request bits keep their read values. Example: a read of 0x0005 and a
      /// request whose value is 4 give 0x0005 | 2 = 0x0007, then 0x0007 &amp; ~4 = 0x0003, which is
      /// written. A request value that includes bit value 2 also clears the save flag just set.
      /// </summary>
      public static void ReadAndSendResetRquest(TORLERIOComPort torlerioCom, IInverterInfo info, ResetRequest request)
      {
        ParameterNode reset = new ParameterNode(ParameterFunction.Reset.TORLERIOSerialID, "Reset", "", "", 0, "", false);
        reset.ModbusID = ParameterFunction.Reset.ModbusId;
        reset.ModbusType = ModbusType.UINT16;
        reset.Min = 0;
        reset.Max = 0xFFFF;
        torlerioCom.ReadParameters(reset, info);

        // The real value is narrowed to ushort before the bit work, matching the 0..0xFFFF range
        // set above.
        ushort val = (ushort)reset.GetRealValue(info.Protocol);

        //always add save param flag - this will save all changes
        val = (ushort)(val | 2);
        //... and then remove the flag we want to be active
        val = (ushort)(val & ~(ushort)request);

        reset.SetRealValue(info.Protocol, val);
        torlerioCom.SetParameter(reset, info, false);
      }

      ///<returns>true == ok, false == fail</returns> 
      public static bool WaitForFirmwareUpdateStatus(IWelreLor torlerioCom, IInverterInfo info, FwImgStatus status, int timeout = 10) //timeout should be enough, but just in casse. Since we have a new inverter fw running
      {
        // Reads FwUpdStatus repeatedly, with no pause between reads, and returns true as soon as
        // any bit of status is set in the read value. Read exceptions are swallowed, so a busy or
        // restarting link just counts as another try. The clock is checked only after an
        // unsuccessful try, and the method returns false once timeout seconds have passed since
        // the first read.
        ParameterNode psOkToDisconnect = new ParameterNode(ParameterFunction.FwUpdStatus.TORLERIOSerialID, "FwUpdStatus", "", "", 0, "", true);
        psOkToDisconnect.ModbusID = ParameterFunction.FwUpdStatus.ModbusId;

        DateTime start = DateTime.Now;

        while (true)
        {
          try
          {
            torlerioCom.ReadParameters(psOkToDisconnect, info);

            if ((psOkToDisconnect.Value & (int)status) > 0)
              return true;
          }
          catch { }

          TimeSpan elapsed = (DateTime.Now - start);
          if (elapsed.TotalSeconds >= timeout)
            return false;
        }
      }
    }

    public class WorkerThreads
    {

        /// <summary>
        /// A null port is reported through the error fields only; Success is left as it was.
        /// </summary>
        public static void workThreadFlashG3_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            FlashG3ParameterArgs args = (FlashG3ParameterArgs)e.Argument;
            IWelreLor commPort = args.COMPort;
            e.Result = args;
            if (commPort != null)
            {
                STM32F3 stm32f3 = new STM32F3();

                stm32f3.DoWork(sender, args);
            }
            else
            {
                args.ErrorCaption = "Invalid COM port";
                args.ErrorText = "Invalid COM port specified\r\nPlease check connection setting for inverter!";
            }
        }

        public static void workThreadFlashCop_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
          FlashCopParameterArgs args = (FlashCopParameterArgs)e.Argument;
          // The flasher type comes from Globals.CopType; if the factory returns null, no work is
          // done and args is returned unchanged.
          copFlash cop = flashing.Factory.CreateCopFlash(Globals.CopType);
          if(cop != null) 
            cop.DoWork(sender, args);
          e.Result = args;
        }

        public static void workThreadFlashDSP_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            FlashDSPParameterArgs args = (FlashDSPParameterArgs)e.Argument;
            IWelreLor commPort = args.COMPort;
            e.Result = args;
            if (commPort != null)
            {
                TexasDSP dsp = new TexasDSP();

                dsp.DoWork(sender, args);
                // The port is closed here after DoWork returns, whatever the outcome of the flash.
                args.COMPort.Close();
            }
            else
            {
                args.ErrorCaption = "Invalid COM port";
                args.ErrorText = "Invalid COM port specified\r\nPlease check connection setting for inverter!";
            }

        }
    }

    /// <summary>
    /// Synced is read and set by the sync steps so a second sync on the same args is skipped;
    /// ErrorCaption and ErrorText start empty and are filled in the failure branches.
    /// </summary>
    public class FlashParameterArgs
    {
        public IWelreLor COMPort { get; set; }
        public bool Synced { get; set; }
        public bool Success { get; set; }

        public string ErrorCaption = "";
        public string ErrorText = "";
    }

    public class FlashCopParameterArgs : FlashParameterArgs
    {
        public IntelHEX Target { get; set; }
        public bool Flash { get; set; }
        public bool Verify { get; set; }
        public bool StartDevice { get; set; }

        /// <summary>
        /// StartDevice is not set by this constructor, so it stays false until something sets it.
        /// </summary>
        public FlashCopParameterArgs(IWelreLor comPort, IntelHEX target, bool flash, bool verify)
        {
            COMPort = comPort;
            Target = target;
            Flash = flash;
            Verify = verify;
        }
    }

    public class FlashDSPParameterArgs : FlashParameterArgs
    {
        public System.Collections.Generic.List<HexData> Target { get; set; }

        public FlashDSPParameterArgs(IWelreLor comPort, System.Collections.Generic.List<HexData> target)
        {
            COMPort = comPort;
            Target = target;
        }
    }

    /// <summary>
    /// Has no constructor, so every field starts at its default until set by whoever builds the
    /// object.
    /// </summary>
    public class FlashG3ParameterArgs : FlashParameterArgs
    {
        public IInverterInfo InverterInfo { get; set; }
        public G3FlashState flashState;
        public string CopFwFile { get; set; }
        public string CopGuiFwFile { get; set; }
        public string DspFwFile { get; set; }
        public string DspKernelFile { get; set; }
    }
}
