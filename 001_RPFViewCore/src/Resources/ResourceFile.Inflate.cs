using System.IO.Compression;

namespace RPFView.Core.Resources;

public sealed partial class ResourceFile
{
    /// <summary>
    /// Inflates a raw-deflate payload into the system segment, then the graphics segment. Returns true when
    /// completeness is not required or both segments were filled.
    /// </summary>
    private static unsafe bool Inflate(ReadOnlySpan<byte> payload, byte[] system, byte[] graphics, bool requireComplete)
    {
        fixed (byte* data = payload)
        {
            using var input = new UnmanagedMemoryStream(data, payload.Length);
            using var inflater = new DeflateStream(input, CompressionMode.Decompress);
            int systemRead = FillFrom(inflater, system);
            int graphicsRead = FillFrom(inflater, graphics);
            return !requireComplete || (systemRead == system.Length && graphicsRead == graphics.Length);
        }
    }
}
