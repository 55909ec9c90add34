namespace TORLERIOCommon.Events
{
    /// <summary>
    /// Bytes sent to or received from a port, as posted on the EventBus.
    /// </summary>
    public class RxTxEvent
    {
        public enum TransmitType { Sent, Received }

        public TransmitType Type { get; }
        public byte[] Data { get; }

        public RxTxEvent(TransmitType type, byte[] data)
        {
            Type = type;
            Data = data;
        }
    }
}
