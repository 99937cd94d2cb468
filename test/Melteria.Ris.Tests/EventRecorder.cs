using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.EventBus.Local;

namespace Melteria.Ris.Tests;

/// <summary>
/// A local event handler that keeps the events it receives.
/// </summary>
public class EventRecorder<TEvent> : List<TEvent>, ILocalEventHandler<TEvent>
{
    public Task HandleEventAsync(TEvent eventData)
    {
        Add(eventData);
        return Task.CompletedTask;
    }

    public static void Register(IServiceCollection services) =>
        services.AddSingleton<EventRecorder<TEvent>>().AddSingleton<ILocalEventHandler<TEvent>>(provider => provider.GetRequiredService<EventRecorder<TEvent>>());
}
