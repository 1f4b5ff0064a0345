/*
 * Test helpers that prepare what the plug-in reads and then watch what it writes. A test writes
 * Config.xml with WriteConfig, building rule fragments with Rule and V1, and seeds a FrontHost
 * with orders from DineIn or Delivery through Add. It replaces ExternalData.xml with
 * WriteExternalData. It then polls with WaitFor, usually around ReadExternalData, until the
 * expected result appears. Both files live in PluginDirectory, so the tests and the plug-in share
 * them on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Plugin.AutoClosing.App;
using Plugin.AutoClosing.App.Storage;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Xunit;

// The plug-in's context is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.AutoClosing.Tests
{
    /// <summary>
    /// Writes the files the plug-in reads beside its assembly and fills a FrontHost.
    /// </summary>
    public static class Setup
    {
        public static readonly string PluginDirectory = Path.GetDirectoryName(typeof(AutoClosingPlugin).Assembly.Location);

        public static readonly string ExternalDataPath = Path.Combine(PluginDirectory, "ExternalData.xml");

        /// <summary>
        /// The root element is named ExternalData instead of the default
        /// ArrayOfKitchenExternalData. Writing and reading share this one serializer, so both sides
        /// use the same document shape.
        /// </summary>
        private static readonly XmlSerializer ExternalDataSerializer =
            new XmlSerializer(typeof(List<KitchenExternalData>), new XmlRootAttribute("ExternalData"));

        /// <summary>
        /// Returns only the child elements of a rule, and the caller wraps them. For example,
        /// Rule(true, "Closed") gives
        /// &lt;IsActive&gt;true&lt;/IsActive&gt;&lt;IsUseBalancerStatuses&gt;true&lt;/IsUseBalancerStatuses&gt;&lt;ClosureOrderState&gt;Closed&lt;/ClosureOrderState&gt;.
        /// XmlConvert writes the lowercase true and false of XML Schema, and state is inserted as
        /// given.
        /// </summary>
        public static string Rule(bool balancer, string state, bool isActive = true)
        {
            return $"<IsActive>{XmlConvert.ToString(isActive)}</IsActive>"
                + $"<IsUseBalancerStatuses>{XmlConvert.ToString(balancer)}</IsUseBalancerStatuses>"
                + $"<ClosureOrderState>{state}</ClosureOrderState>";
        }

        /// <summary>
        /// Both V1 rules are written as active, so only the four flags vary between tests.
        /// </summary>
        public static string V1(bool onWay, bool delivered, bool cooking, bool cooked)
        {
            return $"<DeliveryStatusCloseRule><IsActive>true</IsActive><IsClosingOnWayStatus>{XmlConvert.ToString(onWay)}</IsClosingOnWayStatus>"
                + $"<IsClosingDeliveredStatus>{XmlConvert.ToString(delivered)}</IsClosingDeliveredStatus></DeliveryStatusCloseRule>"
                + $"<SelfDeliveryStatusCloseRule><IsActive>true</IsActive><IsClosingCookingStatus>{XmlConvert.ToString(cooking)}</IsClosingCookingStatus>"
                + $"<IsClosingCookedStatus>{XmlConvert.ToString(cooked)}</IsClosingCookedStatus></SelfDeliveryStatusCloseRule>";
        }

        /// <summary>
        /// Writes Config.xml with one V1 and one V2 entry; a rule left null is inactive.
        /// </summary>
        public static void WriteConfig(string common = null, string courier = null, string pickUp = null, string closedType = "OrderStatus",
            bool closeOnClear = false, string sourceName = "", string v1 = null)
        {
            // Used for each V2 rule left null: not active, no balancer statuses and an empty
            // closure state.
            var inactive = Rule(false, "", false);

            // If v1 is null, the V1 entry has all four closing flags false. The default sourceName
            // gives an empty Name element.
            File.WriteAllText(Path.Combine(PluginDirectory, "Config.xml"),
                $"<PluginConfig><ClosedTypes><ClosedType>{closedType}</ClosedType></ClosedTypes><Versions>"
                + $"<V1>{v1 ?? V1(false, false, false, false)}</V1>"
                + $"<V2><CloseOnClear>{XmlConvert.ToString(closeOnClear)}</CloseOnClear><OrderSources><OrderSource><Name>{sourceName}</Name>"
                + $"<CloseCommonOrders>{common ?? inactive}</CloseCommonOrders>"
                + $"<CloseDeliveryByCourierOrders>{courier ?? inactive}</CloseDeliveryByCourierOrders>"
                + $"<CloseDeliveryPickUpOrders>{pickUp ?? inactive}</CloseDeliveryPickUpOrders>"
                + "</OrderSource></OrderSources></V2></Versions></PluginConfig>");
        }

        /// <summary>
        /// Replaces ExternalData.xml at once, so that a poll never reads half a file.
        /// </summary>
        public static void WriteExternalData(params KitchenExternalData[] entries)
        {
            // The using block closes the temporary file before the move, because a file still open
            // cannot be moved.
            using (var stream = File.Create(ExternalDataPath + ".tmp"))
            {
                ExternalDataSerializer.Serialize(stream, new List<KitchenExternalData>(entries));
            }

            // The overwrite flag lets the move replace an existing ExternalData.xml.
            File.Move(ExternalDataPath + ".tmp", ExternalDataPath, true);
        }

        public static List<KitchenExternalData> ReadExternalData()
        {
            using (var stream = File.OpenRead(ExternalDataPath))
            {
                // Malformed or truncated XML makes Deserialize throw InvalidOperationException,
                // which WaitFor treats as a reason to retry.
                return (List<KitchenExternalData>)ExternalDataSerializer.Deserialize(stream);
            }
        }

        public static Order DineIn(decimal paid = 100, string origin = null)
        {
            // ResultSum is fixed at 100, so the default payment leaves the order fully paid. For
            // example, paid: 50 leaves 50 unpaid.
            return new Order { Status = OrderStatus.Bill, ResultSum = 100, ProcessedPaymentsSum = paid, OriginName = origin };
        }

        public static DeliveryOrder Delivery(OrderServiceTypes serviceType, DeliveryStatus deliveryStatus = DeliveryStatus.None)
        {
            // The order is fully paid. serviceType is the only field that sets the kind of
            // delivery.
            return new DeliveryOrder
            {
                Status = OrderStatus.Bill,
                ResultSum = 100,
                ProcessedPaymentsSum = 100,
                OrderType = new OrderType { OrderServiceType = serviceType },
                DeliveryStatus = deliveryStatus
            };
        }

        /// <summary>
        /// Adds the order to the host with one kitchen order for each status; returns the last.
        /// </summary>
        public static KitchenOrder Add(this FrontHost host, IOrder order, params KitchenOrderProcessingStatus[] kitchenStatuses)
        {
            host.SaveOrder(order);

            // With no statuses, only the order is saved and null is returned.
            KitchenOrder kitchenOrder = null;
            foreach (var status in kitchenStatuses)
            {
                // BaseOrderId ties each kitchen order to the saved order.
                kitchenOrder = new KitchenOrder { BaseOrderId = order.Id, ProcessingStatus = status };
                host.SaveKitchenOrder(kitchenOrder);
            }

            return kitchenOrder;
        }

        /// <summary>
        /// Polls the condition until it returns true or the timeout passes, and returns false on
        /// timeout. A zero or negative timeout returns false without calling the condition.
        /// Exceptions other than the two caught here reach the caller.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < timeout)
            {
                try
                {
                    if (condition())
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    // The plug-in is writing the file; read it again.
                }
                catch (InvalidOperationException)
                {
                    // Half a file was read; read it again.
                }

                // The pause also follows a caught exception, so a failed read is retried after 100
                // ms.
                Thread.Sleep(100);
            }

            return false;
        }
    }
}
