/*
 * Immutable result of a game-folder check: status, message, optional folder path.
 */
namespace RPFView.App.Services;

public sealed record GameFolderCheck(GameFolderStatus Status, string Message, string? Folder = null)
{
    public bool IsValid => Status == GameFolderStatus.Valid;
}
