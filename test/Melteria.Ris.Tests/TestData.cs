/*
 * Builds orders, order services, price lines and reservations filled with fixed sample values.
 * Callers override only what a test cares about, such as ids, dates, patient code or performer.
 * NewOrderService takes its ids from the order's first service. CreateOrderServiceAsync therefore
 * stores the order first and then the service built from it, each in its own unit of work. The
 * extension methods on RisTestApplication return the stored entity or value for later assertions.
 */
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.Args;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Microsoft.Extensions.DependencyInjection;

namespace Melteria.Ris.Tests;

/// <summary>
/// Orders as the application builds them, stored through the order manager.
/// </summary>
public static class TestData
{
    /// <summary>
    /// Fresh ids for everything but the order and the optional reservation, so each call describes
    /// a distinct service.
    /// </summary>
    public static OrderServiceValueObjectArgs Service(Guid orderId, Guid? reservationId = null) => new()
    {
        OrderId = orderId, OrderServiceId = Guid.NewGuid(), ServiceId = Guid.NewGuid(), ServiceName = "CT Brain",
        BranchId = Guid.NewGuid(), BranchName = "Heliopolis", RoomId = Guid.NewGuid(), RoomName = "CT 1",
        ModalityId = Guid.NewGuid(), ModalityName = "CT", ReservationId = reservationId, ShowOnWorklist = true
    };

    /// <summary>
    /// Each optional argument falls back to a new id, the current UTC time or the sample patient
    /// code.
    /// </summary>
    public static OrderEntity NewOrder(Guid? patientId = null, DateTime? orderDate = null, Guid? reservationId = null, Guid? id = null, string patientCode = "P-100")
    {
        id ??= Guid.NewGuid();
        var order = OrderEntity.Create(new CreateOrderArgs
        {
            Id = id.Value,
            Patient = new OrderValueObjectArgs { Id = patientId ?? Guid.NewGuid(), Name = "Mona Adel", Code = patientCode },
            ReferringPhysician = new OrderValueObjectArgs { Id = Guid.NewGuid(), Name = "Dr. Hany" },
            OrderDate = orderDate ?? DateTime.UtcNow,
            Priority = Priority.Routine
        });
        // The code is set after Create and built from the first eight characters of the order id.
        order.Code = "O-" + id.ToString()![..8];
        // Every order starts with exactly one service, which NewOrderService later reads as
        // Services[0].
        order.Services.Add(OrderServiceValueObject.Create(Service(id.Value, reservationId)));
        return order;
    }

    /// <summary>
    /// Stores the order in its own unit of work and unwraps the manager's result.
    /// </summary>
    public static async Task<OrderEntity> CreateOrderAsync(this RisTestApplication app, OrderEntity? order = null) =>
        (await app.UnitOfWorkAsync(services => services.GetRequiredService<IOrderManager>().CreateAsync(order ?? NewOrder()))).Value;

    /// <summary>
    /// Prices one line in Egyptian pounds from its patient and insurance shares; when a percentage
    /// is given, a discount labelled loyalty is added to that price.
    /// </summary>
    public static OrderServiceLineItem Line(Guid orderId, decimal patient, decimal insurance = 0, int quantity = 1, decimal? percentage = null, Guid? serviceId = null)
    {
        var price = ServicePrice.Create(new Money(patient, Currency.Egp), new Money(insurance, Currency.Egp));
        return new OrderServiceLineItem(orderId, serviceId ?? Guid.NewGuid(), quantity, percentage is null ? price : price.AddPercentageDiscount(percentage.Value, "loyalty"));
    }

    /// <summary>
    /// The performer name is set, and the boolean passed after the prices is true, only when a
    /// performerId is given; the other positional values are fixed samples.
    /// </summary>
    public static ReservationServiceEntity ReservationService(Guid reservationId, Guid? roomId = null, Guid? serviceId = null, Guid? performerId = null) =>
        new(Guid.NewGuid(), reservationId, roomId ?? Guid.NewGuid(), "CT 1", Guid.NewGuid(), "Nile Insurance", Guid.NewGuid(), "Gold",
            Guid.NewGuid(), serviceId ?? Guid.NewGuid(), "CT Brain", 300, 700, 1000, performerId != null, 30, true, 100, null, null, null,
            "Fasting", performerId, performerId == null ? null : "Dr. Omar");

    /// <summary>
    /// Services are given as factories so each can be bound to the id generated inside; with none,
    /// DefaultIfEmpty adds one default service.
    /// </summary>
    public static ReservationEntity NewReservation(DateTime? date = null, Guid? branchId = null, Guid? patientId = null, params Func<Guid, ReservationServiceEntity>[] services)
    {
        var id = Guid.NewGuid();
        // The code is R- followed by the first eight characters of the reservation id.
        return ReservationEntity.Create(id, "R-" + id.ToString()[..8], ReservationPatientValueObject.Create(patientId ?? Guid.NewGuid(), "Mona Adel", "P-100", false),
            ReservationBranchValueObject.Create(branchId ?? Guid.NewGuid(), "Heliopolis"), ReservationReferringPhysicianValueObject.Create(Guid.NewGuid(), "Dr. Hany"),
            date ?? DateTime.UtcNow, services.Select(service => service(id)).DefaultIfEmpty(ReservationService(id)).ToList());
    }

    public static OrderServiceEntity NewOrderService(OrderEntity order, Action<CreateOrderServiceArgs>? change = null)
    {
        // Reuses the ids of the order's first service, so the order service matches that order
        // line.
        var service = order.Services[0];
        var args = new CreateOrderServiceArgs
        {
            Id = service.OrderServiceId, OrderId = order.Id, OrderCode = order.Code, ServiceId = service.ServiceId, ServiceName = "CT Brain",
            BranchId = service.BranchId, BranchName = "Heliopolis", RoomId = service.RoomId, RoomName = "CT 1",
            ModalityId = service.ModalityId, ModalityName = "CT", ModalityAeTitle = "CT1", PatientId = order.Patient.Id,
            PatientName = order.Patient.Name, PatientCode = order.Patient.Code, ProviderName = "Nile Insurance", Quantity = 1, ShowOnWorklist = true
        };
        // Lets a test change any argument before the entity is created.
        change?.Invoke(args);
        return OrderServiceEntity.Create(args);
    }

    public static async Task<OrderServiceEntity> CreateOrderServiceAsync(this RisTestApplication app, Action<CreateOrderServiceArgs>? change = null, string patientCode = "P-100")
    {
        // The order is stored first, in its own unit of work, and the order service in a second
        // one.
        var service = NewOrderService(await app.CreateOrderAsync(NewOrder(patientCode: patientCode)), change);
        await app.UnitOfWorkAsync(services => services.GetRequiredService<IOrderServiceManager>().CreateAsync(service));
        return service;
    }

    public static async Task<OrderServiceWorklistValueObject> AddWorklistItemAsync(this RisTestApplication app, Guid orderServiceId, int suffix = 0)
    {
        // Left laterality with the sample patient code and the caller's suffix.
        var item = OrderServiceWorklistValueObject.Create(LateralityEnum.Left, "P-100", suffix);
        await app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<IOrderServiceManager>();
            // Loads the order service in the same unit of work that adds the item, so the change
            // is saved when that unit ends.
            await manager.AddWorklistItemAsync((await manager.GetAsync(orderServiceId)).Value, item, true);
        });
        return item;
    }
}
