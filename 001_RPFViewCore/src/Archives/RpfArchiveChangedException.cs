using System.IO;

namespace RPFView.Core.Archives
{
    /// <summary>Thrown by a save when another program changed the archive file since it was opened.</summary>
    public sealed class RpfArchiveChangedException : IOException
    {
        public RpfArchiveChangedException(string message) : base(message)
        {
        }
    }
}
