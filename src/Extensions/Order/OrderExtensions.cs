/*
 * Keeps process-wide marks of the orders chosen for auto-closing, and a count of failed attempts
 * per order, in static concurrent dictionaries keyed by order Id. Entries are only ever added or
 * updated, so a mark outlives the plug-in instance that set it. The other methods check payment,
 * closed status and the kitchen stage. For the kitchen stage they read the host's kitchen orders
 * through PluginContext.Operations, which must therefore be set before any of them is called.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Plugin.AutoClosing.App.Handlers;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Plugin.AutoClosing.App.Extensions.Order
{
    public static class OrderExtensions
    {
        /// <summary>
        /// An order whose kitchen order could not be found this many times is no longer handled.
        /// </summary>
        public const int MaxAttemptsCount = 10;

        /// <summary>
        /// Used as a set: only whether a key is present matters, and the value is always true.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, bool> AutoClosingOrders = new ConcurrentDictionary<Guid, bool>();

        private static readonly ConcurrentDictionary<Guid, int> AttemptsCounts = new ConcurrentDictionary<Guid, int>();

        public static bool IsPaid(this IOrder order)
        {
            // Overpayment also counts as paid, and an order with a zero sum and no payments counts
            // as paid too, because 0 >= 0.
            return order.ProcessedPaymentsSum >= order.ResultSum;
        }

        public static bool IsClosed(this IOrder order)
        {
            return order.Status == OrderStatus.Closed;
        }

        public static bool IsClosed(this Guid orderId)
        {
            // An Id the host does not know gives false.
            return PluginContext.Operations.TryGetOrderById(orderId)?.IsClosed() ?? false;
        }

        public static bool CheckAutoClosing(this IOrder order)
        {
            return order.Id.CheckAutoClosing();
        }

        public static bool CheckAutoClosing(this Guid orderId)
        {
            return AutoClosingOrders.ContainsKey(orderId);
        }

        public static void MarkAsAutoClosing(this IOrder order)
        {
            // Marking an order twice leaves it marked once.
            AutoClosingOrders[order.Id] = true;
        }

        public static void IncreaseAttemptsCount(this IOrder order)
        {
            // The first call for an order stores 1; each later call adds 1.
            AttemptsCounts.AddOrUpdate(order.Id, 1, (id, count) => count + 1);
        }

        public static bool IsActive(this IOrder order)
        {
            return order.Id.IsActive();
        }

        public static bool IsActive(this Guid orderId)
        {
            // An order with no recorded attempts is active.
            return !AttemptsCounts.TryGetValue(orderId, out var count) || count < MaxAttemptsCount;
        }

        /// <summary>
        /// Every kitchen order of the order has started cooking, and not all of them are cooked.
        /// </summary>
        public static bool IsFullCookingStarted(this IOrder order)
        {
            var levels = GetKitchenLevels(order);

            // An order with no kitchen orders gives false. If every kitchen order is Cooked, the
            // second check holds for all of them and the result is false as well.
            return levels.Any() && levels.All(x => x >= OrderChangeHandler.GetStatusForKitchenOrder(KitchenOrderProcessingStatus.Printed))
                && !levels.All(x => x >= OrderChangeHandler.GetStatusForKitchenOrder(KitchenOrderProcessingStatus.Cooked));
        }

        /// <summary>
        /// Every kitchen order of the order is cooked.
        /// </summary>
        public static bool IsFullCookingCompleted(this IOrder order)
        {
            var levels = GetKitchenLevels(order);

            // An order without kitchen orders never counts as cooked.
            return levels.Any() && levels.All(x => x >= OrderChangeHandler.GetStatusForKitchenOrder(KitchenOrderProcessingStatus.Cooked));
        }

        private static int[] GetKitchenLevels(IOrder order)
        {
            // With false, kitchen orders of closed orders are left out, so both stage checks give
            // false once the order is closed.
            return PluginContext.Operations.GetKitchenOrders(false)
                .Where(x => x.BaseOrderId == order.Id)
                .Select(x => OrderChangeHandler.GetStatusForKitchenOrder(x.ProcessingStatus))
                .ToArray();
        }
    }
}
