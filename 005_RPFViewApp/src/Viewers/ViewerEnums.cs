/*
 * Viewer enums; ChannelMask is a flags set where All is 1+2+4+8 = 15.
 */
namespace RPFView.App.Viewers;

[Flags]
internal enum ChannelMask
{
    None = 0,
    Red = 1,
    Green = 2,
    Blue = 4,
    Alpha = 8,
    All = 15,
}

internal enum TextureAlphaMode
{
    Opaque = 0,
    Blend = 1,
    Cutout = 2,
}

internal enum TextureSource
{
    Embedded = 0,
    Resolver = 1,
    Missing = 2,
    Failed = 3,
}

public enum ViewerMessageSeverity
{
    Informational = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}
