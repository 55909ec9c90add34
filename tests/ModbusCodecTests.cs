/*
 * Checks the Modbus register codec of ParameterNode and TORLERIOModBus: how each ModbusType turns
 * a real value into registers and back, the 24-bit special case, the type limits and the hex
 * printing of registers.
 */
using DorteVik;
using Xunit;
using ZalroRio;
using ZenvoRia;

namespace Tests
{
    public class ModbusCodecTests
    {
        /// <summary>
        /// UINT16 and SINT16 appear byte-swapped: 466.0 with one decimal is 4660 = 0x1234, stored
        /// as 0x3412. UINT32 4000000000 = 0xEE6B2800 is stored low word first as 0x2800, 0xEE6B.
        /// SINT32times2 stores half the value, so -140000 gives the registers of -70000.
        /// </summary>
        [Theory]
        [InlineData(ModbusType.UINT8, 0, 200.0, new ushort[] { 0x00C8 })]
        [InlineData(ModbusType.UINT16, 1, 466.0, new ushort[] { 0x3412 })]
        [InlineData(ModbusType.SINT16, 2, -1.5, new ushort[] { 0x6AFF })]
        [InlineData(ModbusType.UINT24, 0, 0x123456, new ushort[] { 0x5634, 0x0012 })]
        [InlineData(ModbusType.UINT32, 0, 4000000000.0, new ushort[] { 0x2800, 0xEE6B })]
        [InlineData(ModbusType.SINT32, 0, -70000.0, new ushort[] { 0xEE90, 0xFFFE })]
        [InlineData(ModbusType.SINT32times2, 0, -140000.0, new ushort[] { 0xEE90, 0xFFFE })]
        public void EachTypeEncodesAndDecodes(ModbusType type, int decimals, double value, ushort[] registers)
        {
            var node = new ParameterNode { ModbusType = type, ModbusDecimals = decimals, ModbusID = 1 };
            node.SetRealValue(Protocol.MODBUS_RTU, value);
            Assert.Equal(registers, node.ModbusData);
            // Decoding under MODBUS_ASCII must give back the value encoded under RTU, to 6 decimal
            // places.
            Assert.Equal(value, node.GetRealValue(Protocol.MODBUS_ASCII), 6);
        }

        [Fact]
        public void Spec24BitKeepsTheHighByte()
        {
            var node = new ParameterNode { ModbusType = ModbusType.UINT24, spec24bit = true, ModbusData = new ushort[] { 0, 0x0500 } };
            node.SetRealValue(Protocol.MODBUS_RTU, 0x010203);
            // The new low 16 bits, 0x0203, land swapped as 0x0302, and the high register keeps its
            // 0x05 high byte and takes 0x01 below it.
            Assert.Equal(new ushort[] { 0x0302, 0x0501 }, node.ModbusData);
        }

        [Fact]
        public void LimitsComeFromTheTypeAndDataPrintsAsHex()
        {
            var node = new ParameterNode { ModbusType = ModbusType.SINT16 };
            // The second argument switches to the unsigned register range, 0 to 65535, instead of
            // the signed 16-bit one.
            Assert.Equal(-32768, TORLERIOModBus.Min(node, false));
            Assert.Equal(0, TORLERIOModBus.Min(node, true));
            Assert.Equal(65535, TORLERIOModBus.Max(node, true));
            // Each register prints as four hex digits, and the second argument caps how many are
            // printed, so 1 prints only the first.
            Assert.Equal("00C8FFFE", TORLERIOModBus.DataToString(new ushort[] { 0xC8, 0xFFFE }, 255));
            Assert.Equal("00C8", TORLERIOModBus.DataToString(new ushort[] { 0xC8, 0xFFFE }, 1));
        }
    }
}
