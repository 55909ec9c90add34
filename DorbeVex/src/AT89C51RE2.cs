using System;
using System.Collections.Generic;
using System.Linq;
using WelreLor;
using IntelHex;

namespace DorbeVex
{
    /// <summary>
    /// Serial-bootloader driver for this chip. Flash runs PreFlash (sync, read ids, erase, blank
    /// check), then DoFlash, then PostFlash. Every command is an Intel HEX record sent as text.
    /// </summary>
    public class AT89C51RE2: copFlash
    {
        //Data for device:
        private byte Boot_id1 = 0;
        private byte Boot_id2 = 0;
        private byte Boot_rev = 0;

        private byte Family_code = 0;
        private byte FCB = 0;

        private byte HSB = 0;
        private byte Manuf_code = 0;

        private byte Product_name = 0;
        private byte Product_rev = 0;

        /// <summary>
        /// Seconds to wait for the reply to the record that comes before an erase or blank check. A
        /// subclass can override it for a slower part.
        /// </summary>
        protected virtual double EraseCommandTimeout { get { return 2.0; } }
        /// <summary>
        /// Seconds to wait for the reply to the erase and blank-check records themselves. These
        /// take longer than an ordinary record.
        /// </summary>
        protected virtual double EraseTimeout { get { return 10.0; } }


        public AT89C51RE2()
        {
            this.Name = "Atmel AT89C51RE2";
        }

        /// <summary>
        /// Read the file and write data to intialized divice:
        /// 1 - Split data to blocks of 128 bytes with address
        /// 2 - Format data and send
        /// </summary>
        protected override void DoFlash(FlashCopParameterArgs e)
        {
            e.COMPort.Status = ComStatus.FLASHING;
            // Index of the last 128-byte block, also used as the progress denominator. Example:
            // 300 bytes gives ceil(2.34) - 1 = 2, so blocks 0, 1 and 2. Exactly 128 bytes gives 0,
            // so the progress division below keeps its divisor at 1 or more.
            int maxAddr = (int)Math.Ceiling(e.Target.RawData.Count / 128.0) - 1;
            e.COMPort.TotalBytes = maxAddr;

            for (int addr = 0; addr < e.Target.RawData.Count; addr += 128)
            {
                (e.COMPort as TORLERIOComPort).Log("Flashing block " + addr.ToString("X").PadLeft(5, '0'), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
                // Sends a page switch whenever the block crosses a 64 KB boundary. At addr 0, (0 -
                // 128) >> 16 is -1, so the page-0 pointer is always set first. Only pages 0 and 1
                // produce a record; a higher page makes SetPageAddrCommand return an empty string.
                if (addr >> 16 != (addr - 128) >> 16)
                {
                    string page = SetPageAddrCommand((byte)(addr >> 16));
                    Send(page, ".xx", 5.0);
                }
                // WriteCommand puts only the low 16 bits of the address in the record. That is why
                // the page record above must reach the device first.
                string command = WriteCommand(e.Target.RawData, addr, addr + 128);
                Send(command, ".xx", 5.0);
                // Counts blocks sent, not bytes, to match TotalBytes set above.
                e.COMPort.BytesSent = addr / 128;

                ReportProgress((int)(((double)addr / 128.0) / ((double)Math.Max(maxAddr, 1)) * 100.0), "Flashing");
            }
        }

        /// <summary>
        /// Read the file and verify data on the inverter
        /// </summary>
        protected override void DoVerify(FlashCopParameterArgs e)
        {
            e.COMPort.Status = ComStatus.VERIFYING;
            // Verify works in 1 KB blocks, so its block count differs from the one used for
            // flashing.
            int maxAddr = (int)Math.Ceiling(e.Target.RawData.Count / 1024.0) - 1;
            e.COMPort.TotalBytes = maxAddr;

            for (int addr = 0; addr < e.Target.RawData.Count; addr += 0x400)
            {
                (e.COMPort as TORLERIOComPort).Log("\r\nVerifying block " + addr.ToString("X").PadLeft(5, '0') + " to " + (addr + 0x3ff).ToString("X").PadLeft(5, '0'), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
                // Same page-switch rule as in DoFlash, using a 0x400 step.
                if (addr >> 16 != (addr - 0x400) >> 16)
                {
                    string page = this.SetPageAddrCommand((byte)(addr >> 16));
                    this.Send(page, ".xx", 5.0);
                }
                // The expected reply is built from the file data, so any byte on the device that
                // differs makes Send throw. A 1 KB read gets a 10 s timeout.
                this.Send(this.VerifyCommand(e.Target.RawData, addr, addr + 0x400), this.VerifyResponse(e.Target.RawData, addr, addr + 0x400), 10.0);
                e.COMPort.BytesSent = addr / 1024;

                ReportProgress((int)(((double)addr / 1024.0) / ((double)Math.Max(maxAddr, 1)) * 100.0), "Verifying");
            }
        }

        /// <summary>
        /// Vaidate the command and check for response
        /// 1 - Baudrate Syncronization
        /// 2 - Check Manufacturer code
        /// 3 - Check Family code
        /// 4 - Check product name code
        /// 5 - Check product revision code
        /// 6 - Check page address pointer
        /// 7 - Checl first boot id
        /// 8 - Checl second boot id
        /// 9 - Checl boot revision code
        /// 10 - Set page address pointer
        /// 11 - Check FCB
        /// </summary>
        private void Initialize(FlashCopParameterArgs e)
        {
            // TotalBytes of 1 and BytesSent of 0 show an empty progress bar while the signature
            // bytes are read.
            e.COMPort.TotalBytes = 0x01;
            e.COMPort.BytesSent = 0x00;

            //Baud rate syncronization:
            Sync(e);

            // Each record before a read selects a memory space. Every read then returns one byte
            // through the "oo" nibbles of its mask.
            Send(":020000040600F4", ".xx", 1.0); 
            Send(":05000004003000300097", "xx0030=ooxx", 1.0, ref Manuf_code);
            Send(":05000004003100310095", "xx0031=ooxx", 1.0, ref Family_code);
            Send(":05000004006000600037", "xx0060=ooxx", 1.0, ref Product_name);
            Send(":05000004006100610035", "xx0061=ooxx", 1.0, ref Product_rev);
            Send(":020000040300F7", ".xx", 1.0); 
            Send(":050000040001000100F5", "xx0001=ooxx", 1.0, ref Boot_id1);
            Send(":050000040002000200F3", "xx0002=ooxx", 1.0, ref Boot_id2);
            Send(":050000040000000000F7", "xx0000=ooxx", 1.0, ref Boot_rev);
            Send(":020000040800F2", ".xx", 1.0);
            Send(":050000040000000000F7", "xx0000=ooxx", 1.0, ref FCB);
            Send(":020000040700F3", ".xx", 1.0); 
            Send(":050000040000000000F7", "xx0000=ooxx", 1.0, ref HSB);
            // Restores space 0 so that the erase and write records that follow act on code memory.
            Send(":020000040000FA", ".xx", 1.0);  

            (e.COMPort as TORLERIOComPort).Log("Signature bytes: " + Manuf_code.ToString("X").PadLeft(2, '0') + Family_code.ToString("X").PadLeft(2, '0') + Product_name.ToString("X").PadLeft(2, '0') + Product_rev.ToString("X").PadLeft(2, '0'), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
            (e.COMPort as TORLERIOComPort).Log("Device boot ids: " + Boot_id1.ToString("X").PadLeft(2, '0') + Boot_id2.ToString("X").PadLeft(2, '0'), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
            (e.COMPort as TORLERIOComPort).Log("Bootloader ver.: " + Boot_rev.ToString("X").PadLeft(2, '0'), (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
        }

        /// <summary>
        /// 1 - Set crystall type
        /// 2 - Set device boot vector to execute after a power on reset
        /// </summary>
        protected override void PostFlash(FlashCopParameterArgs e)
        {
            (e.COMPort as TORLERIOComPort).Log("Setting FCB to 0x87 (X1 mode, 111 boot vector)", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
            // Selects the FCB space, then writes the byte 0x87 as the log line above states. This
            // runs only after DoFlash has succeeded.
            Send(":020000040800F2", ".xx", 1.0);
            Send(":010000008778", ".xx", 1.0);
        }

        /// <summary>
        /// Nothing special after verification
        /// </summary>
        protected override void PostVerify(FlashCopParameterArgs e)
        {
        }

        /// <summary>
        /// Erase memory:
        /// 1 - Mass erase device
        /// 2 - Blank check page 0x00
        /// </summary>
        protected override void PreFlash(FlashCopParameterArgs e)
        {
            e.COMPort.Status = ComStatus.LOADING_ERASE;
            // Initialize must run before the erase because it syncs the baud rate that every later
            // record depends on.
            Initialize(e);
            TORLERIOComPort mComPort = (e.COMPort as TORLERIOComPort);

            mComPort.Log("Erasing memory!", mComPort.Inverterinfo, Globals.LogType.READWRITE);
            Send(":020000040000FA", ".xx", EraseCommandTimeout); 
            // Mass erase. It gets the long EraseTimeout.
            Send(":0500000400FF000002F6", ".xx", EraseTimeout);

            //Blank Check
            mComPort.Log("Blank checking addr 0x00000 to 0x0FFFF", mComPort.Inverterinfo, Globals.LogType.READWRITE);
            // Sets the page pointer to 0x0000 before the blank check of the first 64 KB.
            Send(":020000020000FC", ".xx", EraseCommandTimeout);
            Send(":050000040000FFFF01F8", ".xx", EraseTimeout);

            //Blank Check
            mComPort.Log("Blank checking addr 0x10000 to 0x1FFFF", mComPort.Inverterinfo, Globals.LogType.READWRITE);
            // Sets the page pointer to 0x10000 so the same blank-check record covers the second 64
            // KB.
            Send(":020000021000EC", ".xx", EraseCommandTimeout);
            Send(":050000040000FFFF01F8", ".xx", EraseTimeout);

        }

        /// <summary>
        /// Initialize device for verification / syncronization, etc:..
        /// </summary>
        protected override void PreVerify(FlashCopParameterArgs e)
        {
            // Reports the Erasing status even though nothing is erased here. Only sync and
            // identification run.
            e.COMPort.Status = ComStatus.LOADING_ERASE;
            Initialize(e);
        }


        /// <summary>
        /// Restart device after flash operation
        /// </summary>
        /// <param name="e"></param>
        protected override void RestartDevice(FlashCopParameterArgs e)
        {
            try
            {
                (e.COMPort as TORLERIOComPort).Log("Sending device start command..", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
                // I think the device needs a moment to prepare for the start command. Sometimes it doesn't work without the sleep call.
                System.Threading.Thread.Sleep(500);
                // An empty expected mask means Send does not wait for a reply. Any failure is only
                // logged, so a restart problem never marks the run as failed.
                Send(":00000001FF", "", 1.0);
            }
            catch
            {
                (e.COMPort as TORLERIOComPort).Log("Error sending start device commando.", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.ERROR);
            }
        }

        /// <summary>
        /// Set the page pointer to the correct memory address.
        /// This device has 2 pages of 64kb.
        /// Sets the pointer to coresponding page.
        /// </summary>
        private string SetPageAddrCommand(byte page)
        {
            // Only pages 0 and 1 exist. Any other value returns an empty string, which sends no
            // bytes and leaves Send waiting for a ".xx" reply.
            switch (page)
            {
                case 0x00:
                    // Set lower pointer to x0000
                    return ":020000020000FC";
                case 0x01:
                    // Set lower pointer to x10000
                    return ":020000021000EC";
            }

            return "";
        }

        /// <summary>
        /// Sync devices baudrate with host
        /// </summary>
        protected override void Sync(FlashCopParameterArgs e)
        {
            // Sync is skipped once e.Synced is set, because the baud rate stays locked for the
            // session.
            if (!e.Synced)
            {
                (e.COMPort as TORLERIOComPort).Log("Sending baud sync...", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
                // "U" (0x55) lets the bootloader measure the baud rate. It echoes the character
                // back.
                Send("U", "U", 1.0);
                (e.COMPort as TORLERIOComPort).Log("Baud synced OK...", (e.COMPort as TORLERIOComPort).Inverterinfo, Globals.LogType.READWRITE);
                e.Synced = true;
            }
        }

        /// <summary>
        /// Generates a string of verification data
        /// </summary>
        private string VerifyCommand(List<byte> buffer, int start, int stop)
        {
            // Builds a display record from the start address to the last address, both as low 16
            // bits, clamped to the end of the data. Example: start 0x400, stop 0x800 gives "0400"
            // and "07FF".
            int value = start & 0xFFFF;
            string command = ":05000004" + value.ToString("X").PadLeft(4, '0');

            if (stop <= buffer.Count)
            {
                value = (stop - 1) & 0xFFFF;
                command += value.ToString("X").PadLeft(4, '0');
            }
            else
            {
                value = (buffer.Count - 1) & 0xFFFF;
                command += value.ToString("X").PadLeft(4, '0');
            }
            command += "00";
            return (command + IntelHEX.CalcCRC(command));
        }

        /// <summary>
        /// Verify bytes with recieved response buffer
        /// </summary>
        private string VerifyResponse(List<byte> buffer, int start, int stop)
        {
            string response = "";

            for (int i = start; i < stop && i < buffer.Count; i++)
            {
                byte num;
                // A new line header "xxAAAA=" starts every 128 bytes, matching how the device
                // prints its dump. At i = start the shift of i - 1 differs, so the first block
                // always gets a header.
                if (i >> 7 != (i - 1) >> 7)
                {
                    int address = i & 0xffff;
                    response = response + "xx" + address.ToString("X").PadLeft(4, '0') + "=";
                }

                num = buffer[i];
                response = response + num.ToString("X").PadLeft(2, '0');
            }
            return (response + "xx");
        }

        /// <summary>
        /// Genrate Write command string
        /// </summary>
        private string WriteCommand(List<byte> buffer, int start, int stop)
        {
            int byteCount;
            String command = ":";

            // A full block has length 0x80. A final short block uses the remaining count. Example:
            // 300 bytes, start 256 gives length 0x2C.
            if (stop <= buffer.Count)
            {
                command += "80";
            }
            else
            {
                byteCount = (buffer.Count - start);
                command += byteCount.ToString("X").PadLeft(2, '0');
            }

            // Only the low 16 bits go into the address field. The upper bits are covered by the
            // page record.
            byteCount = start & 0xFFFF;
            command += byteCount.ToString("X").PadLeft(4, '0') + "00";

            for (int i = start; i < stop && i < buffer.Count; i++)
            {
                byte item = buffer[i];
                command = command + item.ToString("X").PadLeft(2, '0');
            }
            return (command + IntelHEX.CalcCRC(command));
        }
    }
}
