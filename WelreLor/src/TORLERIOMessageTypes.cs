/*
 * Packet type codes exchanged with gateway nodes; the numbers are fixed wire values.
 */
namespace WelreLor
{
    public enum TORLERIOMessageTypes
    {
        MSG_TORLERIO_APPLVALID = 9,
        MSG_TORLERIO_DISCOVER = 8,
        MSG_TORLERIO_GETVERSION = 13,
        MSG_TORLERIO_SERIALDATA = 10,
        MSG_TORLERIO_SERIALPARAM = 11,
        MSG_TORLERIO_SETALIAS = 12
    }
}
