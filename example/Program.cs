/*
 * Runs the plug-in against the in-memory FrontHost and prints which orders it has marked for
 * auto-closing. Orders 1 to 3 are saved before the plug-in is created, so it can learn of them
 * only by reading the host at start. Order 4 arrives afterwards, and its later payment and the
 * re-saved kitchen order of order 3 reach the plug-in as change notifications. Print only reads
 * the marks the plug-in has already set; it never applies any rule itself.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Config;
using Plugin.AutoClosing.App;
using Plugin.AutoClosing.App.Extensions.Order;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Example
{
    /// <summary>
    /// Plays the host's part: fills the in-memory front with orders, starts the plug-in with the
    /// Config.xml shipped beside it, then changes an order and a kitchen order.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Gives the entry assembly's log4net repository a console appender, so the plug-in's
            // logging is printed rather than dropped.
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));

            var host = new FrontHost();
            // Paid in full, since 500 >= 500 makes IsPaid true.
            var dineIn = new Order { Number = 1, Status = OrderStatus.Bill, ResultSum = 500, ProcessedPaymentsSum = 500 };
            // A courier delivery whose delivery status is already Closed.
            var courier = new DeliveryOrder
            {
                Number = 2,
                Status = OrderStatus.Bill,
                ResultSum = 700,
                ProcessedPaymentsSum = 700,
                OrderType = new OrderType { OrderServiceType = OrderServiceTypes.DeliveryByCourier },
                DeliveryStatus = DeliveryStatus.Closed
            };
            var pickup = new DeliveryOrder
            {
                Number = 3,
                Status = OrderStatus.Bill,
                ResultSum = 300,
                ProcessedPaymentsSum = 300,
                OrderType = new OrderType { OrderServiceType = OrderServiceTypes.DeliveryPickUp }
            };
            // ProcessedPaymentsSum defaults to 0, and 0 < 200, so this order starts unpaid.
            var unpaid = new Order { Number = 4, Status = OrderStatus.Bill, ResultSum = 200 };
            // Order 4 is in the list before it is saved, so both printouts cover all four orders.
            var orders = new IOrder[] { dineIn, courier, pickup, unpaid };
            // Kept in a variable so its status can be changed and saved again inside the using
            // block.
            var pickupKitchenOrder = new KitchenOrder { Number = 3, BaseOrderId = pickup.Id, ProcessingStatus = KitchenOrderProcessingStatus.Printed };

            // The host's subjects do not replay these notifications, so a plug-in created later
            // never receives them.
            host.SaveOrder(dineIn);
            host.SaveOrder(courier);
            host.SaveOrder(pickup);
            host.SaveKitchenOrder(new KitchenOrder { Number = 1, BaseOrderId = dineIn.Id, ProcessingStatus = KitchenOrderProcessingStatus.Cooked });
            host.SaveKitchenOrder(pickupKitchenOrder);

            // Disposing the plug-in at the end of the block disposes its change handler.
            using (new AutoClosingPlugin(host, host))
            {
                // Order 4 comes in after the start, cooked but not yet paid.
                host.SaveOrder(unpaid);
                host.SaveKitchenOrder(new KitchenOrder { Number = 4, BaseOrderId = unpaid.Id, ProcessingStatus = KitchenOrderProcessingStatus.Cooked });

                Print("После запуска", orders);

                // The host stores orders by reference, so this edit is visible at once, but only
                // SaveOrder publishes it as a change.
                unpaid.ProcessedPaymentsSum = unpaid.ResultSum;
                host.SaveOrder(unpaid);
                pickupKitchenOrder.ProcessingStatus = KitchenOrderProcessingStatus.Cooked;
                host.SaveKitchenOrder(pickupKitchenOrder);

                Print("После оплаты заказа 4 и готовности заказа 3", orders);
            }
        }

        /// <summary>
        /// CheckAutoClosing only looks up the static marks in OrderExtensions, so the printout
        /// shows the state at the moment of the call.
        /// </summary>
        private static void Print(string title, IOrder[] orders)
        {
            Console.WriteLine(title + ":");

            foreach (var order in orders)
            {
                Console.WriteLine($"  Заказ {order.Number}: {(order.CheckAutoClosing() ? "помечен на автозакрытие" : "не помечен")}");
            }
        }
    }
}
