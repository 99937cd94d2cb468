using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Ris.PatientDoseBalance;

/// <summary>
/// Repository for per-patient radiation dose records, kept per calendar year.
/// </summary>
public interface IPatientDoseBalanceRepository : IRepository<PatientDoseBalanceEntity, Guid>
{
    #region Query Operations

    /// <summary>
    /// Get all dose balance records for a specific patient in a given year
    /// </summary>
    Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByPatientIdAsync(
        Guid patientId,
        int year,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all dose balance records for a specific order
    /// </summary>
    Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByOrderIdAsync(
        Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get total dose for a specific patient in a given year
    /// </summary>
    Task<decimal> GetTotalDoseForPatientInYearAsync(
        Guid patientId,
        int year,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get dose totals grouped by unit for a patient in a specific year
    /// </summary>
    Task<Dictionary<string, decimal>> GetDoseTotalsByUnitForPatientInYearAsync(
        Guid patientId,
        int year,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all dose balance records for a patient in the current calendar year
    /// </summary>
    Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesForCurrentYearAsync(
        Guid patientId,
        CancellationToken cancellationToken = default);

    #endregion
}
