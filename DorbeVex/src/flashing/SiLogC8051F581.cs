/*
 * Reuses the AT89C51RE2 flashing logic, overriding only the baud rate, the two erase timeouts and
 * the display name.
 */
namespace DorbeVex.flashing
{
    public class SiLogC8051F581 : AT89C51RE2
    {
        /// <summary>
        /// The inherited flashing code uses this serial speed for this controller.
        /// </summary>
        protected override int BaudRate
        {
            get { return 115200; }
        }
        protected override double EraseCommandTimeout
        {
            get { return 4; }
        }

        protected override double EraseTimeout
        {
            get { return 20; }
        }
        
        public SiLogC8051F581()
        {
            this.Name = "SiLog C8051F581";
        }

    }
}
