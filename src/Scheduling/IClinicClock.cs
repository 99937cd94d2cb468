using System;

namespace Melteria.Ris.Scheduling;

/// <summary>
/// UTC↔clinic-local conversions for Reservation's fixed-wall-clock DateTime fields.
/// </summary>
public interface IClinicClock
{
    /// <summary>
    /// Converts a universal-time instant to the clinic's local wall-clock time.
    /// </summary>
    DateTime ToClinicTime(DateTime instant);
    /// <summary>
    /// Inverse of ToClinicTime; takes a clinic wall-clock time and returns the universal-time
    /// instant.
    /// </summary>
    DateTime ToUtc(DateTime clinicTime);
}
