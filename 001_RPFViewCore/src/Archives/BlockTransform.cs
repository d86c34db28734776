using System;

namespace RPFView.Core.Archives;

/// <summary>Block transform applied in place by a decryptor.</summary>
internal delegate void BlockTransform(Span<byte> data);
