namespace TORLERIODfuse
{
    /// <summary>
    /// One sector of a DFU device's memory map, as the device lists it in its interface string,
    /// e.g. "@Internal Flash  /0x08000000/128*002Kg": 128 sectors of 2 KB from 0x08000000. The
    /// type letter tells what may be done with it ('a' readable, 'b' erasable, 'd' writeable,
    /// or-ed: 'g' = all three).
    /// </summary>
    public class MappingSector
    {
        public string Name { get; set; }
        public uint StartAddress { get; set; }
        public uint Size { get; set; }
        public char Type { get; set; }
    }
}
