/*
 * Declares a domain service for creating patient refund reason records, registered as a transient
 * dependency.
 */
using FluentResults;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.RefundReasons;


public interface IPatientRefundReasonManager : IDomainService, ITransientDependency
{
    Task<Result<PatientRefundReasonsEntity>> CreateAsync(PatientRefundReasonsEntity entity);
}
