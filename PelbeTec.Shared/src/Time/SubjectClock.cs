namespace PelbeTec.Shared.Time;

/// <summary>
/// Fuente de verdad unica para TODOS los temporizadores de un examen (preguntas,
/// pestaña Subject y pestaña Exam). Cliente y servidor usan exactamente esta
/// aritmetica.
/// No conoce la reloj del sistema: recibe `nowUtc` explicitamente.
/// </summary>
public static class SubjectClock
{
    /// <summary>
    /// Fin efectivo en UTC, o `null` si el modo es Flexible y aun no hay
    /// `candidateStartUtc` (el reloj no ha empezado a contar).
    /// </summary>
    public static DateTime? EffectiveEndUtc(
        SubjectTimeInfo info, DateTime? candidateStartUtc)
    {
        // Extra seconds are added after the mode-specific end, so they also extend a scheduled
        // end; when the base end is null they are never added.
        return BaseEndUtc(info, candidateStartUtc)?.AddSeconds(info.ExtraSeconds);
    }

    private static DateTime? BaseEndUtc(
        SubjectTimeInfo info, DateTime? candidateStartUtc)
    {
        // Unknown modes, and scheduled modes missing their timestamps, yield null; callers then
        // report duration plus extra as remaining.
        return info.Mode switch
        {
            // El reloj no arranca hasta que el alumno pulsa "Comenzar".
            TimeMode.Flexible =>
                candidateStartUtc is { } start
                    ? start + TimeSpan.FromSeconds(info.DurationSec)
                    : (DateTime?)null,
            TimeMode.FixedStart =>
                info.ScheduledStartUtc is { } s
                    ? s + TimeSpan.FromSeconds(info.DurationSec)
                    : (DateTime?)null,
            TimeMode.Fixed =>
                info.ScheduledEndUtc,
            TimeMode.FixedEnd => candidateStartUtc switch
            {
                // El alumno EMPEZO su reloj antes de la hora fija: termina en
                // lo que antes.
                { } cStart when info.ScheduledEndUtc is { } end =>
                    Min(cStart + TimeSpan.FromSeconds(info.DurationSec), end),
                // Sin start del candidato: termina en la hora fija.
                _ when info.ScheduledEndUtc is { } e => e,
                // Sin hora fija: start+dur igual que Flexible.
                _ => candidateStartUtc is { } start2 ? start2 + TimeSpan.FromSeconds(info.DurationSec) : (DateTime?)null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// Segundos restantes (decimal) para el alumno. En Flexible, antes del
    /// start devolvemos duracion+extra (el tiempo concedido). Tras el start,
    /// lo que falta hasta el fin efectivo (nunca negativo).
    /// </summary>
    public static double RemainingSeconds(
        SubjectTimeInfo info, DateTime? candidateStartUtc, DateTime nowUtc)
    {
        // Flexible: mostrar duracion+extra como "lo que te queda" hasta que
        // pulsen COMENZAR; a partir de ahi la aritmetica normal.
        if (candidateStartUtc is null && info.Mode == TimeMode.Flexible)
            return info.DurationSec + info.ExtraSeconds;

        var end = EffectiveEndUtc(info, candidateStartUtc);
        // A scheduled mode with no schedule behaves like an unstarted clock: full allowance shown
        // and, since candidateStartUtc may be null, expiry depends on the mode check in IsExpired.
        if (end is null)
            return info.DurationSec + info.ExtraSeconds;
        // Remaining time is measured against the caller's clock only, so client and server agree
        // when given the same nowUtc. Example: end 10:00:30, now 10:00:00 gives 30.
        var s = (end.Value - nowUtc).TotalSeconds;
        // Clamped at zero so an overdue candidate sees 0, not a negative count; IsExpired relies
        // on this returning exactly 0.
        return s > 0 ? s : 0;
    }

    /// <summary>
    /// TRUE cuando no queda tiempo y el reloj cuenta: el alumno ya pulso
    /// COMENZAR (candidateStartUtc presente) o el modo tiene horario fijo.
    /// En modo Flexible nunca se da por "expirado" antes de pulsar COMENZAR.
    /// </summary>
    public static bool IsExpired(
        SubjectTimeInfo info, DateTime? candidateStartUtc, DateTime nowUtc) =>
        RemainingSeconds(info, candidateStartUtc, nowUtc) <= 0
        && (candidateStartUtc is not null
            || info.Mode is TimeMode.FixedStart or TimeMode.Fixed or TimeMode.FixedEnd);

    /// <summary>
    /// On a tie the second argument wins; both values are equal, so the result is unaffected.
    /// </summary>
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
