// Stand-in for the POS front's plug-in API: the services the front hands to a plug-in.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool includeDeliveryOrders, bool includeClosed);

        /// <summary>
        /// With false, kitchen orders whose base order is closed are left out.
        /// </summary>
        IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeClosedOrders);

        IOrder TryGetOrderById(Guid orderId);

        IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId);

        /// <summary>
        /// The first kitchen order whose BaseOrderId is the order's Id, or null.
        /// </summary>
        IKitchenOrder TryGetKitchenOrderByOrder(IOrder order);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
    }
}
