/*
 * Tree node kinds; default(TreeNodeKind) is Placeholder.
 */
namespace RPFView.App.ViewModels;

public enum TreeNodeKind
{
    Placeholder = 0,
    GameRoot = 1,
    DiskFolder = 2,
    Archive = 3,
    ArchiveFolder = 4,
}
