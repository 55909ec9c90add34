using System;

namespace DorteVik
{
    /// <summary>
    /// The inverter answered, but not with what the request expects.
    /// </summary>
    public class UnexpectedResponseException : Exception
    {
        public UnexpectedResponseException(string message) : base(message) { }
    }
}
