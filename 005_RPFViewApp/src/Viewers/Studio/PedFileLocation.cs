namespace RPFView.App.Viewers.Studio;

/// <summary>
/// Where a file lives inside a game folder: which DLC pack, which RPF archive, which parent folder.
/// </summary>
/// <remarks>
/// In <c>mods\folder\x64\dlcpacks\mp_m_freemode... \dlc.rpf\x64k_01\update\update.rpf\models...</c>:
/// Pack = "mp_m_freemode...", Archive = "dlc.rpf".
/// </remarks>
internal sealed record PedFileLocation(string Pack, string Archive, string Folder)
{
    /// <summary>
    /// Splits on both separator kinds; a path with fewer than three components yields null, which
    /// the scan skips.
    /// </summary>
    public static PedFileLocation Of(string virtualPath)
    {
        var parts = virtualPath.Split(['\\', '/']);
        if (parts.Length < 3) return null!;

        // The pack sits at the component after "dlcpacks", not the last one — paths can continue
        // through further RPFs (mods).
        var pack = "";
        // Looks for "dlcpacks" only where an archive, folder and file still follow; base-game
        // paths keep an empty pack.
        for (var i = 0; i < parts.Length - 3; i++)
            if (parts[i].Equals("dlcpacks", System.StringComparison.OrdinalIgnoreCase))
            {
                pack = parts[i + 1].ToLowerInvariant();
                break;
            }

        return new PedFileLocation(pack, parts[^3].ToLowerInvariant(), parts[^2].ToLowerInvariant());
    }
}
