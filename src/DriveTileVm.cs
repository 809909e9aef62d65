namespace FindWise;

/// <summary>One drive tile: its letter and its formatted item count.</summary>
internal sealed record DriveTileVm(string Letter, string Count);
