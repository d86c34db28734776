namespace RPFView.App.Viewers.Weapons;

using RPFView.App.Viewers.Studio;

/// <summary>
/// Names an image. Every word between two braces is a placeholder:
///
///     <c>weapons/{group}/{dlc}/{weapon}</c> puts the pistols in one folder per pack
///     <c>{weapon}_{tint}</c> files every tint a weapon ships with beside one another
///     <c>weapons/{group}/components/{component}</c> collects every magazine that fits any gun
///     <c>{slot}/{kind}_{name}</c> groups by what the part is, then by what it fits
///
/// <c>{weapon}</c> and <c>{component}</c> are the names the game gives things. Inside
/// the braces a name may carry a format after a colon, as <c>{tint:00}</c>; what is
/// left over of a name is literal, so <c>/</c> makes folders.
/// </summary>
internal sealed class WeaponShotNamePattern
{
    /// <summary>
    /// Each default passes MayCollide for its kind. The tint default holds weapon and tint, the
    /// fitted-component default holds weapon and component, and the alone default holds component.
    /// </summary>
    public const string DefaultWeaponText = "{weapon}";
    public const string DefaultTintText = "tints/{weapon}_{tint}";
    public const string DefaultComponentText = "components/{weapon}/{component}";
    public const string DefaultAloneComponentText = "components/{component}";

    private readonly NameTemplate _template;
    private WeaponShotNamePattern(NameTemplate template) => _template = template;

    public static readonly IReadOnlyList<(string Name, string Meaning, string Example)> Placeholders =
    [
        ("weapon", "Weapon name", "WEAPON_PISTOL"),
        ("model", "Weapon model name", "w_pi_pistol"),
        ("group", "Weapon group", "pistol, rifle"),
        ("dlc", "DLC pack of the weapon (\"base\" for the base game)", "mpgunrunning"),
        ("tint", "Tint number (0 is the weapon's own colour)", "0"),
        ("component", "Component, camo or finish name (empty for weapon and tint images)", "COMPONENT_AT_PI_SUPP_02"),
        ("componentModel", "Model name of the component (empty for weapon and tint images)", "w_at_pi_supp_2"),
        ("slot", "Where the component goes (empty for weapon and tint images)", "clip, scope, muzzle, camo"),
        ("kind", "\"weapon\", \"tint\", \"component\", \"camo\" or \"finish\"", "component"),
    ];

    /// <summary>
    /// Tint is the only placeholder declared numeric, and the only one whose format Value passes
    /// on.
    /// </summary>
    private static readonly string[] NumericNames = ["tint"];

    public string Text => _template.Text;

    /// <summary>The placeholder names this pattern uses.</summary>
    public IReadOnlySet<string> UsedNames => _template.UsedNames;

    /// <summary>
    /// On failure, pattern stays null and error carries the parser's message, which Parse throws as
    /// a FormatException.
    /// </summary>
    public static bool TryParse(string text, out WeaponShotNamePattern? pattern, out string? error)
    {
        pattern = null;
        if (!NameTemplate.TryParse(text, Placeholders.Select(p => p.Name).ToList(), NumericNames, out var template, out error))
            return false;

        pattern = new WeaponShotNamePattern(template);
        return true;
    }

    public static WeaponShotNamePattern Parse(string text)
        => TryParse(text, out var pattern, out var error) ? pattern! : throw new FormatException(error);

    /// <summary>
    /// Whether images of this kind could come out with one name: a tint image needs
    /// the weapon and the tint in its name, a component image the component.
    /// Ignoring this lets the second image silently overwrite the first.
    /// </summary>
    public bool MayCollide(WeaponShotKind kind, bool alone = false)
    {
        // For example, "{weapon}" used as a tint pattern collides, because every tint of one
        // weapon gets the same name. "components/{component}" collides for fitted parts, because
        // one component fitted to two weapons gets one name.
        var names = UsedNames;
        var weapon = names.Contains("weapon");
        // A part shot on its own needs only the component or its model name. A fitted part, camo
        // or finish also needs the weapon.
        return kind switch
        {
            WeaponShotKind.Weapon => !weapon,
            WeaponShotKind.Tint => !weapon || !names.Contains("tint"),
            WeaponShotKind.Component when alone => !names.Contains("component") && !names.Contains("componentmodel"),
            _ => !weapon || (!names.Contains("component") && !names.Contains("componentmodel")),
        };
    }

    /// <summary>
    /// The path of the file this subject is saved as, relative to the output folder.
    /// A part shot names itself after the part; everything else names itself after
    /// the weapon.
    /// </summary>
    public string Format(WeaponShotSubject subject, string extension = ".png")
    {
        ArgumentNullException.ThrowIfNull(subject);
        var part = subject.Part;
        // The last argument is the part's name for a part shot and the weapon's name for every
        // other shot.
        return _template.Format(
            (name, format) => Value(subject, name, format),
            extension,
            part?.Name ?? subject.Weapon.Name);
    }

    /// <summary>
    /// These cases match componentmodel in lowercase, and any name not matched formats as empty.
    /// Component, componentmodel and slot come out empty when Part or Slot is null.
    /// </summary>
    private static string Value(WeaponShotSubject s, string name, string format) => name switch
    {
        "weapon" => s.Weapon.Name,
        "model" => s.Weapon.ModelName,
        "group" => s.Weapon.GroupKey,
        "dlc" => s.Weapon.PackLabel,
        "tint" => NameTemplate.Number(s.Tint, format),
        "component" => s.Part?.Name ?? "",
        "componentmodel" => s.Part?.Info.Model.ToLowerInvariant() ?? "",
        "slot" => s.Slot?.Key ?? "",
        "kind" => s.Kind.ToString().ToLowerInvariant(),
        _ => "",
    };
}

/// <summary>Which kinds of weapon images a run makes.</summary>
internal sealed record WeaponShotSelection
{
    /// <summary>One of every weapon, on its own.</summary>
    public bool Weapons { get; init; } = true;

    /// <summary>Every weapon in every colour its model ships in.</summary>
    public bool Tints { get; init; }

    /// <summary>Every attachment, together with the weapon it is fitted to.</summary>
    public bool Components { get; init; } = true;

    /// <summary>Every attachment on its own.</summary>
    public bool ComponentsAlone { get; init; }

    /// <summary>Every camouflage, fitted to a weapon it suits.</summary>
    public bool Camos { get; init; } = true;

    /// <summary>The livery colour camouflaged weapons are shown in.</summary>
    public int LiveryColour { get; init; }

    /// <summary>Every finish, fitted to a weapon it suits.</summary>
    public bool Finishes { get; init; } = true;
}

/// <summary>How the weapon automation is to run.</summary>
internal sealed record WeaponShotOptions
{
    public int Size { get; init; } = 512;
    public WeaponShotAngle Angle { get; init; }

    public bool LayFlat { get; init; } = true;

    /// <summary>
    /// Format gives paths relative to this folder, so a "/" in a pattern makes subfolders under it.
    /// </summary>
    public required string OutputFolder { get; init; }

    public required WeaponShotNamePattern WeaponPattern { get; init; }
    public required WeaponShotNamePattern TintPattern { get; init; }
    public required WeaponShotNamePattern ComponentPattern { get; init; }

    public bool SkipExisting { get; init; }

    public PedShotFormat Format { get; init; }
    public int Quality { get; init; } = 90;

    /// <summary>Whether this run may draw on the worker processes.</summary>
    public bool UseWorkers { get; init; }
}
