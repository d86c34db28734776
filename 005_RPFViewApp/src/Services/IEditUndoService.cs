/*
 * Defines a record describing an undoable edit and an exception for refused undos.
 */
using System.Collections.Generic;

namespace RPFView.App.Services;

public sealed record EditUndoInfo(string Description, string FolderPath,
    IReadOnlyList<string> Select);

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that type also catch this one.
/// </summary>
public sealed class UndoNotPossibleException(string message) : InvalidOperationException(message);
