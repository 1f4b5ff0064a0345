/*
 * Tests each way the plug-in marks orders: the pass at start, notifications about orders and
 * kitchen orders, the poll of ExternalData.xml, the periodic replay, and disposal. Each test
 * writes a Config.xml through Setup, fills its own FrontHost, and then checks the static marks in
 * OrderExtensions. Every order gets a new Guid, so marks left behind by earlier tests cannot
 * affect later ones.
 */
using System;
using System.IO;
using System.Linq;
using Plugin.AutoClosing.App;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Storage;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Xunit;

namespace Plugin.AutoClosing.Tests
{
    /// <summary>
    /// One test for each thing the plug-in does, with dine-in orders marked at kitchen level 3.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets an empty host.
        /// </summary>
        private readonly FrontHost host = new FrontHost();

        public void Dispose()
        {
            // Removes stored kitchen data so it cannot reach the next test; File.Delete does not
            // throw if the file is absent.
            File.Delete(Setup.ExternalDataPath);
        }

        [Fact]
        public void StartUpPassMarksOrdersThatMeetTheirRule()
        {
            // The rule for common orders uses kitchen levels, with level 3 as the threshold.
            Setup.WriteConfig(common: Setup.Rule(true, "3"));
            var cooked = Setup.DineIn();
            var printed = Setup.DineIn();
            host.Add(cooked, KitchenOrderProcessingStatus.Cooked);
            host.Add(printed, KitchenOrderProcessingStatus.Printed);

            using (new AutoClosingPlugin(host, host))
            {
                // Checked straight after construction, so the test expects the pass at start to
                // finish inside the constructor.
                Assert.True(cooked.CheckAutoClosing());
                Assert.False(printed.CheckAutoClosing());
            }
        }

        [Fact]
        public void PayingAnOrderAfterStartMarksIt()
        {
            Setup.WriteConfig(common: Setup.Rule(true, "3"));

            using (new AutoClosingPlugin(host, host))
            {
                // Created after the start, with nothing paid.
                var order = Setup.DineIn(paid: 0);
                host.Add(order, KitchenOrderProcessingStatus.Cooked);
                // Cooked but unpaid, so it is not yet marked.
                Assert.False(order.CheckAutoClosing());

                order.ProcessedPaymentsSum = order.ResultSum;
                // Subject.OnNext calls observers on this thread, so the mark is expected to be set
                // when SaveOrder returns.
                host.SaveOrder(order);
                Assert.True(order.CheckAutoClosing());
            }
        }

        [Fact]
        public void KitchenOrderReachingTheLevelMarksItsPaidOrder()
        {
            Setup.WriteConfig(common: Setup.Rule(true, "3"));
            var order = Setup.DineIn();
            var kitchenOrder = host.Add(order, KitchenOrderProcessingStatus.Printed);

            using (new AutoClosingPlugin(host, host))
            {
                // Printed at start, so it is not marked yet.
                Assert.False(order.CheckAutoClosing());

                kitchenOrder.ProcessingStatus = KitchenOrderProcessingStatus.Cooked;
                host.SaveKitchenOrder(kitchenOrder);
                Assert.True(order.CheckAutoClosing());
            }
        }

        [Fact]
        public void PollOfStoredKitchenDataResolvesSavesAndMarks()
        {
            Setup.WriteConfig(common: Setup.Rule(true, "3"), closeOnClear: true);
            var order = Setup.DineIn();
            var kitchenOrder = host.Add(order, KitchenOrderProcessingStatus.Printed);
            var unknownKitchenOrderId = Guid.NewGuid();

            using (new AutoClosingPlugin(host, host))
            {
                Assert.False(order.CheckAutoClosing());

                // Written after the start, so only the poll can pick it up. The first entry has
                // Clear set and State left at 0; the second names a kitchen order the host does
                // not know.
                Setup.WriteExternalData(
                    new KitchenExternalData { KitchenOrderId = kitchenOrder.Id, Clear = true },
                    new KitchenExternalData { KitchenOrderId = unknownKitchenOrderId });

                // Waits up to six seconds for the mark and for a BaseOrderId on every stored
                // entry.
                Assert.True(Setup.WaitFor(() => order.CheckAutoClosing()
                    && Setup.ReadExternalData().All(x => x.BaseOrderId.HasValue), TimeSpan.FromSeconds(6)));
            }

            // Read after Dispose, so it shows what the poll last saved.
            var stored = Setup.ReadExternalData();
            Assert.Equal(order.Id, stored.Single(x => x.KitchenOrderId == kitchenOrder.Id).BaseOrderId);
            // An unknown kitchen order is stored with Guid.Empty rather than left without a value.
            Assert.Equal(Guid.Empty, stored.Single(x => x.KitchenOrderId == unknownKitchenOrderId).BaseOrderId);
        }

        [Fact]
        public void PollingReplaysKitchenOrdersEveryTwoMinutes()
        {
            Setup.WriteConfig(common: Setup.Rule(true, "3"), closeOnClear: true);
            var order = Setup.DineIn();
            var kitchenOrder = host.Add(order, KitchenOrderProcessingStatus.Printed);

            using (new AutoClosingPlugin(host, host))
            {
                // No notifications are handled in polling mode: only the replay can mark it.
                kitchenOrder.ProcessingStatus = KitchenOrderProcessingStatus.Cooked;
                host.SaveKitchenOrder(kitchenOrder);
                // Not marked at once, because the notification was not handled.
                Assert.False(order.CheckAutoClosing());

                // Waits 130 seconds, a little over the two minutes between replays.
                Assert.True(Setup.WaitFor(() => order.CheckAutoClosing(), TimeSpan.FromSeconds(130)));
            }
        }

        [Fact]
        public void AfterDisposeChangesNoLongerMark()
        {
            Setup.WriteConfig(common: Setup.Rule(true, "3"));
            var order = Setup.DineIn(paid: 0);
            host.Add(order, KitchenOrderProcessingStatus.Printed);

            // Created and disposed at once, before any change.
            new AutoClosingPlugin(host, host).Dispose();

            order.ProcessedPaymentsSum = order.ResultSum;
            host.Add(order, KitchenOrderProcessingStatus.Cooked);
            // The payment and the cooked kitchen order are published after Dispose, so no mark is
            // expected.
            Assert.False(order.CheckAutoClosing());
        }
    }
}
