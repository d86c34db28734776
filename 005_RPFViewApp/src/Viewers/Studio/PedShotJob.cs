/*
 * Holds one job: a slot, one drawable and that drawable's variations.
 */
using RPFView.Models;

namespace RPFView.App.Viewers.Studio;

internal sealed record PedShotJob(
    PedSlotInfo Slot,
    PedDrawableEntry Drawable,
    IReadOnlyList<PedVariationEntry> Variations);
