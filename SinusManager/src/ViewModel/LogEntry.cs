/*
 * Holds one log line for the UI: the message text, its type, a snapshot of the inverter's port
 * settings and the time it was created. Message, ToolTip and LogTypeStr are computed from the
 * stored values on every read. Bindings therefore refresh only when the constructor or the Str
 * setter raises their change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using static WelreLor.Globals;
using System;
using System.Text;

namespace SinusManager.ViewModel
{
    public class LogEntry : ObservableObject
    {
        private StringBuilder str;

        public DateTime DateTime { get; set; }
        public LogType LogType { get; set; }
        public StringBuilder Str
        {
            get { return str; }
            set
            {
                // Message is read from this builder, so replacing it must notify Message;
                // appending to the same builder raises no notification.
                str = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        public LogEntry(InverterInfoLog inverterInfoLog, StringBuilder str, LogType logType)
        {
            Str = str;
            // The time is taken when the entry is constructed.
            DateTime = DateTime.Now;
            LogType = logType;

            InverterInfoLog = inverterInfoLog;
            OnPropertyChanged(nameof(Message));
            OnPropertyChanged(nameof(InverterInfoLog));
            OnPropertyChanged(nameof(ToolTip));
            OnPropertyChanged(nameof(LogType));
            OnPropertyChanged(nameof(LogTypeStr));
        }

        public string Message
        {
            get { return Str.ToString(); }
        }

        public InverterInfoLog InverterInfoLog { get; set; }
        public string ToolTip
        {
            get
            {
                // Example: ID 3 at 9600 baud, 8 data bits, no parity and one stop bit gives "ID:3
                // 9600 baud 8d None One stop " followed by the protocol.
                return "ID:" + InverterInfoLog.inverterID + " " + InverterInfoLog.baudRate + " baud " + InverterInfoLog.dataBits + "d " + InverterInfoLog.parity + " " + InverterInfoLog.stopBits + " stop " + InverterInfoLog.protocol;
            }
        }

        public string LogTypeStr
        {
            get
            {
                switch (LogType)
                {
                    case LogType.DEBUG: return "Debug";
                    case LogType.READWRITE: return "Read/write message";
                    case LogType.READWRITEWARNING: return "Read/write warning";
                    case LogType.WARNING: return "Warning";
                    case LogType.ERROR: return "Error!";
                    case LogType.EXCEPTION: return "Exception error message";
                    // Any LogType value not listed above falls through to the text "NULL".
                    default: return "NULL";
                }
            }
        }

        public bool ShowToolTip
        {
            get
            {
                // An entry built from a null inverter has baudRate -1, so it shows no tooltip.
                if (InverterInfoLog.baudRate > 0)
                    return true;
                else return false;
            }
        }
    }
}
