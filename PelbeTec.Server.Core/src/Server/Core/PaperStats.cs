namespace PelbeTec.Server.Core;

/// <summary>A graded paper: raw points, their maximum, the converted score and the percent.</summary>
public readonly record struct PaperStats(double Raw, double RawMax, double Converted, double Percent);
