namespace GpsMerger;

/// <summary>
/// Progress of a merge: one step per input file, plus one for saving
/// </summary>
/// <param name="Step">steps done so far</param>
/// <param name="TotalSteps">number of steps in all</param>
/// <param name="Message">what is being done now</param>
public sealed record MergeProgress(int Step, int TotalSteps, string Message);
