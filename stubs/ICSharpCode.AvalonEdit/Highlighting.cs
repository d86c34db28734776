// Stand-in for AvalonEdit (not served here): a syntax highlighting definition. Only the members the
// App calls.
namespace ICSharpCode.AvalonEdit.Highlighting;

/// <summary>A named colouring of a syntax, as the editor's SyntaxHighlighting holds it.</summary>
public interface IHighlightingDefinition
{
    string Name { get; }
}
