/*
 * Holds the app's credits data: two records describe a credited project and a headed group of
 * them, and a static class exposes a fixed list of groups, a trademark line and the packaged
 * licence notices. The groups are built once, when the class is first used, from nested collection
 * expressions, and their order stays as written. The notices are not stored in the class but read
 * from a resource embedded in the assembly each time they are requested, with a short fallback
 * message when that resource is absent.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RPFView.App.Services;

/// <summary>One credited project: what it is, who made it, what we used, and its licence.</summary>
public sealed record CreditEntry(
    string Name,
    string Author,
    string WhatWeUsed,
    string License,
    string Url);

/// <summary>A headed group of related credits.</summary>
public sealed record CreditGroup(string Title, string Note, IReadOnlyList<CreditEntry> Entries);

/// <summary>
/// Credits for the community projects and libraries RPFView relies on, in our own words,
/// plus the licence notices those projects ask us to keep. The full notices ship inside the app, too.
/// </summary>
public static class Credits
{
    /// <summary>The required trademark line (shown on the credits view and in the packaged notices).</summary>
    public const string TrademarkNote =
        "Grand Theft Auto V, Grand Theft Auto IV and Red Dead Redemption 2 and their icons are "
        + "trademarks of Rockstar Games / Take-Two Interactive. RPFView is not affiliated with "
        + "or endorsed by Rockstar Games.";

    /// <summary>The full licence notices file shipped with the build (a short message if it is missing).</summary>
    public static string NoticesText
    {
        // Nothing is cached, so each read opens the embedded resource again and reads it in full.
        // The name passed in must exactly match the name under which the notices file was
        // embedded. GetManifestResourceStream returns null when no resource has that name, and
        // this getter then returns the fallback message instead of throwing.
        get
        {
            using Stream? stream = typeof(Credits).Assembly
                .GetManifestResourceStream("RPFView.App.THIRD_PARTY_NOTICES.md");
            // The using declaration disposes the stream when the getter returns, after ReadToEnd
            // has consumed it, so the reader needs no disposal of its own. StreamReader detects
            // the text encoding from a byte order mark and otherwise reads the text as UTF-8.
            return stream is null
                ? "The licence notices are not included in this build."
                : new StreamReader(stream).ReadToEnd();
        }
    }

    /// <summary>
    /// The initialiser runs once, so every read returns the same list instance with no copy. Each
    /// untyped new(...) is target-typed from the element type, giving CreditGroup at the outer
    /// level and CreditEntry inside a group's brackets. Arguments are positional, so entries must
    /// follow the record's order of Name, Author, WhatWeUsed, License and Url. Several entries pass
    /// null as their License.
    /// </summary>
    public static IReadOnlyList<CreditGroup> Groups { get; } =
    [
        new("Game files and keys",
            "RPFView reads the games' files with its own code. These projects showed how the files "
            + "are built and locked.",
            [
                new("GTAUtil (gta-toolkit)", "Neodymium",
                    "How GTA V archives are encrypted, and how the AES key is found in GTA5.exe.",
                    "MIT", "https://github.com/Neodymium146/gta-toolkit"),
                new("CodeWalker", "dexyfex",
                    "magic.dat, from which the GTA V keys are decoded (downloaded only when you agree), "
                    + "and how GTA V Enhanced textures, models and shaders are laid out.",
                    null, "https://github.com/dexyfex/CodeWalker"),
                new("Swage", "0x1F9F1",
                    "How Red Dead Redemption 2 archives are built and encrypted. No code or data was copied.",
                    null, "https://github.com/0x1F9F1/Swage"),
                new("rpf-archive-rs", "VIRUXE",
                    "The layout of Red Dead Redemption 2 archive entries.",
                    "Unlicense", "https://github.com/VIRUXE/rpf-archive-rs"),
                new("Sollumz", "Sollumz team",
                    "Weapon tint palettes were checked against how Sollumz reads them.",
                    "GPL-3.0", "https://github.com/Sollumz/Sollumz"),
                new("Oodle", "RAD Game Tools / Epic Games",
                    "Decompresses Red Dead Redemption 2 files. Not included: RPFView uses the copy that comes with your game.",
                    null, "https://www.radgametools.com/oodle.htm"),
            ]),

        new("Libraries included in RPFView",
            "Open-source libraries that are part of RPFView.",
            [
                new(".NET", "Microsoft and the .NET Foundation",
                    "The runtime RPFView is built on (included in the app).",
                    "MIT", "https://github.com/dotnet/runtime"),
                new("BCnEncoder.Net", "Nominom",
                    "Decodes compressed game textures.",
                    "MIT or Unlicense", "https://github.com/Nominom/BCnEncoder.NET"),
                new("CommunityToolkit.Mvvm", ".NET Foundation",
                    "The app's window and command plumbing.",
                    "MIT", "https://github.com/CommunityToolkit/dotnet"),
                new("AvalonEdit", "AvalonEdit contributors",
                    "The text and XML viewer.",
                    "MIT", "https://github.com/icsharpcode/AvalonEdit"),
                new("Helix Toolkit", "Helix Toolkit contributors",
                    "The 3D model viewer.",
                    "MIT", "https://github.com/helix-toolkit/helix-toolkit"),
                new("SkiaSharp", "Microsoft (with Skia and libwebp, BSD-3-Clause)",
                    "Saves images as WebP.",
                    "MIT", "https://github.com/mono/SkiaSharp"),
                new("Velopack", "Velopack contributors",
                    "The installer and automatic updates.",
                    "MIT", "https://github.com/velopack/velopack"),
                new("Sentry", "Sentry",
                    "Crash reports (Settings → Privacy).",
                    "MIT", "https://github.com/getsentry/sentry-dotnet"),
                new("PostHog", "PostHog",
                    "Usage statistics (Settings → Privacy).",
                    "MIT", "https://github.com/PostHog/posthog-dotnet"),
            ]),
    ];
}
