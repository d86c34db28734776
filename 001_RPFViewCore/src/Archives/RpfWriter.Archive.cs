using System;

namespace RPFView.Core.Archives;

internal sealed partial class RpfWriter
{
    // Compile surface only; the Core work replaces it.
    private long WriteArchive(RpfArchive archive) => throw new NotImplementedException();
}
