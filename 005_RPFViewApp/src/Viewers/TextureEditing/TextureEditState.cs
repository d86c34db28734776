namespace RPFView.App.Viewers.TextureEditing;

/// <summary>How a working (editable) texture differs from the loaded snapshot.</summary>
internal enum TextureEditState
{
    /// <summary>Identical to the loaded state — no pending edit.</summary>
    Unchanged,

    /// <summary>Bytes differ from the loaded state — re-saves as the same slot.</summary>
    Modified,

    /// <summary>Imported here; the slot's dictionary is rewritten at save time.</summary>
    New
}
