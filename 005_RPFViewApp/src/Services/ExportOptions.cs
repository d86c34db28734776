using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using RPFView.Core;
using RPFView.Meta;
using RPFView.Textures;

namespace RPFView.App.Services;

/// <summary>
/// Export profile: whether and how entries are converted on export.
/// </summary>
public sealed record ExportOptions(
	bool Convert,
	TextureExportFormat TextureFormat = TextureExportFormat.Dds,
	ModelExportFormat ModelFormat = ModelExportFormat.Glb,
	bool MetaToXml = true)
{
	/// <summary>
	/// These explicit properties replace the ones a positional record would generate, and each
	/// starts from its constructor argument.
	/// </summary>
	public bool Convert { get; init; } = Convert;

	public TextureExportFormat TextureFormat { get; init; } = TextureFormat;

	public ModelExportFormat ModelFormat { get; init; } = ModelFormat;

	public bool MetaToXml { get; init; } = MetaToXml;

	/// <summary>
	/// This is not a constructor parameter, so it stays at the enum's zero value unless it is set
	/// with an initializer or a with-expression. Raw leaves it there.
	/// </summary>
	public ExportConflictMode Conflicts { get; init; }

	/// <summary>Exports entries as they are stored, without conversion.</summary>
	public static ExportOptions Raw { get; } = new ExportOptions(Convert: false, TextureExportFormat.Dds, ModelExportFormat.Glb, MetaToXml: true);
}
