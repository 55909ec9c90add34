/*
 * Pairs a parameter ID string with a raw unsigned 16-bit value.
 */
using ZalroRio;

namespace ZenvoRia
{
    public class RawParameter
    {
        public ushort Value { get; set; }

        public string ID { get; set; }
    }
}
