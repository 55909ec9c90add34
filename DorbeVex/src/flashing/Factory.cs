/*
 * Builds a new copFlash flasher object from a controller name string.
 */
using System;
using DorbeVex.flashing;

namespace DorbeVex.flashing
{
    public class Factory
    {
        static public copFlash CreateCopFlash(String name)
        {
            copFlash o = null;
            // Matching is exact and case-sensitive, so any other name, such as STM32F3 or
            // NXP_P89C669, leaves o null and returns null.
            switch (name)
            {
                case "AT89C51RE2":
                    o = new AT89C51RE2();
                    break;
                case "P89C669":
                    o = new P89C669();
                    break;
                case "SiLogC8051F581":
                    o = new SiLogC8051F581();
                    break;
            }
            return o;
        }
    }
}
