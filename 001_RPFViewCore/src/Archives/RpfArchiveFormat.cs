namespace RPFView.Core.Archives;

/// <summary>
/// Container format of a packfile.
/// </summary>
public enum RpfArchiveFormat
{
    /// <summary>
    /// The numbers are not in order; Img3 uses 103 so that it cannot be confused with an RPF
    /// version.
    /// </summary>
    Rpf7 = 7,

    Rpf8 = 8,

    Rpf2 = 2,

    Rpf3 = 3,

    Img3 = 103,
}
