using ZalroRio;

namespace DorteVik
{
    /// <summary>
    /// A master that reads and writes one parameter node over a serial line in one protocol.
    /// Timeouts are in milliseconds; Retries is the number of further attempts after a failed one.
    /// </summary>
    public interface ISerialMaster
    {
        int Retries { get; set; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }

        /// <summary>
        /// Reads the node from the inverter at slave and stores the answer in the node.
        /// </summary>
        void ReadParameter(IParameterNode node, int slave);

        /// <summary>
        /// Writes the node's value to the inverter at slave (0 = broadcast, no answer awaited).
        /// </summary>
        void WriteParameter(IParameterNode node, int slave);

        /// <summary>
        /// The node's data as it travels on the line, in hex, for the log.
        /// </summary>
        string LogDataParameter(IParameterNode node);
    }
}
