using SinusManager.ViewModel;
using System.Collections.Generic;
using ZalroRio;
using ZenvoRia;

namespace SinusManager.Model
{
    /// <summary>
    /// Arguments handed to a background worker and back to its completion handler: the slot
    /// worked on, the link settings used and whether the work succeeded.
    /// </summary>
    public class NFOArgs
    {
        public ComSlotVM ComSlot;
        public IInverterInfo InverterInfo;
        public bool Success = false;

        public NFOArgs() { }
        public NFOArgs(ComSlotVM comSlot)
        {
            ComSlot = comSlot;
        }
        public NFOArgs(IInverterInfo inverterInfo, ComSlotVM comSlot) : this(comSlot)
        {
            InverterInfo = inverterInfo;
        }
    }

    /// <summary>
    /// One pass of the slave scan of a port; the same object is handed on from ID to ID.
    /// </summary>
    public class IdentifyArgs : NFOArgs
    {
        private int id;
        public ParameterNode COPVersion;
        public ParameterNode DSPVersion;
        public List<int> Found = new List<int>();
        public List<int> Identified = new List<int>();
        public bool IsCurrentIdentified;

        public IdentifyArgs(IInverterInfo inverterInfo, ComSlotVM comSlot, int id) : base(inverterInfo, comSlot)
        {
            ID = id;
        }

        /// <summary>
        /// The slave ID scanned now; moving to the next ID clears IsCurrentIdentified.
        /// </summary>
        public int ID
        {
            get { return id; }
            set { id = value; IsCurrentIdentified = false; }
        }
    }

    /// <summary>
    /// A read or write of a node; a view model target is kept as ParamNodeVM so the view can be
    /// refreshed afterwards.
    /// </summary>
    public class ReadParameterArgs : NFOArgs
    {
        public INode Target;
        public ParamNodeVM ParamNodeVM;
        public bool OnlyUnmodified;
        public bool GetAfter;
        public bool Identify = false;
        public bool SetBusy = true;

        public ReadParameterArgs(IInverterInfo inverterInfo, ComSlotVM comSlot, bool onlyUnmodified, bool getAfter) : base(inverterInfo, comSlot)
        {
            OnlyUnmodified = onlyUnmodified;
            GetAfter = getAfter;
        }
        public ReadParameterArgs(IInverterInfo inverterInfo, ComSlotVM comSlot, INode target, bool onlyUnmodified, bool getAfter) : this(inverterInfo, comSlot, onlyUnmodified, getAfter)
        {
            Target = target;
        }
        public ReadParameterArgs(IInverterInfo inverterInfo, ComSlotVM comSlot, ParamNodeVM target, bool onlyUnmodified, bool getAfter) : this(inverterInfo, comSlot, target.NodeM, onlyUnmodified, getAfter)
        {
            ParamNodeVM = target;
        }
    }

    /// <summary>
    /// A command (start, stop, tune, mode change ...) sent to a connected inverter.
    /// </summary>
    public class SendCommandArgs : NFOArgs
    {
        public TORLERIOSinus Inverter;
        public Command CommandToSend;
        public CommandType CommandType;

        public SendCommandArgs(InverterVM inverter, Command command, CommandType commandType) : base(inverter.Inverter, inverter)
        {
            Inverter = inverter.Inverter;
            CommandToSend = command;
            CommandType = commandType;
        }
    }

    /// <summary>
    /// A copy of one parameter frame, or of all frames of an inverter, to another inverter.
    /// </summary>
    public class CopyParameterArgs : NFOArgs
    {
        public ParamFrameVM FromFrame;
        public InverterBaseVM From;
        public InverterBaseVM To;

        public CopyParameterArgs(ParamFrameVM from, InverterBaseVM to) : base(to)
        {
            FromFrame = from;
            To = to;
        }
        public CopyParameterArgs(InverterBaseVM from, InverterBaseVM to) : base(to)
        {
            From = from;
            To = to;
        }
    }

    /// <summary>
    /// A raw Modbus register read or write from the custom command dialog.
    /// </summary>
    public class CustomCommandArgs : NFOArgs
    {
        public string Action;
        public ushort Adress;
        public ushort Length;
        public ushort[] Data;
    }
}
