/*
 * Holds one texture dictionary's observable sweep state for the UI. The toolkit generates
 * notifying properties from the private fields, and changing State also notifies CanInclude.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RPFView.Textures;

namespace RPFView.App.ViewModels;

/// <summary>
/// One texture dictionary in the sweep.
/// </summary>
public sealed partial class TextureOptimizerRow : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanInclude))]
    private TextureOptimizerRowState _state;

    [ObservableProperty]
    private bool _isIncluded = true;

    [ObservableProperty]
    private string _before = "";

    [ObservableProperty]
    private string _after = "";

    [ObservableProperty]
    private string _details = "";

    [ObservableProperty]
    private string _status = "Reading…";

    public TextureOptimizerRow(string virtualPath, string relativePath, bool inArchive)
    {
        VirtualPath = virtualPath;
        RelativePath = relativePath;
        InArchive = inArchive;
    }

    /// <summary>
    /// Settable inside the assembly, unlike RelativePath, so the path can be replaced after
    /// construction.
    /// </summary>
    public string VirtualPath { get; internal set; }
    public string RelativePath { get; }
    public bool InArchive { get; }

    internal TextureDictionarySummary? Summary { get; set; }

    internal TextureDictionaryOptimization? Plan { get; set; }

    /// <summary>Raised when IsIncluded flips.</summary>
    internal event EventHandler? IncludedChanged;

    /// <summary>
    /// Only rows still waiting to be optimized can be included.
    /// </summary>
    public bool CanInclude => State == TextureOptimizerRowState.ToOptimize;

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so listeners see real
    /// flips only.
    /// </summary>
    partial void OnIsIncludedChanged(bool value) => IncludedChanged?.Invoke(this, EventArgs.Empty);
}
