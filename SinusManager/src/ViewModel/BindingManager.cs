using System.Collections.Generic;
using System.Windows.Data;
using ZenvoRia;

namespace SinusManager.ViewModel
{
    /// <summary>
    /// Units written as "?Unit" follow the regulator unit chosen in parameter E000A of the same
    /// inverter; this keeps each inverter's E000A node and hands out bindings to it.
    /// </summary>
    public static class BindingManager
    {
        private static readonly Dictionary<TORLERIOSinus, ParamComboNodeVM> regUnits = new Dictionary<TORLERIOSinus, ParamComboNodeVM>();

        public static void CreateRegUnitBinding(ParamComboNodeVM regUnit, TORLERIOSinus inverter)
        {
            regUnits[inverter] = regUnit;
        }

        /// <summary>
        /// The unit text: the selected option of E000A of the inverter shown now.
        /// </summary>
        public static Binding GetRegUnitBinding()
        {
            return new Binding("SelectedItem") { Source = RegUnit, Mode = BindingMode.OneWay, StringFormat = "{0}" };
        }

        /// <summary>
        /// The tool tip names the parameter the unit is chosen with.
        /// </summary>
        public static Binding GetRegUnitToolTipBinding()
        {
            return new Binding("Name") { Source = RegUnit, Mode = BindingMode.OneWay };
        }

        private static ParamComboNodeVM RegUnit
        {
            get
            {
                TORLERIOSinus inverter = ComPortManager.CurrentInverter;
                return inverter != null && regUnits.ContainsKey(inverter) ? regUnits[inverter] : null;
            }
        }
    }
}
