/*
 * Contract exposing ped names and building a folder catalog per ped; the catalog may be null.
 */
using System.IO.Compression;
using RPFView.Core;
using RPFView.Meta;
using RPFView.Textures;
using RPFView.Models;

namespace RPFView.App.Viewers.Studio;

internal interface IPedWardrobe
{
    IReadOnlyList<string> Peds { get; }

    PedFolderCatalog? BuildCatalog(string ped);
}
