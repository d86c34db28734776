using System.Buffers.Binary;

namespace RPFView.Meta;

/// <summary>One text entry: the label's hash and its text.</summary>
public readonly record struct Gxt2Entry(uint LabelHash, string Text);
