/*
 * Holds a fixed table of drive parameters, each a static property pairing a function name, a
 * display label, a serial ID written as E plus four hex digits, and a Modbus address, so one entry
 * names the same parameter under both protocols. The comments above the entries group them into
 * program, monitoring, control, firmware upgrade and PSpice sets. Nothing is shared between
 * entries: every getter builds a new object on each call, and nothing here checks that IDs or
 * addresses are unique.
 */
namespace ZalroRio
{
    /// <summary>
    /// Catalogue of known drive parameters, each pairing a function name with its TORLERIO serial
    /// ID and its Modbus address so one entry serves both protocols.
    /// </summary>
    public class ParameterFunction
    {
        /// <summary>
        /// The name used for lookups does not always match the property name or the display label;
        /// for example, InverterId has function name "Adress" and Unit has "RegUnit".
        /// </summary>
        public string FunctionName { get; set; }
        /// <summary>
        /// A short label that can differ from FunctionName, e.g. "Inv St" for Status and "Dig Setp"
        /// for DigitalSetpoint.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// An E followed by four hex digits, the format IParameterNode.ID describes; it is kept as
        /// text and never parsed here.
        /// </summary>
        public string TORLERIOSerialID { get; set; }
        /// <summary>
        /// The Modbus address for the same parameter; it is not unique in this table, since Status
        /// and SioErr both hold 676.
        /// </summary>
        public int ModbusId { get; set; }

        
        //<!--Program-->
        public static ParameterFunction FWCop {
            // Every read returns a new object, so changing the result leaves the catalogue
            // untouched, and two reads of FWCop are equal in content but not the same reference.
            get { return new ParameterFunction() { FunctionName = "FW Cop", DisplayName = "FW Cop", TORLERIOSerialID = "E0075", ModbusId = 688 }; }
        }
        //<!--Program-->
        public static ParameterFunction FWDsp {
            // FW Cop and FW DSP sit four Modbus addresses apart (688, 692), while their serial IDs
            // E0075 and E0076 are consecutive.
            get { return new ParameterFunction() { FunctionName = "FW Dsp", DisplayName = "FW DSP", TORLERIOSerialID = "E0076", ModbusId = 692 }; }
        }

        //<!--Monitoring-->
        public static ParameterFunction Status {
            get { return new ParameterFunction() { FunctionName = "Status", DisplayName = "Inv St", TORLERIOSerialID = "E00E8", ModbusId = 676 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction StatusNoAck
        {
            get { return new ParameterFunction() { FunctionName = "StatusNoAck", DisplayName = "InvStNoA", TORLERIOSerialID = "E00E9", ModbusId = 677 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction Unit {
            // Lookups by function name must use "RegUnit"; the property name Unit is not stored
            // anywhere in the entry.
            get { return new ParameterFunction() { FunctionName = "RegUnit", DisplayName = "RegUnit", TORLERIOSerialID = "E000A", ModbusId = 940 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction Mode {
            get { return new ParameterFunction() { FunctionName = "Mode", DisplayName = "Mode", TORLERIOSerialID = "E0030", ModbusId = 668 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction HWConfig {
            get { return new ParameterFunction() { FunctionName = "HW Config", DisplayName = "HW Config", TORLERIOSerialID = "E00C7", ModbusId = 1324 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction DigitalSetpoint {
            get { return new ParameterFunction() { FunctionName = "Digital Setpoint", DisplayName = "Dig Setp", TORLERIOSerialID = "E001E", ModbusId = 672 }; }
        }

        //<!--Monitoring-->
        public static ParameterFunction FrqAct {
            get { return new ParameterFunction() { FunctionName = "FrqAct", DisplayName = "FrqAct", TORLERIOSerialID = "E00B6", ModbusId = 1024 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction SpdAct {
            get { return new ParameterFunction() { FunctionName = "SpdAct", DisplayName = "SpdAct", TORLERIOSerialID = "E0094", ModbusId = 612 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction TrqAct {
            get { return new ParameterFunction() { FunctionName = "TrqAct", DisplayName = "TrqAct", TORLERIOSerialID = "E0097", ModbusId = 1036 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction SioErr
        {
            // This entry shares ModbusId 676 with Status, so a search by Modbus address alone
            // returns both and cannot tell them apart; the serial ID or function name is needed
            // for that.
            get { return new ParameterFunction() { FunctionName = "SioErr", DisplayName = "SioErr", TORLERIOSerialID = "E00AC", ModbusId = 676 }; }
        }
        //<!--Monitoring-->
        public static ParameterFunction FirstError
        {
            // Its Modbus address 49152 is higher than every other entry except the two firmware
            // progress entries.
            get { return new ParameterFunction() { FunctionName = "FirstError", DisplayName = "E-log-001", TORLERIOSerialID = "E0200", ModbusId = 49152 }; }
        }

        //Control
        public static ParameterFunction Reset {
            get { return new ParameterFunction() { FunctionName = "Reset", DisplayName = "Reset", TORLERIOSerialID = "E00E5", ModbusId = 696 }; }
        }
        //Control
        public static ParameterFunction InverterId
        {
            // FunctionName is "Adress", so a search by function name for "InverterId" will not
            // match this entry.
            get { return new ParameterFunction() { FunctionName = "Adress", DisplayName = "SioAdr", TORLERIOSerialID = "E00A9", ModbusId = 976 }; }
        }
        //Control
        public static ParameterFunction Offset {
            // Offset's serial ID E00B0 is not next to Gain's, but its Modbus address 1188 starts
            // the four-step run 1188, 1192, 1196, 1200, 1204, 1208 that continues through Wgain.
            get { return new ParameterFunction() { FunctionName = "Offset", DisplayName = "Offset", TORLERIOSerialID = "E00B0", ModbusId = 1188 }; }
        }
        //Control
        public static ParameterFunction Gain {
            // Gain, Voff, Woff, Vgain and Wgain use consecutive serial IDs E00D3 to E00D7.
            get { return new ParameterFunction() { FunctionName = "Gain", DisplayName = "Gain", TORLERIOSerialID = "E00D3", ModbusId = 1192 }; }
        }
        //Control
        public static ParameterFunction Voff {
            get { return new ParameterFunction() { FunctionName = "Voff", DisplayName = "Voff", TORLERIOSerialID = "E00D4", ModbusId = 1196 }; }
        }
        //Control
        public static ParameterFunction Woff {
            get { return new ParameterFunction() { FunctionName = "Woff", DisplayName = "Woff", TORLERIOSerialID = "E00D5", ModbusId = 1200 }; }
        }
        //Control
        public static ParameterFunction Vgain {
            get { return new ParameterFunction() { FunctionName = "Vgain", DisplayName = "Vgain", TORLERIOSerialID = "E00D6", ModbusId = 1204 }; }
        }
        //Control
        public static ParameterFunction Wgain {
            get { return new ParameterFunction() { FunctionName = "Wgain", DisplayName = "Wgain", TORLERIOSerialID = "E00D7", ModbusId = 1208 }; }
        }

        //<!--Control-->
        public static ParameterFunction FrqSet
        {
            // Each set entry sits below its matching Act entry in Modbus addresses: FrqSet 1020
            // and FrqAct 1024, TrqSet 1032 and TrqAct 1036, SpdSet 604 and SpdAct 612.
            get { return new ParameterFunction() { FunctionName = "FrqSet", DisplayName = "FrqSet", TORLERIOSerialID = "E0020", ModbusId = 1020 }; }
        }
        //<!--Control-->
        public static ParameterFunction SpdSet
        {
            get { return new ParameterFunction() { FunctionName = "SpdSet", DisplayName = "SpdSet", TORLERIOSerialID = "E0096", ModbusId = 604 }; }
        }
        //<!--Control-->
        public static ParameterFunction TrqSet
        {
            get { return new ParameterFunction() { FunctionName = "TrqSet", DisplayName = "TrqSet", TORLERIOSerialID = "E0021", ModbusId = 1032 }; }
        }
        //<!--Control-->
        public static ParameterFunction RegSet {
            get { return new ParameterFunction() { FunctionName = "RegSet", DisplayName = "RegSet", TORLERIOSerialID = "E004E", ModbusId = 1040 }; }
        }

        #region Firmware Upgrade
        //<!--Firmware Upgrade-->
        public static ParameterFunction FwDspProgress {
            // Unlike the other entries, the four hex digits of the serial ID equal the Modbus
            // address here: FFFE = 65534, and likewise FFFF = 65535 for FwGuiProgress.
            get { return new ParameterFunction() { FunctionName = "FwDspProgress", DisplayName = "FwDspProgress", TORLERIOSerialID = "EFFFE", ModbusId = 65534 }; }
        }
        //<!--Firmware Upgrade-->
        public static ParameterFunction FwGuiProgress {
            get { return new ParameterFunction() { FunctionName = "FwGuiProgress", DisplayName = "FwGuiProgress", TORLERIOSerialID = "EFFFF", ModbusId = 65535 }; }
        }
        //<!--Firmware Upgrade-->
        public static ParameterFunction FwUpdStatus {
            // FwUpdStatus and FwUpdData are four Modbus addresses apart (1628, 1632), while their
            // serial IDs E0122 and E012A differ by eight.
            get { return new ParameterFunction() { FunctionName = "FwUpdStatus", DisplayName = "FwUpdStatus", TORLERIOSerialID = "E0122", ModbusId = 1628 }; }
        }
        //<!--Firmware Upgrade-->
        public static ParameterFunction FwUpdData {
            get { return new ParameterFunction() { FunctionName = "FwUpdData", DisplayName = "FwUpdData", TORLERIOSerialID = "E012A", ModbusId = 1632 }; }
        } 
        #endregion

        //<!--PSpice-->
        public static ParameterFunction Fref
        {
            get { return new ParameterFunction() { FunctionName = "Fref", DisplayName = "Fref", TORLERIOSerialID = "E00B8", ModbusId = 1268 }; }
        }
        //<!--PSpice-->
        public static ParameterFunction Iref
        {
            get { return new ParameterFunction() { FunctionName = "Iref", DisplayName = "Iref", TORLERIOSerialID = "E0078", ModbusId = 1180 }; }
        }
        //<!--PSpice-->
        public static ParameterFunction Uref
        {
            // Uref's serial ID E0077 comes just before Iref's E0078, and its address 1176 is
            // likewise four below Iref's 1180.
            get { return new ParameterFunction() { FunctionName = "Uref", DisplayName = "Uref", TORLERIOSerialID = "E0077", ModbusId = 1176 }; }
        }
    }
}
