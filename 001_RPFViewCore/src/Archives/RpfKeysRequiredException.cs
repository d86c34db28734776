using System;

namespace RPFView.Core.Archives
{
    /// <summary>Thrown when an archive needs keys that were not supplied.</summary>
    public sealed class RpfKeysRequiredException : Exception
    {
        public RpfKeysRequiredException(RpfEncryption encryption, string message) : base(message)
        {
            Encryption = encryption;
        }

        /// <summary>The encryption whose keys are missing.</summary>
        public RpfEncryption Encryption { get; }
    }
}
