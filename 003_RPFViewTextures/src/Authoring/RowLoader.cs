namespace RPFView.Textures.Authoring;

/// <summary>
/// Fills <paramref name="row"/> with the float BGRA values of source row <paramref name="y"/>.
/// </summary>
internal delegate void RowLoader(int y, Span<float> row);
