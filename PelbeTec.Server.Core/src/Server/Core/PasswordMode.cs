namespace PelbeTec.Server.Core;

/// <summary>How student passwords are set in bulk (<see cref="Persistence.ExamRepository.ApplyPasswordModeAsync"/>).</summary>
public enum PasswordMode
{
    Fixed,
    Code,
    Birthday,
    Random,

    // The names the server app uses for the same values.
    ByCode = Code, DateOfBirth = Birthday
}
