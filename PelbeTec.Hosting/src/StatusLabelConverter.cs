using System.Globalization;
using Avalonia.Data.Converters;
using PelbeTec.Shared;

namespace PelbeTec.Hosting.Localization;

/// <summary>A subject status (notStarted/ongoing/closed to the client, Prepare/Testing/Stopped in the exam) or candidate status (NotLogin, Testing, …) as a label.</summary>
public sealed class StatusLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        "notStarted" or "Prepare" or "NotLogin" => Loc.T("core.not_started"),
        "ongoing" or "Testing" => Loc.T("core.testing"),
        "Absent" => Loc.T("core.absent"),
        "Suspension" => Loc.T("core.suspended"),
        "closed" or "Stopped" => Loc.T("cli.status_closed"),
        "Finished" => Loc.T("cli.status_finished"),
        _ => value,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
