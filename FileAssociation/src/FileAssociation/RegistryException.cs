using System;

namespace FileAssociation
{
    /// <summary>
    /// Raised for registry problems. It only passes its constructor arguments to
    /// ApplicationException.
    /// </summary>
    public class RegistryException : ApplicationException
    {
        public RegistryException()
        {
        }

        public RegistryException(string message)
            : base(message)
        {
        }

        public RegistryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    // Exception thrown if there is any problem with the registry
}
