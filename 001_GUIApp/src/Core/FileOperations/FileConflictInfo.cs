using System.Collections.Generic;

namespace GUI_App.Core.FileOperations;

/// <summary>
/// What a paste meets at its destination: the paths that already exist there, and the sources
/// left out because the destination is inside them (or, for a cut, they are already there).
/// </summary>
public sealed record FileConflictInfo(
    string Destination,
    IReadOnlyList<string> ExistingPaths,
    IReadOnlyList<string> IntoItself);
