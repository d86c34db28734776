using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;
using RPFView.Models;

namespace RPFView.App.Viewers;

/// <summary>One row of the model viewer's mesh list: the built mesh, its material and texture state, and whether it is shown.</summary>
public sealed class ModelMeshItem : INotifyPropertyChanged
{
    private bool _isVisible = true;
    private string _textureStatus = "";
    private bool _textureMissing;

    public ModelMeshItem(BuiltMesh mesh, ModelMaterial? material)
    {
        Mesh = mesh;
        Material = material;
        // Null means no material at all; "" means a material without a diffuse texture.
        DiffuseName = material is null ? null : material.DiffuseTexture ?? "";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the user shows or hides the mesh (not by <see cref="SetVisibleSilently"/>).</summary>
    public event EventHandler? VisibilityChanged;

    public BuiltMesh Mesh { get; }
    public ModelMaterial? Material { get; }
    public string Name => Mesh.Name;
    public string? DiffuseName { get; }
    public string? Warning => Mesh.Warning;

    public GeometryModel3D? Model { get; set; }
    public Material? TextureMaterial { get; set; }

    public string TextureStatus
    {
        get => _textureStatus;
        set => Set(ref _textureStatus, value);
    }

    public bool TextureMissing
    {
        get => _textureMissing;
        set => Set(ref _textureMissing, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (Set(ref _isVisible, value))
                VisibilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Sets the visibility and updates the binding, without raising <see cref="VisibilityChanged"/>.</summary>
    public void SetVisibleSilently(bool visible) => Set(ref _isVisible, visible, nameof(IsVisible));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}
