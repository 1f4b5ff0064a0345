// Stand-in for the POS front's plug-in API: an in-memory host that holds orders and kitchen
// orders, answers the plug-in's reads and publishes a notification for every change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    public class FrontHost : IOperationService, INotificationService
    {
        private readonly object sync = new object();

        private readonly Dictionary<Guid, IOrder> orders = new Dictionary<Guid, IOrder>();

        private readonly Dictionary<Guid, IKitchenOrder> kitchenOrders = new Dictionary<Guid, IKitchenOrder>();

        private readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();

        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => kitchenOrderChanged;

        /// <summary>
        /// Adds or replaces the order and publishes its change.
        /// </summary>
        public void SaveOrder(IOrder order)
        {
            lock (sync)
            {
                orders[order.Id] = order;
            }

            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Updated));
        }

        /// <summary>
        /// Adds or replaces the kitchen order and publishes its change.
        /// </summary>
        public void SaveKitchenOrder(IKitchenOrder kitchenOrder)
        {
            lock (sync)
            {
                kitchenOrders[kitchenOrder.Id] = kitchenOrder;
            }

            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder, EntityEventType.Updated));
        }

        public IReadOnlyList<IOrder> GetOrders(bool includeDeliveryOrders, bool includeClosed)
        {
            lock (sync)
            {
                return orders.Values
                    .Where(x => includeDeliveryOrders || !(x is IDeliveryOrder))
                    .Where(x => includeClosed || x.Status != OrderStatus.Closed)
                    .ToList();
            }
        }

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeClosedOrders)
        {
            lock (sync)
            {
                return kitchenOrders.Values
                    .Where(x => includeClosedOrders || !orders.TryGetValue(x.BaseOrderId, out var order) || order.Status != OrderStatus.Closed)
                    .ToList();
            }
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (sync)
            {
                return orders.TryGetValue(orderId, out var order) ? order : null;
            }
        }

        public IKitchenOrder TryGetKitchenOrderById(Guid kitchenOrderId)
        {
            lock (sync)
            {
                return kitchenOrders.TryGetValue(kitchenOrderId, out var kitchenOrder) ? kitchenOrder : null;
            }
        }

        public IKitchenOrder TryGetKitchenOrderByOrder(IOrder order)
        {
            lock (sync)
            {
                return kitchenOrders.Values.FirstOrDefault(x => x.BaseOrderId == order.Id);
            }
        }
    }
}
