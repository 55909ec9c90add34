using System;
using System.Linq;

namespace ZalroRio
{
    /// <summary>
    /// Register codec for Modbus parameters. The layouts follow ModbusType: 8 and 16 bit values are
    /// byte-swapped in the first register, UINT24 keeps bits 16-23 in the low byte of the second
    /// register (its high byte is the spec24bit HighValue), 32 bit values are low word first.
    /// Real values are scaled by 10^ModbusDecimals.
    /// </summary>
    public static class TORLERIOModBus
    {
        public static long Min(IParameterNode node, bool unsigned)
        {
            switch (node.ModbusType)
            {
                case ModbusType.SINT16: return unsigned ? 0 : short.MinValue;
                case ModbusType.SINT32:
                case ModbusType.SINT32times2: return unsigned ? 0 : int.MinValue;
                default: return 0;
            }
        }

        public static long Max(IParameterNode node, bool unsigned)
        {
            switch (node.ModbusType)
            {
                case ModbusType.UINT8: return byte.MaxValue;
                case ModbusType.UINT16: return ushort.MaxValue;
                case ModbusType.SINT16: return unsigned ? ushort.MaxValue : short.MaxValue;
                case ModbusType.UINT24: return 0xFFFFFF;
                case ModbusType.UINT32: return uint.MaxValue;
                default: return unsigned ? uint.MaxValue : int.MaxValue;
            }
        }

        public static double GetRealValue(IParameterNode node)
        {
            ushort[] data = node.ModbusData;
            long raw;
            switch (node.ModbusType)
            {
                case ModbusType.UINT8: raw = data[0] & 0xFF; break;
                case ModbusType.UINT16: raw = Swap(data[0]); break;
                case ModbusType.SINT16: raw = (short)Swap(data[0]); break;
                case ModbusType.UINT24: raw = Swap(data[0]) | ((data[1] & 0xFF) << 16); break;
                case ModbusType.UINT32: raw = (uint)((data[1] << 16) | data[0]); break;
                case ModbusType.SINT32: raw = (data[1] << 16) | data[0]; break;
                default: raw = 2L * ((data[1] << 16) | data[0]); break;
            }
            return raw / Math.Pow(10, node.ModbusDecimals);
        }

        public static void SetRealValue(IParameterNode node, double value)
        {
            node.ModbusData = ValueToArray(node, value);
        }

        /// <summary>
        /// Registers for a real value; a spec24bit node keeps its HighValue byte.
        /// </summary>
        public static ushort[] ValueToArray(IParameterNode node, double value)
        {
            long raw = (long)Math.Round(value * Math.Pow(10, node.ModbusDecimals));
            switch (node.ModbusType)
            {
                case ModbusType.UINT8: return new ushort[] { (ushort)(raw & 0xFF) };
                case ModbusType.UINT16:
                case ModbusType.SINT16: return new ushort[] { Swap((ushort)raw) };
                case ModbusType.UINT24:
                    ushort high = node.spec24bit && node.ModbusData != null && node.ModbusData.Length > 1 ? (ushort)(node.ModbusData[1] & 0xFF00) : (ushort)0;
                    return new ushort[] { Swap((ushort)raw), (ushort)(high | ((raw >> 16) & 0xFF)) };
                case ModbusType.SINT32times2: raw /= 2; break;
            }
            return new ushort[] { (ushort)(raw & 0xFFFF), (ushort)((raw >> 16) & 0xFFFF) };
        }

        /// <summary>
        /// Hex text of the first count registers (255 = all), four digits each.
        /// </summary>
        public static string DataToString(ushort[] data, ushort count)
        {
            return string.Concat(data.Take(count == 255 ? data.Length : count).Select(d => d.ToString("X4")));
        }

        private static ushort Swap(ushort value)
        {
            return (ushort)(((value & 0xFF) << 8) | ((value & 0xFF00) >> 8));
        }
    }
}
