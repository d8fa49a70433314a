namespace PelbeTec.Telemetry;

/// <summary>
/// Ierakstu prioritāte.
/// </summary>
public enum TelemetryPriority { Low = 0, Exam = 1, Error = 2 }
