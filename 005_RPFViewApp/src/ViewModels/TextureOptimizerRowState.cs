/*
 * Eight states, from Reading to Failed, for texture optimizer rows.
 */
using RPFView.Textures;

namespace RPFView.App.ViewModels;

public enum TextureOptimizerRowState
{
    Reading,
    ToOptimize,
    WithinLimit,
    BelowMinimum,
    CannotOptimize,
    Working,
    Done,
    Failed,
}
