using System;

namespace lanvoRo.Component
{
    /// <summary>
    /// The error a package raises when it can't be loaded, read or changed.
    /// </summary>
    public class PackageException : Exception
    {
        #region Constructors
        public PackageException(string message)
            : base(message)
        {
        }

        public PackageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        #endregion
    }
}
