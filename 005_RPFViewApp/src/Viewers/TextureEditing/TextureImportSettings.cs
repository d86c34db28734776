namespace RPFView.App.Viewers.TextureEditing;

/// <summary>Size policy applied to an imported image before it becomes a texture.</summary>
internal enum TextureImportSize
{
    /// <summary>
    /// First member, so default(TextureImportSize) and any unset field mean Original.
    /// </summary>
    Original,
    PowerOfTwo,
    Max4096,
    Max2048,
    Max1024,
    Max512
}

/// <summary>How an import reconciles with an existing texture of the same name.</summary>
internal enum TextureNameConflict
{
    Replace,
    KeepBoth
}
