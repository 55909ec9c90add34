using System.Collections.Generic;

namespace UtilityClasses
{
    /// <summary>
    /// Any type that needs to be serialised to exchange frames will implement this interface: 
    /// produces/reads from a List of bytes.
    /// </summary>
    public interface IByteArrayBuildable
    {
        /// <summary>
        /// Performs the serialisation.
        /// </summary>
        public void Insert(ByteArrayBuilder bab);

        /// <summary>
        /// Reads from a <see cref="ByteArrayBuilder"/> to set object fields.
        /// </summary>
        public void Extract(ByteArrayBuilder bab);
    }
}
