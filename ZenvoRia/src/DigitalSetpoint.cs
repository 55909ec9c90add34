/*
 * Finds the inverter's digital setpoint parameter and aligns its display and limit settings with
 * the setpoint chosen by the control mode. The mode is read from the Mode parameter's real value.
 * FREQUE maps to FrqSet, PIREG to RegSet, SPEED to SpdSet and TORQUE to TrqSet, each looked up as
 * a ParameterRef. PrepDigitalSetpoint acts only when a dedicated DigitalSetpoint parameter exists,
 * while GetDigitalSetpoint falls back to the reference for the current mode.
 */
using ZalroRio;
using DorteVik;

namespace ZenvoRia
{
    public class DigitalSetpoint
    {
        public static void PrepDigitalSetpoint(TORLERIOSinus inverter)
        {
            // Returning early here means digitalSetpoint below is never null.
            if (!Exists(inverter)) return;
            ParameterNode digitalSetpoint = GetDigitalSetpoint(inverter);
            ParameterNode modeParam = inverter.GetParameter(ParameterFunction.Mode);
            ParameterNode sourceSetpoint = null;
            // The double is cast to int before the enum, truncating toward zero; for example, 2.0
            // or 2.7 both give the mode with value 2.
            ControlMode mode = (ControlMode)(int)modeParam.RealValue;
            // Get setpoint parameter and set units
            switch (mode)
            {
                case ControlMode.FREQUE:
                    sourceSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.FrqSet);
                    break;
                case ControlMode.PIREG:
                    sourceSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.RegSet);
                    break;
                case ControlMode.SPEED:
                    sourceSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.SpdSet);
                    break;
                case ControlMode.TORQUE:
                    sourceSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.TrqSet);
                    break;
            }
            // Any mode outside the four cases leaves sourceSetpoint null, and nothing is changed.
            if (sourceSetpoint == null) return;

            // Afterwards the digital setpoint has the source's unit, range, displayed digits,
            // Modbus decimals and both step sizes.
            digitalSetpoint.Unit = sourceSetpoint.Unit;
            digitalSetpoint.Min = sourceSetpoint.Min;
            digitalSetpoint.Max = sourceSetpoint.Max;
            digitalSetpoint.Digits = sourceSetpoint.Digits;
            digitalSetpoint.ModbusDecimals = sourceSetpoint.ModbusDecimals;
            digitalSetpoint.Step = sourceSetpoint.Step;
            digitalSetpoint.StepFast = sourceSetpoint.StepFast;
        }

        public static ParameterNode GetDigitalSetpoint(TORLERIOSinus inverter)
        {
            // A dedicated DigitalSetpoint parameter always wins over the mode-based reference.
            ParameterNode result = inverter.GetParameter(ParameterFunction.DigitalSetpoint);
            if (result != null)
                return result;
            ParameterNode modeParam = inverter.GetParameter(ParameterFunction.Mode);
            // Without a Mode parameter, no reference can be chosen.
            if (modeParam == null) return null;
            ControlMode mode = (ControlMode)(int)modeParam.RealValue;
            ParameterNode digitalSetpoint = null;
            switch (mode)
            {
                case ControlMode.FREQUE:
                    digitalSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.FrqSet);
                    break;
                case ControlMode.PIREG:
                    digitalSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.RegSet);
                    break;
                case ControlMode.SPEED:
                    digitalSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.SpdSet);
                    break;
                case ControlMode.TORQUE:
                    digitalSetpoint = inverter.GetParameter<ParameterRef>(ParameterFunction.TrqSet);
                    break;
            }
            // Null for any mode other than the four handled above.
            return digitalSetpoint;
        }

        public static bool Exists(TORLERIOSinus inverter)
        {
            return inverter.GetParameter(ParameterFunction.DigitalSetpoint) != null;
        }
    }
}
