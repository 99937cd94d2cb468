/*
 * Creates patient refund reason records by inserting the given entity through the repository and
 * wrapping it in a successful Result.
 */
using System;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Ris.Enums;
using Volo.Abp;
using Volo.Abp.Domain.Services;
using Volo.Abp.Domain.Repositories;

using Volo.Abp.Users;

namespace Melteria.Ris.RefundReasons;

public class PatientRefundReasonManager : IPatientRefundReasonManager, IDomainService
{
    private readonly IRepository<PatientRefundReasonsEntity, Guid> ReasonRepository;

    public PatientRefundReasonManager(IRepository<PatientRefundReasonsEntity, Guid> reasonRepository)
    {
        ReasonRepository = reasonRepository;
    }

    /// <summary>
    /// Always returns Result.Ok; no checks run, and a failed insert surfaces as an exception, not
    /// as a failed Result.
    /// </summary>
    public async Task<Result<PatientRefundReasonsEntity>> CreateAsync(PatientRefundReasonsEntity entity)
    {
        await ReasonRepository.InsertAsync(entity);
        return Result.Ok(entity);
    }
}
