// Stands in for NModbus (not served on NuGet): the exception a Modbus master throws when the
// slave answers with an exception reply.
using System;

namespace Modbus
{
    public class SlaveException : Exception
    {
        public SlaveException(byte slaveAddress, byte functionCode, byte slaveExceptionCode)
            : base("Slave " + slaveAddress + " answered function " + functionCode + " with exception code " + slaveExceptionCode)
        {
        }
    }
}
