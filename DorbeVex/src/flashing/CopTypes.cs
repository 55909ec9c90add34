/*
 * Lists the COP microcontroller types, numbered 0 to 3.
 */
namespace DorbeVex.flashing
{
    public enum CopTypes
    {
        AT89C51RE2 = 0,
        NXP_P89C669 = 1,
        SiLogC8051F581 = 2,
        STM32F3 = 3
    }
}
