using System.Windows.Media.Media3D;
using RPFView.App.Services;
using RPFView.App.Viewers.Studio;
using RPFView.Models;

namespace RPFView.App.Viewers;

internal static class ModelDefaultView
{
    private static SettingsService? _settings;

    public static void Initialize(SettingsService settings) => _settings = settings;

    public static bool IsCustom => _settings?.Current.ModelDefaultView is not null;

    /// <summary>The opening <c>Camera.LookDirection</c> for a 3D model tab. It uses the user's saved
    /// default when one is set, and the built-in standard look otherwise.</summary>
    public static Vector3D LookDirection(bool ped)
    {
        var angle = _settings?.Current.ModelDefaultView;
        return angle is null ? StandardLook(ped) : ToLook(angle, ped);
    }

    /// <summary>Persists <paramref name="look"/> (the camera-to-target vector, not yet negated, not
    /// normalized) as the default look for future opens. Returns false on a zero-length or
    /// non-finite vector rather than persisting garbage.</summary>
    public static bool Save(Vector3D look, bool ped)
    {
        // The squared-length test catches NaN and infinity too, so Normalize in ToAngle always
        // gets a usable vector.
        if (_settings is null || look.LengthSquared < 1e-12 || !double.IsFinite(look.LengthSquared)) return false;
        _settings.Current.ModelDefaultView = ToAngle(look, ped);
        return _settings.Save();
    }

    /// <summary>Clears the saved default, going back to the standard look.</summary>
    public static bool Reset()
    {
        if (_settings is null) return false;
        _settings.Current.ModelDefaultView = null;
        return _settings.Save();
    }

    /// <summary>
    /// A ped-style name on either the drawable or the model counts, as does any bone whose name
    /// starts with SKEL_.
    /// </summary>
    public static bool IsPed(ModelFile model, ModelDrawable drawable) =>
        PedNaming.ParseDrawable(drawable?.Name) is not null || PedNaming.ParseDrawable(model?.Name) is not null
           || (drawable?.Bones.Any(b => b?.Name?.StartsWith("SKEL_", StringComparison.OrdinalIgnoreCase) == true) ?? false);

    internal static Vector3D StandardLook(bool ped) => ped ? new Vector3D(-0.35, 1, -0.25) : new Vector3D(-0.55, -1, -0.55);

    internal static Vector3D ToLook(ModelViewAngle angle, bool ped)
    {
        double yaw = angle.Yaw * Math.PI / 180.0;
        // Pitch stays within ±85° so the look never runs parallel to the up axis, where yaw would
        // be undefined.
        double pitch = Math.Clamp(angle.Pitch, -85, 85) * Math.PI / 180.0;
        double flip = ped ? -1 : 1;
        // The ped flip mirrors yaw 180° in the XY plane, so one stored angle gives a front view
        // for both kinds of model; pitch is shared. Yaw 0, pitch 0 puts the camera at +Y, or -Y
        // for a ped.
        var camOffset = new Vector3D(flip * Math.Sin(yaw) * Math.Cos(pitch), flip * Math.Cos(yaw) * Math.Cos(pitch), Math.Sin(pitch));
        return -camOffset;
    }

    internal static ModelViewAngle ToAngle(Vector3D look, bool ped)
    {
        var camOffset = -look;
        camOffset.Normalize();
        double flip = ped ? -1 : 1;
        // Flipping both Atan2 arguments undoes the ped mirror from ToLook, so saving then loading
        // round-trips to the same look.
        double yaw = Math.Atan2(flip * camOffset.X, flip * camOffset.Y) * 180.0 / Math.PI;
        double pitch = Math.Asin(Math.Clamp(camOffset.Z, -1, 1)) * 180.0 / Math.PI;
        // Values are rounded to two decimals, so a saved angle can differ slightly from the live
        // camera.
        return new ModelViewAngle { Yaw = Math.Round(yaw, 2), Pitch = Math.Round(Math.Clamp(pitch, -85, 85), 2) };
    }
}
