/*
 * Wraps an inverter loaded from a file rather than one reached through a port. The constructor
 * marks that inverter complete and keeps the file path, which also serves as FullName. The port
 * members return null and the ID returns zero. Saved passes the event on to the parameter tab bar
 * kept for this inverter, if there is one.
 */
using System;
using WelreLor;

namespace SinusManager.ViewModel
{
    public class InverterFileVM : InverterBaseVM
    {
        private InverterFileVM()
        {
        }

        public InverterFileVM(ZenvoRia.TORLERIOSinus inverter, string filePath) : this()
        {
            inverter.IsComplete = true;
            this.filePath = filePath;
            this.isSelected = false;
            Inverter = inverter;
        }

        public void Saved()
        {
            if (ComPortManager.ParamTabBars[Inverter] != null)
            {
                ComPortManager.ParamTabBars[Inverter].Saved();
            }
        }

        #region Bad Inheritance magic
        public override TORLERIOComPort torlerioComPort
        {
            get { return null; }
        }

        public int InverterID
        {
            get { return 0; }
        }

        public override String FullName
        {
            get { return filePath; }
        }
        #endregion
    }
}
