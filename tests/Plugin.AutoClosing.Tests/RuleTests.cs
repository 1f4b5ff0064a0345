/*
 * Checks the closing rules case by case. Each case writes a config, adds one order with any
 * kitchen orders to a fresh host, starts the plug-in, and reads the order's mark before disposing
 * it. There are theories for dine-in orders by kitchen level and by status name, for matching
 * order sources, and for courier and pickup orders under both V1 and V2.
 */
using System;
using System.IO;
using Plugin.AutoClosing.App;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Storage;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;

namespace Plugin.AutoClosing.Tests
{
    /// <summary>
    /// The closing rules, each case through the start-up pass over one paid order.
    /// </summary>
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// Constants, because attribute arguments must be constant; they keep the InlineData rows
        /// short.
        /// </summary>
        private const KitchenOrderProcessingStatus Printed = KitchenOrderProcessingStatus.Printed;

        private const KitchenOrderProcessingStatus Cooked = KitchenOrderProcessingStatus.Cooked;

        private readonly FrontHost host = new FrontHost();

        public void Dispose()
        {
            File.Delete(Setup.ExternalDataPath);
        }

        /// <summary>
        /// Reads the mark while the plug-in is still alive, so only the pass at start can have set
        /// it.
        /// </summary>
        private bool StartAndCheck(IOrder order)
        {
            using (new AutoClosingPlugin(host, host))
            {
                return order.CheckAutoClosing();
            }
        }

        /// <summary>
        /// Columns: live kitchen status, stored State (null for none), Clear, Deleted,
        /// CloseOnClear, ClosureOrderState, expected mark. Row 3 expects a stored State of 3 to
        /// count even though the live status is Printed. Row 4 expects a deleted entry to be
        /// ignored. Rows 5 and 6 expect a cleared entry to count only with CloseOnClear. Row 7
        /// expects "Cooked" to fail as a level because it is not a number.
        /// </summary>
        [Theory]
        [InlineData(Cooked, null, false, false, false, "3", true)]
        [InlineData(Printed, null, false, false, false, "3", false)]
        [InlineData(Printed, 3, false, false, false, "3", true)]
        [InlineData(Printed, 3, false, true, false, "3", false)]
        [InlineData(Printed, 0, true, false, false, "3", false)]
        [InlineData(Printed, 0, true, false, true, "3", true)]
        [InlineData(Cooked, null, false, false, false, "Cooked", false)]
        public void DineInByBalancerStatuses(KitchenOrderProcessingStatus live, int? storedState, bool clear, bool deleted,
            bool closeOnClear, string closureOrderState, bool expected)
        {
            Setup.WriteConfig(common: Setup.Rule(true, closureOrderState), closeOnClear: closeOnClear);
            var order = Setup.DineIn();
            var kitchenOrder = host.Add(order, live);
            // An entry is written only for rows that give a stored State, and it already carries
            // its BaseOrderId.
            if (storedState.HasValue)
            {
                Setup.WriteExternalData(new KitchenExternalData
                {
                    KitchenOrderId = kitchenOrder.Id, BaseOrderId = order.Id, State = storedState.Value, Clear = clear, Deleted = deleted
                });
            }

            Assert.Equal(expected, StartAndCheck(order));
        }

        /// <summary>
        /// Rule(false, ...) makes ClosureOrderState a status name. "Paid" is not a name in
        /// OrderStatus, so that row expects no mark. The DeliveryStatus row expects the V2 rule not
        /// to be applied at all.
        /// </summary>
        [Theory]
        [InlineData("OrderStatus", "New", true)]
        [InlineData("OrderStatus", "Paid", false)]
        [InlineData("DeliveryStatus", "New", false)]
        public void DineInByOrderStatusName(string closedType, string closureOrderState, bool expected)
        {
            Setup.WriteConfig(common: Setup.Rule(false, closureOrderState), closedType: closedType);
            var order = Setup.DineIn();
            host.Add(order);

            Assert.Equal(expected, StartAndCheck(order));
        }

        /// <summary>
        /// A source named "Site" is expected to match the origin " Site ", despite the spaces, and
        /// an empty source name to match a missing origin. A different name does not match, and an
        /// inactive rule never marks.
        /// </summary>
        [Theory]
        [InlineData("Site", " Site ", true, true)]
        [InlineData("", null, true, true)]
        [InlineData("Site", "Phone", true, false)]
        [InlineData("", null, false, false)]
        public void SourceMatching(string sourceName, string origin, bool isActive, bool expected)
        {
            Setup.WriteConfig(common: Setup.Rule(false, "New", isActive), sourceName: sourceName);
            var order = Setup.DineIn(origin: origin);
            host.Add(order);

            Assert.Equal(expected, StartAndCheck(order));
        }

        /// <summary>
        /// With levels, every kitchen order must reach 3: Cooked plus Cooked marks, Cooked plus
        /// Printed does not, and no kitchen orders at all does not. By name, a delivery status of
        /// Closed passes the InProgress rule and None does not.
        /// </summary>
        [Theory]
        [InlineData(true, "3", DeliveryStatus.None, true, Cooked, Cooked)]
        [InlineData(true, "3", DeliveryStatus.None, false, Cooked, Printed)]
        [InlineData(true, "3", DeliveryStatus.None, false)]
        [InlineData(false, "InProgress", DeliveryStatus.Closed, true)]
        [InlineData(false, "InProgress", DeliveryStatus.None, false)]
        public void CourierUnderV2(bool balancer, string closureOrderState, DeliveryStatus deliveryStatus, bool expected,
            params KitchenOrderProcessingStatus[] kitchenStatuses)
        {
            Setup.WriteConfig(courier: Setup.Rule(balancer, closureOrderState));
            var order = Setup.Delivery(OrderServiceTypes.DeliveryByCourier, deliveryStatus);
            // An empty params array adds the order without kitchen orders.
            host.Add(order, kitchenStatuses);

            Assert.Equal(expected, StartAndCheck(order));
        }

        /// <summary>
        /// The on-way flag is expected to close an InProgress delivery and the delivered flag a
        /// Closed one; each flag alone does not close the other status.
        /// </summary>
        [Theory]
        [InlineData(DeliveryStatus.InProgress, true, false, true)]
        [InlineData(DeliveryStatus.InProgress, false, true, false)]
        [InlineData(DeliveryStatus.Closed, false, true, true)]
        [InlineData(DeliveryStatus.Closed, true, false, false)]
        public void CourierUnderV1(DeliveryStatus deliveryStatus, bool onWay, bool delivered, bool expected)
        {
            Setup.WriteConfig(closedType: "DeliveryStatus", v1: Setup.V1(onWay, delivered, false, false));
            var order = Setup.Delivery(OrderServiceTypes.DeliveryByCourier, deliveryStatus);
            host.Add(order);

            Assert.Equal(expected, StartAndCheck(order));
        }

        /// <summary>
        /// The names come from DeliveryPickUpEnum. New marks only while the delivery status is
        /// None. CookingStarted marks Printed plus Cooked but not all Cooked, nor New plus Printed.
        /// CookingCompleted marks Cooked plus Delivered but not Printed alone.
        /// </summary>
        [Theory]
        [InlineData("New", DeliveryStatus.None, true)]
        [InlineData("New", DeliveryStatus.InProgress, false)]
        [InlineData("CookingStarted", DeliveryStatus.None, true, Printed, Cooked)]
        [InlineData("CookingStarted", DeliveryStatus.None, false, Cooked, Cooked)]
        [InlineData("CookingStarted", DeliveryStatus.None, false, KitchenOrderProcessingStatus.New, Printed)]
        [InlineData("CookingCompleted", DeliveryStatus.None, true, Cooked, KitchenOrderProcessingStatus.Delivered)]
        [InlineData("CookingCompleted", DeliveryStatus.None, false, Printed)]
        public void PickUpUnderV2(string closureOrderState, DeliveryStatus deliveryStatus, bool expected,
            params KitchenOrderProcessingStatus[] kitchenStatuses)
        {
            Setup.WriteConfig(pickUp: Setup.Rule(false, closureOrderState));
            var order = Setup.Delivery(OrderServiceTypes.DeliveryPickUp, deliveryStatus);
            host.Add(order, kitchenStatuses);

            Assert.Equal(expected, StartAndCheck(order));
        }

        /// <summary>
        /// The cooking flag is expected to close at Printed and the cooked flag at Cooked; each
        /// flag alone does not close at the other status.
        /// </summary>
        [Theory]
        [InlineData(true, false, Printed, true)]
        [InlineData(false, true, Printed, false)]
        [InlineData(false, true, Cooked, true)]
        [InlineData(true, false, Cooked, false)]
        public void PickUpUnderV1(bool cooking, bool cooked, KitchenOrderProcessingStatus kitchenStatus, bool expected)
        {
            Setup.WriteConfig(closedType: "DeliveryStatus", v1: Setup.V1(false, false, cooking, cooked));
            var order = Setup.Delivery(OrderServiceTypes.DeliveryPickUp);
            host.Add(order, kitchenStatus);

            Assert.Equal(expected, StartAndCheck(order));
        }
    }
}
