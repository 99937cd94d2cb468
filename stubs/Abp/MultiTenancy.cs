// Stand-in for Volo.Abp.MultiTenancy and Volo.Abp.Users (not served). Tenants are read from the
// configuration section "Tenants"; sign-in is not rebuilt: the current user is whoever the caller
// sets, and nobody by default.
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }

        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<Guid?> CurrentId = new();

        public Guid? Id => CurrentId.Value;

        public IDisposable Change(Guid? id)
        {
            var previous = CurrentId.Value;
            CurrentId.Value = id;
            return new DisposeAction(() => CurrentId.Value = previous);
        }
    }

    public class TenantConfiguration
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = default!;
        public Dictionary<string, string> ConnectionStrings { get; set; } = new();
    }

    public interface ITenantStore
    {
        Task<TenantConfiguration?> FindAsync(Guid id);
    }

    public class ConfigurationTenantStore(IConfiguration configuration) : ITenantStore, ISingletonDependency
    {
        private readonly Lazy<List<TenantConfiguration>> _tenants =
            new(() => configuration.GetSection("Tenants").Get<List<TenantConfiguration>>() ?? []);

        public Task<TenantConfiguration?> FindAsync(Guid id) => Task.FromResult(_tenants.Value.FirstOrDefault(t => t.Id == id));
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
        string? Name { get; }
    }

    /// <summary>
    /// ABP's CurrentUser reads the signed-in principal's claims and has no setters. This singleton
    /// holds one settable Id and Name, shared by every scope and thread.
    /// </summary>
    public class CurrentUser : ICurrentUser, ISingletonDependency
    {
        public Guid? Id { get; set; }
        public string? Name { get; set; }
    }
}
