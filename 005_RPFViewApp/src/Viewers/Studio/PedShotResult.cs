/*
 * Mutable tally for a run: counters and flags are set directly, while both lists start empty and
 * cannot be replaced, only added to.
 */
namespace RPFView.App.Viewers.Studio;

internal sealed class PedShotResult
{
    public int Written { get; set; }
    public int Skipped { get; set; }
    public int Renamed { get; set; }
    public int MissingTextures { get; set; }
    public int Placeholders { get; set; }
    public bool Cancelled { get; set; }
    public bool OutOfMemory { get; set; }
    public List<string> MissingTextureNames { get; } = [];
    public List<string> Errors { get; } = [];
}
