using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Melteria.Ris.Scheduling;

/// <summary>
/// Settings of the section "Ris:ClinicTimeZone".
/// </summary>
public class ClinicTimeZoneOptions
{
    /// <summary>
    /// An IANA or Windows time zone id, such as "Africa/Cairo".
    /// </summary>
    public string TimeZoneId { get; set; } = "UTC";
}

public class ClinicClock(IOptions<ClinicTimeZoneOptions> options) : IClinicClock, ISingletonDependency
{
    private readonly TimeZoneInfo _timeZone = TimeZoneInfo.FindSystemTimeZoneById(options.Value.TimeZoneId);

    public DateTime ToClinicTime(DateTime instant) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(instant, DateTimeKind.Utc), _timeZone);

    public DateTime ToUtc(DateTime clinicTime)
    {
        var time = DateTime.SpecifyKind(clinicTime, DateTimeKind.Unspecified);
        // A clinic time that the clock skips, as when summer time starts at midnight, stands for the
        // first instant after the gap: its minute is moved forward to the first one the clock shows.
        if (_timeZone.IsInvalidTime(time))
        {
            time = time.AddTicks(-(time.Ticks % TimeSpan.TicksPerMinute));
            while (_timeZone.IsInvalidTime(time))
            {
                time = time.AddMinutes(1);
            }
        }

        return TimeZoneInfo.ConvertTimeToUtc(time, _timeZone);
    }
}
