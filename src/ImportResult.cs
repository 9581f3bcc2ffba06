using System.Collections.Generic;

namespace AmigaWinLauncher;

/// <summary>Outcome of the import workflow, handed back to the library.</summary>
internal sealed class ImportResult
{
    public required string Source { get; init; }
    public required string WorkDir { get; init; }
    public required string FilesDir { get; init; }
    /// <summary>
    /// Starts empty, so callers never see null unless it is reassigned.
    /// </summary>
    public List<GameCandidate> Candidates = new();
}
