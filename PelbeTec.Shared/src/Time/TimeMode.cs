/*
 * Four timing modes stored as a byte: Flexible 0, FixedStart 1, Fixed 2, FixedEnd 3.
 */
namespace PelbeTec.Shared.Time;

public enum TimeMode : byte
{
    Flexible,
    FixedStart,
    Fixed,
    FixedEnd
}
