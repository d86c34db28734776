/*
 * Declares a two-value internal enumeration: System as 0 and Graphics as 1.
 */
namespace RPFView.Textures.Resources;

internal enum ResourceSegment
{
    System = 0,
    Graphics = 1
}
