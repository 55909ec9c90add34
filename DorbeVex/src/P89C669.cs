/*
 * Flashes and verifies an NXP P89C669 coprocessor through the copFlash hooks by sending ASCII hex
 * records and passing Send the reply expected for each, which always starts with the echoed
 * command. Sync runs a two-'U' baud sync once per Synced flag. PreFlash syncs, reads values and
 * erases, and DoFlash streams the target's DataCommands. PostFlash reads two bytes and writes them
 * back in new records, and DoVerify requests 256-byte windows and compares them with text built
 * from RawData.
 */
using System;
using System.Linq;
using WelreLor;
using ZenvoRia;
using ZalroRio;
using IntelHex;
using DorbeVex.flashing;


namespace DorbeVex
{
    public class P89C669 : copFlash
    {
        /// <summary>
        /// Passed by ref to the five reads in PreFlash, so after PreFlash it holds whatever the
        /// last of them stored.
        /// </summary>
        private byte manID = 0;

        public P89C669()
        {
            Name = "NXP P89C669";
        }

        /// <summary>
        /// Builds the verify request from a start and stop address, each padded to six hex digits,
        /// then appends the checksum from IntelHEX.CalcCRC and a carriage return. Example: start
        /// 0x100 and stop 0x1FF give ":07000007" + "000100" + "0001FF" + "00" before the checksum.
        /// PadLeft does not truncate, so addresses above 0xFFFFFF would make the record longer.
        /// </summary>
        private string VerifyCommand(int start, int stop)
        {
            string s ;
            s = ":07000007" + start.ToString("X").PadLeft(6, '0') + stop.ToString("X").PadLeft(6, '0') + "00";
            s += IntelHEX.CalcCRC(s) + '\r';
            return s;
        }

        /// <summary>
        /// Builds the expected verify reply byte by byte. Each 16-aligned address opens a line "8"
        /// + five hex digits + "=", and each byte follows as two hex digits. Addresses past the end
        /// of RawData become "xx", and "xx" is also appended after every sixteenth byte. Example:
        /// start 0x100 opens with "800100=", and 256 bytes give sixteen such lines.
        /// </summary>
        private string VerifyResponse(int start, int stop, IntelHEX target)
        {
            string s = "";
            for (int i = start; i <= stop; i++)
            {
                if ((i % 16) == 0)
                    s += "8" + i.ToString("X").PadLeft(5, '0') + "=";

                if (i < target.RawData.Count)
                {
                    byte b = target.RawData[i];
                    s += b.ToString("X").PadLeft(2, '0');
                }
                else
                    s += "xx";

                if ((i % 16) == 15)
                    s += "xx";
            }

            return s;
        }

        /// <summary>
        /// Only the high values 0 and 1 have a record; any other value yields an empty string.
        /// </summary>
        private string SetHighAddrCommand(byte adr)
        {
            switch (adr)
            {
                case 0: return ":020000040000FA";
                case 1: return ":020000040001F9";
                default: return "";
            }
        }

        protected override void PreFlash(FlashCopParameterArgs e)
        {
            // TotalBytes 1 and BytesSent 0 show zero progress while the preparation commands run.
            e.COMPort.TotalBytes = 1;
            e.COMPort.BytesSent = 0;

            Sync(e);

            Send(":020000050000F9", ":020000050000F9ooxxx", 2.0, ref manID);
            Send(":020000050001F8", ":020000050001F8ooxxx", 2.0, ref manID);
            Send(":020000050002F7", ":020000050002F7ooxxx", 2.0, ref manID);
            Send(":020000050700F2", ":020000050700F2ooxxx", 2.0, ref manID);
            Send(":020000050701F1", ":020000050701F1ooxxx", 2.0, ref manID);
            Send(":030000030600FFF5", ":030000030600FFF5xxx", 2.0);

            ((TORLERIOComPort)e.COMPort).Log("Erasing chip!", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.MESSAGE);
            // Erase gets 20 seconds instead of the 2 seconds used for the other commands.
            Send(":0100000307F5", ":0100000307F5xxx", 20.0);
        }

        protected override void PreVerify(FlashCopParameterArgs e)
        {
            // Clearing Synced forces the baud sync to run again before verifying, even if flashing
            // already synced.
            e.Synced = false;
            Sync(e);
        }

        protected override void DoFlash(FlashCopParameterArgs e)
        {
            // Reset address to 0

            Send(SetHighAddrCommand(0), SetHighAddrCommand(0) + "xxx", 2.0);

            // Starting at -1 makes the first record always log its block.
            int lastBlock = -1;
            // Progress is i*100/total, so for n records the last record reports 100%. With a
            // single record total is 0, so the divisor is kept at 1 or more.
            int total = e.Target.DataCommands.Count - 1; 
            e.COMPort.TotalBytes = total;

            for (int i = 0; i < e.Target.DataCommands.Count; i++)
            {
                // i >> 4 changes every 16 records, so one line is logged per 16; i = 32 gives
                // block 2, logged as "0200".
                if ( (i >> 4) != lastBlock)
                {
                    lastBlock = (i >> 4); 
                    ((TORLERIOComPort)e.COMPort).Log("Flashing block " + lastBlock.ToString("X").PadLeft(2, '0') + "00", ((TORLERIOComPort)e.COMPort).Inverterinfo, Globals.LogType.DEBUG);
                }


                // i >> 12 changes every 4096 records, so the high-address record is resent at each
                // such step. At i = 0, (i - 1) >> 12 is -1, so the first record also gets one.
                // Globals.CopSendExtra sends it before every record.
                if (((i >> 12) != ((i - 1) >> 12)) || Globals.CopSendExtra)
                {
                    string s = SetHighAddrCommand((byte)(i >> 12));
                    Send(s, s + "xxx", 2.0);
                }

                
                //  Skriv data.

                e.COMPort.BytesSent = i;

                // Records are sent from DataCommands, which also gives the loop bound and progress
                // count.
                Send(e.Target.DataCommands[i], e.Target.DataCommands[i] + "xxx", 2.0);
                // Example: 10 records give total 9, so i = 0 reports 0 and i = 9 reports 100.
                this.ReportProgress((i * 100)/Math.Max(total, 1), "Flashing");
            }
        }

        protected override void DoVerify(FlashCopParameterArgs e)
        {
            TORLERIOComPort cPort = (TORLERIOComPort)e.COMPort;
            cPort.Log("Verifying CoProsessor...", cPort.Inverterinfo, Globals.LogType.MESSAGE);
            int total = e.Target.RawData.Count;
            e.COMPort.TotalBytes = total;


            // Windows always span 256 addresses; a last partial window asks past the end of
            // RawData, where VerifyResponse expects "xx".
            for (int i = 0; i < e.Target.RawData.Count; i += 256)
            {
                e.COMPort.BytesSent = i;
                cPort.Log("\r\nVerifying address " + i.ToString("X").PadLeft(6, '0')+" to " + (i+255).ToString("X").PadLeft(6, '0'), cPort.Inverterinfo, Globals.LogType.MESSAGE);
                Send(VerifyCommand(i, i + 255), VerifyCommand(i, i + 255) + 'x' + VerifyResponse(i, i + 255, e.Target), 10.0 );
                // Progress reports the start of each window; 1024 bytes report 0, 25, 50 and 75.
                this.ReportProgress((i * 100) / total, "Verifying");
            }
        }

        protected override void PostFlash(FlashCopParameterArgs e)
        {
            // b0 and b1 are filled by the two reads below and then written into the two records
            // sent at the end.
            byte b0 = 0;
            byte b1 = 0;

            Send(":00000001FF", ":00000001FFxxx", 2.0);
            
            Send(":020000050702F0", ":020000050702F0ooxxx", 2.0, ref b0);
            Send(":020000050703EF", ":020000050703EFooxxx", 2.0, ref b1);
            Send(":020000050701F1", ":020000050701F1xxxxx", 2.0);
            Send(":020000030400F7", ":020000030400F7xxx", 2.0);

            // Example: b0 = 0x05 gives ":03000003060105" followed by its checksum.
            string s = ":030000030601";
            s += b0.ToString("X").PadLeft(2, '0');
            s += IntelHEX.CalcCRC(s);

            Send(s, s + "xxx", 2.0);

            s = ":030000030602";
            s += b1.ToString("X").PadLeft(2, '0');
            s += IntelHEX.CalcCRC(s);

            Send(s, s + "xxx", 2.0);
        }

        protected override void PostVerify(FlashCopParameterArgs e)
        {
        }

        protected override void Sync(FlashCopParameterArgs e)
        {
            // Baud sync. 
            if (e.Synced == false)
            {
                TORLERIOComPort cPort = (TORLERIOComPort)e.COMPort;
                cPort.Log("Sending baud sync...", cPort.Inverterinfo, Globals.LogType.MESSAGE);

                // The sync passes only if both 'U' bytes come back as 'U'; Synced then stops later
                // calls from repeating it.
                Send("U", "U", 2.0);
                Send("U", "U", 2.0);
                cPort.Log("Baud synced OK...", cPort.Inverterinfo, Globals.LogType.MESSAGE);
                e.Synced = true;
            }
        }

        /// <summary>
        /// Only logs a warning; the device is not restarted.
        /// </summary>
        protected override void RestartDevice(FlashCopParameterArgs e)
        {
          TORLERIOComPort cPort = (TORLERIOComPort)e.COMPort;
          cPort.Log("RestartDevice not implemented for this device!", cPort.Inverterinfo, Globals.LogType.WARNING);
        }
    }
}
