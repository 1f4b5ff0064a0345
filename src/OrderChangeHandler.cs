/*
 * Decides when orders should be closed automatically and flags each such order with
 * MarkAsAutoClosing. The decision uses the order's status, its delivery status or its
 * kitchen-order (balancer) status, compared with limits set per order source in the plugin config.
 * The constructor first runs every order returned by GetOrders(true, false) through OrderHandle in
 * four parallel batches. It then either polls, checking external storage every 1.5 s and kitchen
 * orders every 2 min, or subscribes to order and kitchen-order change notifications. Every path
 * ends in OrderHandle(IOrder, ...), which sends delivery orders (pickup or courier) and common
 * orders to separate handlers. Those handlers use the V2 source rules when status-based closing is
 * on, and the V1 rules otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Extensions.Order;
using Plugin.AutoClosing.App.Models.Config;
using Plugin.AutoClosing.App.Models.Enums;
using Plugin.AutoClosing.App.Storage;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;

namespace Plugin.AutoClosing.App.Handlers
{
    /// <summary>
    /// Dispose must be called to stop the timers or notification subscriptions, because the
    /// finalizer calls Dispose(false), which releases nothing.
    /// </summary>
    public class OrderChangeHandler : IDisposable
    {
        /// <summary>
        /// Assigned once in the constructor. It holds either the two polling timers or the three
        /// notification subscriptions, and is ended as one unit in Dispose.
        /// </summary>
        private readonly IDisposable subscriptions;

        /// <summary>
        /// Keeps the two polling passes from running at the same time: 1 while one runs, else 0.
        /// </summary>
        private int updateInProgress;

        public OrderChangeHandler()
        {
            // Existing orders are handled once before any subscription starts. Orders that already
            // meet a closing rule are therefore flagged without waiting for their next change.
            var orders = PluginContext.Operations.GetOrders(true, false);
            var groupCount = 4;

            // Spreads orders round-robin by index modulo 4. With 10 orders, group 0 gets indexes
            // 0, 4 and 8, group 1 gets 1, 5 and 9, group 2 gets 2 and 6, and group 3 gets 3 and 7.
            // With fewer than four orders there are fewer groups, and with none the array of tasks
            // is empty.
            var groups = orders
                .Select((order, index) => new { order, index })
                .GroupBy(x => x.index % groupCount, x => x.order)
                .ToList();

            PluginContext.Logger.Info($"Обработка {orders.Count} существующих заказов в {groups.Count} группах");

            // Blocks the constructor until every group finishes, while the groups run OrderHandle
            // for different orders at the same time. OrderHandle(IOrder) catches and logs its own
            // exceptions, so one failing order does not fault its task or stop the rest of its
            // group.
            Task.WaitAll(groups.Select(group => Task.Run(() =>
            {
                foreach (var order in group)
                {
                    OrderHandle(order);
                }
            })).ToArray());

            var pluginConfig = PluginContext.PluginConfig;

            // Polling mode is chosen only when status-based closing is on and the V2 entry has
            // CloseOnClear set. If there is no V2 entry, the ?? false falls through to
            // notification mode.
            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus()
                && ((pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2)?.CloseOnClear ?? false))
            {
                // In this mode no change notifications are subscribed, so orders are looked at
                // only on timer ticks. Both tick handlers share the updateInProgress flag.
                subscriptions = new CompositeDisposable
                {
                    Observable.Interval(TimeSpan.FromMilliseconds(1500)).Subscribe(CheckExternalStorage),
                    Observable.Interval(TimeSpan.FromMilliseconds(120000)).Subscribe(CheckKitchenOrder)
                };
            }
            else
            {
                // The first subscription only logs changes to active, non-closed orders. The
                // second sends every order change through the filtering OrderHandle overload, and
                // the third handles kitchen-order changes.
                subscriptions = new CompositeDisposable
                {
                    PluginContext.Notifications.OrderChanged
                        .Where(item => item.Entity.IsActive())
                        .Where(item => !item.Entity.IsClosed())
                        .Select(item => item.Entity)
                        .Subscribe(order =>
                        {
                            PluginContext.Logger.InfoFormat(
                                "Заказ {0}:{1} был изменен.\n  Сумма заказа {2}. Cумма покрытая проведенными платежами {3}\n  Статус заказа: {4}\n  Статус доставки: {5}\n  Тип заказа: {6}\n  Источник заказа: {7}",
                                order.Number,
                                order.Id,
                                order.ResultSum,
                                order.ProcessedPaymentsSum,
                                order.Status.ToString(),
                                (order as IDeliveryOrder)?.DeliveryStatus.ToString(),
                                order.OrderType?.OrderServiceType.ToString(),
                                order.OriginName);
                        }),
                    PluginContext.Notifications.OrderChanged.Subscribe(OrderHandle),
                    PluginContext.Notifications.KitchenOrderChanged.Subscribe(KitchenOrderChanged)
                };
            }
        }

        /// <summary>
        /// Replays each kitchen order from GetKitchenOrders(false) through KitchenOrderChanged as a
        /// made-up Updated event, so polling mode uses the same checks as notification mode. An
        /// exception stops the rest of the list for this tick and is logged.
        /// </summary>
        private void CheckKitchenOrder(long tick)
        {
            // The flag is shared with CheckExternalStorage. While either poll is running, the
            // other's ticks return at once and are not retried; the next tick runs normally. The
            // flag is checked and set in one step, so two ticks at once can't both run.
            if (Interlocked.CompareExchange(ref updateInProgress, 1, 0) != 0)
            {
                return;
            }

            try
            {
                PluginContext.Logger.Info("Start CheckKitchenOrder");

                PluginContext.Operations.GetKitchenOrders(false)
                    .ToList()
                    .ForEach(x => KitchenOrderChanged(new EntityChangedEventArgs<IKitchenOrder>(x, EntityEventType.Updated)));
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
            finally
            {
                Interlocked.Exchange(ref updateInProgress, 0);
                PluginContext.Logger.Info("Finish CheckKitchenOrder");
            }
        }

        /// <summary>
        /// Maps a processing status to a rank from 0 to 4, which ProcessKitchenOrder compares with
        /// the numeric ClosureOrderState. Statuses not listed rank 0, the same as New. For example,
        /// Cooked ranks 3 and so meets a limit of "2".
        /// </summary>
        public static int GetStatusForKitchenOrder(KitchenOrderProcessingStatus state)
        {
            switch (state)
            {
                case KitchenOrderProcessingStatus.New:
                    return 0;
                case KitchenOrderProcessingStatus.Printed:
                    return 1;
                case KitchenOrderProcessingStatus.Clear:
                    return 2;
                case KitchenOrderProcessingStatus.Cooked:
                    return 3;
                case KitchenOrderProcessingStatus.Delivered:
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Reads the kitchen records from ExternalDataStorage and fills in each one's base order id
        /// where needed. Each paid, open order found this way is handled together with its kitchen
        /// order. Records are changed in place (BaseOrderId) and saved at the end.
        /// </summary>
        private void CheckExternalStorage(long tick)
        {
            if (Interlocked.CompareExchange(ref updateInProgress, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var kitchenDatas =
                    ExternalDataStorage.GetDataToRead()
                        .Where(
                            x =>
                            {
                                // A record with no base order id is kept so the id can be looked
                                // up below. A Guid.Empty id marks a base order that could not be
                                // found earlier, and such records are dropped on every later tick.
                                // Any other record stays only while its base order is not closed,
                                // is active and is not yet flagged for auto-closing.
                                if (!x.BaseOrderId.HasValue)
                                {
                                    return true;
                                }

                                if (x.BaseOrderId.Value == Guid.Empty)
                                {
                                    return false;
                                }

                                if (x.BaseOrderId.Value.IsClosed())
                                {
                                    return false;
                                }

                                if (!x.BaseOrderId.Value.IsActive())
                                {
                                    return false;
                                }

                                return !x.BaseOrderId.Value.CheckAutoClosing();
                            }).ToList();

                kitchenDatas.ForEach(kitchenExternalData =>
                {
                    IKitchenOrder kitchenOrder = null;

                    if (!kitchenExternalData.BaseOrderId.HasValue)
                    {
                        kitchenOrder =
                            PluginContext.Operations.TryGetKitchenOrderById(
                                kitchenExternalData.KitchenOrderId);

                        // Stores the found id on the record so later ticks need no lookup. The
                        // kitchen order fetched here is reused below instead of being fetched
                        // again.
                        kitchenExternalData.BaseOrderId = kitchenOrder?.BaseOrderId;
                    }

                    if (!kitchenExternalData.BaseOrderId.HasValue)
                    {
                        PluginContext.Logger.Warn($"Не найден базовый заказ кухонного заказа {kitchenExternalData.KitchenOrderId}");
                        // Sets Guid.Empty so that the filter above skips this record from now on.
                        // The Save at the end writes this, since the record counted toward
                        // kitchenDatas.
                        kitchenExternalData.BaseOrderId = Guid.Empty;
                        return;
                    }

                    var order = PluginContext.Operations.TryGetOrderById(kitchenExternalData.BaseOrderId.Value);

                    // The record is left unchanged here, so it passes the filter again on the next
                    // tick and is checked once more.
                    if (order == null || order.Status == OrderStatus.Closed || !order.IsPaid() || !order.IsActive() || order.IsClosed())
                    {
                        return;
                    }

                    kitchenOrder = kitchenOrder ?? PluginContext.Operations.TryGetKitchenOrderById(kitchenExternalData.KitchenOrderId);

                    if (kitchenOrder == null)
                    {
                        PluginContext.Logger.Warn($"Не найден кухонный заказ для заказа {order.Number}:{order.Id}");
                        // The kitchen order was not found for a valid order, so the order's
                        // attempt count is raised through IncreaseAttemptsCount and the record is
                        // left for the next tick.
                        order.IncreaseAttemptsCount();

                        return;
                    }

                    PluginContext.Logger.InfoFormat(
                            "Кухонный заказ {0}:{1}:{2} - {3}:{4} проверка изменения.\n  Сумма заказа {5}. Cумма покрытая проведенными платежами {6}\n  Статус заказа: {7}\n  Статус доставки: {8}\n  Тип заказа: {9}\n  Источник заказа: {10}",
                             kitchenOrder.Id,
                             kitchenOrder.Number,
                             kitchenOrder.ExternalNumber,
                             order.Number,
                             order.Id,
                             order.ResultSum,
                             order.ProcessedPaymentsSum,
                             order.Status.ToString(),
                             (order as IDeliveryOrder)?.DeliveryStatus.ToString(),
                             order.OrderType?.OrderServiceType.ToString(),
                             order.OriginName);

                    // Repeats the earlier order checks and adds CheckAutoClosing on the fetched
                    // order itself. Only this one kitchen order is passed on.
                    if (order.Status != OrderStatus.Closed && order.IsPaid() && !order.CheckAutoClosing() && order.IsActive() && !order.IsClosed())
                    {
                        OrderHandle(order, new List<IKitchenOrder> { kitchenOrder });
                    }
                });

                // Saves only when at least one record passed the filter, because only those
                // records can have had BaseOrderId filled in or set to Guid.Empty above.
                if (kitchenDatas.Any())
                {
                    ExternalDataStorage.Save();
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
            finally
            {
                Interlocked.Exchange(ref updateInProgress, 0);
            }
        }

        /// <summary>
        /// Handles change notifications. Only orders that are not closed (by Status or by
        /// IsClosed), are paid, are active and are not yet flagged go on to handling. Errors are
        /// logged with the full exception text.
        /// </summary>
        private void OrderHandle(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var entity = args.Entity;

                if (entity.Status == OrderStatus.Closed || !entity.IsPaid() || entity.CheckAutoClosing() || !entity.IsActive() || entity.IsClosed())
                {
                    return;
                }

                OrderHandle(entity);
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Checks the base order by its id (closed, active, already flagged) before fetching the
        /// order. The log uses null-conditional access because the order may not be found, and the
        /// null check below then skips it.
        /// </summary>
        private void KitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            try
            {
                var entity = args.Entity;

                if (entity.BaseOrderId.IsClosed())
                {
                    return;
                }

                if (!entity.BaseOrderId.IsActive())
                {
                    return;
                }

                if (entity.BaseOrderId.CheckAutoClosing())
                {
                    return;
                }

                var order = PluginContext.Operations.TryGetOrderById(entity.BaseOrderId);

                PluginContext.Logger.InfoFormat(
                    "Кухонный заказ {0}:{1}:{2} - {3}:{4} был изменен.\n  Сумма заказа {5}. Cумма покрытая проведенными платежами {6}\n  Статус заказа: {7}\n  Статус доставки: {8}\n  Тип заказа: {9}\n  Источник заказа: {10}",
                    entity.Id,
                    entity.Number,
                    entity.ExternalNumber,
                    order?.Number,
                    order?.Id,
                    order?.ResultSum,
                    order?.ProcessedPaymentsSum,
                    order?.Status.ToString(),
                    (order as IDeliveryOrder)?.DeliveryStatus.ToString(),
                    order?.OrderType?.OrderServiceType.ToString(),
                    order?.OriginName);

                if (order != null && order.Status != OrderStatus.Closed && order.IsPaid() && !order.CheckAutoClosing() && order.IsActive() && !order.IsClosed())
                {
                    // Only the changed kitchen order is passed on. For a common order, the
                    // decision then rests on this one kitchen order. For a delivery order,
                    // OrderHandle does not pass the list on, and the delivery handlers fetch
                    // kitchen orders themselves.
                    OrderHandle(order, new List<IKitchenOrder> { entity });
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.ToString());
            }
        }

        /// <summary>
        /// Sends delivery orders to DeliveryOrderHandle and all other orders to CommonOrderHandle.
        /// Only CommonOrderHandle receives kitchenOrders. A null order throws, but the throw is
        /// caught and logged here, so callers never see it.
        /// </summary>
        private void OrderHandle(IOrder order, List<IKitchenOrder> kitchenOrders = null)
        {
            try
            {
                if (order == null)
                {
                    throw new ArgumentNullException(nameof(order));
                }

                var deliveryOrder = order as IDeliveryOrder;
                if (deliveryOrder != null)
                {
                    DeliveryOrderHandle(deliveryOrder);
                }
                else
                {
                    CommonOrderHandle(order, kitchenOrders);
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Acts only when status-based (V2) closing is on. The source is found by comparing the
        /// trimmed OriginName with each trimmed source Name. For example, an origin of " Web "
        /// matches a source named "Web". A blank origin matches the first source whose Name is
        /// blank.
        /// </summary>
        private void CommonOrderHandle(IOrder order, List<IKitchenOrder> kitchenOrders = null)
        {
            try
            {
                PluginContext.Logger.InfoFormat("Обработка заказа {0}.", order.Number);

                var pluginConfig = PluginContext.PluginConfig;

                if (!pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
                {
                    return;
                }

                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;

                var sourceName = order.OriginName?.Trim();

                var source = string.IsNullOrWhiteSpace(sourceName)
                    ? pluginV2.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name))
                    : pluginV2.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);

                if (source == null)
                {
                    return;
                }

                if (!source.CloseCommonOrders.IsActive)
                {
                    return;
                }

                // In balancer mode, kitchenOrders is looked up with TryGetKitchenOrderByOrder when
                // none was passed in. An empty list never flags the order, because Any() is
                // required, and every kitchen order in the list must pass ProcessKitchenOrder.
                if (source.CloseCommonOrders.IsUseBalancerStatuses)
                {
                    if (kitchenOrders == null)
                    {
                        var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderByOrder(order);

                        kitchenOrders = kitchenOrder != null ? new List<IKitchenOrder> {
                            kitchenOrder
                        } : new List<IKitchenOrder>();
                    }

                    PluginContext.Logger.Info(
                    $"Заказ {order.Number}:{order.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseCommonOrders.ClosureOrderState}");

                    if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder =>
                        ProcessKitchenOrder(kitchenOrder, order, source.CloseCommonOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", order.Number);

                        order.MarkAsAutoClosing();
                    }
                }
                else
                {
                    // Outside balancer mode, ClosureOrderState is read as an OrderStatus and
                    // compared by enum order. When ParseToEnum gives null, the order is not
                    // flagged.
                    var status = source.CloseCommonOrders.ClosureOrderState.ParseToEnum<OrderStatus>();

                    if (status != null && order.Status >= status)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", order.Number);

                        order.MarkAsAutoClosing();
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Routes by service type: pickup goes to SelfDeliveryOrderHandle and courier goes to
        /// CourierDeliveryOrderHandle. Delivery orders of any other service type are not handled.
        /// </summary>
        private void DeliveryOrderHandle(IDeliveryOrder deliveryOrder)
        {
            try
            {
                if (deliveryOrder == null)
                {
                    throw new ArgumentNullException(nameof(deliveryOrder));
                }

                PluginContext.Logger.InfoFormat("Обработка заказа доставки {0}.", deliveryOrder.Number);

                var pluginConfig = PluginContext.PluginConfig;

                if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryPickUp)
                {
                    SelfDeliveryOrderHandle(pluginConfig, deliveryOrder);
                }
                else if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByCourier)
                {
                    CourierDeliveryOrderHandle(pluginConfig, deliveryOrder);
                }
            }
            catch (Exception e)
            {
                PluginContext.Logger.Error(e.Message, e);
                PluginContext.PluginConfig.ClosedTypes.ClosedType.UseOrderStatus();
            }
        }

        /// <summary>
        /// The V2 branch uses the same source lookup as common orders and then applies the courier
        /// rules. The V1 branch acts only on the InProgress and Closed delivery statuses, and each
        /// of these is turned on by its own flag.
        /// </summary>
        private void CourierDeliveryOrderHandle(IPluginConfig pluginConfig, IDeliveryOrder deliveryOrder, List<IKitchenOrder> kitchenOrders = null)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;

                var sourceName = deliveryOrder.OriginName?.Trim();

                var source = string.IsNullOrWhiteSpace(sourceName)
                    ? pluginV2.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name))
                    : pluginV2.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);

                if (source == null)
                {
                    PluginContext.Logger.Info(
                        $"Заказ доставки курьером {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }

                if (!source.CloseDeliveryByCourierOrders.IsActive)
                {
                    PluginContext.Logger.Info(
                        $"Заказ доставки курьером {deliveryOrder.Id} CloseDeliveryByCourierOrders не активно");
                    return;
                }

                if (source.CloseDeliveryByCourierOrders.IsUseBalancerStatuses)
                {
                    // When no list is passed in, all kitchen orders are fetched and filtered to
                    // those whose BaseOrderId equals this order's id, so each call scans the whole
                    // list.
                    kitchenOrders = kitchenOrders ?? PluginContext.Operations.GetKitchenOrders(false).Where(x => x.BaseOrderId == deliveryOrder.Id).ToList();

                    PluginContext.Logger.Info(
                    $"Заказ доставки курьером {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryByCourierOrders.ClosureOrderState}");

                    if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder =>
                        ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryByCourierOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);

                        deliveryOrder.MarkAsAutoClosing();
                    }

                    return;
                }
                else
                {
                    // Outside balancer mode, the limit is read as a DeliveryStatus name. The
                    // comparison below uses the enum's numeric order, so any later status also
                    // meets it.
                    var status = source.CloseDeliveryByCourierOrders.ClosureOrderState.ParseToEnum<DeliveryStatus>();

                    if (status != null && deliveryOrder.DeliveryStatus >= status)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);

                        deliveryOrder.MarkAsAutoClosing();
                    }
                    else
                    {
                        PluginContext.Logger.Info(
                            $"Заказ доставки курьером {deliveryOrder.Id} статус меньше {source.CloseDeliveryByCourierOrders.ClosureOrderState} ({deliveryOrder.DeliveryStatus}<{status})");
                    }
                }
            }
            else
            {
                var pluginV1 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V1") as V1;

                if (!pluginV1.DeliveryStatusCloseRule.IsActive)
                {
                    return;
                }

                if (deliveryOrder.DeliveryStatus == DeliveryStatus.InProgress)
                {
                    if (!pluginV1.DeliveryStatusCloseRule.IsClosingOnWayStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в пути.", deliveryOrder.Number);

                    deliveryOrder.MarkAsAutoClosing();
                }
                else if (deliveryOrder.DeliveryStatus == DeliveryStatus.Closed)
                {
                    if (!pluginV1.DeliveryStatusCloseRule.IsClosingDeliveredStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в готовке.", deliveryOrder.Number);

                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Handles pickup orders. In V2 without balancer mode, the configured state is read as a
        /// DeliveryPickUpEnum value instead of a DeliveryStatus. In V1, the checks rely on the
        /// IsFullCookingStarted and IsFullCookingCompleted extensions.
        /// </summary>
        private void SelfDeliveryOrderHandle(IPluginConfig pluginConfig, IDeliveryOrder deliveryOrder)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            if (pluginConfig.ClosedTypes.ClosedType.UseOrderStatus())
            {
                var pluginV2 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V2") as V2;

                var sourceName = deliveryOrder.OriginName?.Trim();

                var source = string.IsNullOrWhiteSpace(sourceName)
                    ? pluginV2.OrderSources.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.Name))
                    : pluginV2.OrderSources.FirstOrDefault(x => x.Name?.Trim() == sourceName);

                if (source == null)
                {
                    PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder.Id} источник не задан в конфиге");
                    return;
                }

                if (!source.CloseDeliveryPickUpOrders.IsActive)
                {
                    PluginContext.Logger.Info($"Заказ доставки доставки самовывозом {deliveryOrder.Id} CloseDeliveryPickUpOrders не активно");
                    return;
                }

                if (source.CloseDeliveryPickUpOrders.IsUseBalancerStatuses)
                {
                    // Always fetches and filters all kitchen orders, since this handler takes no
                    // list from its caller.
                    var kitchenOrders = PluginContext.Operations.GetKitchenOrders(false).Where(x => x.BaseOrderId == deliveryOrder.Id).ToList();

                    PluginContext.Logger.Info(
                    $"Заказ доставки самовывозом {deliveryOrder.Number}:{deliveryOrder.Id} - количество кухонных заказов {kitchenOrders.Count}, ClosureOrderState: {source.CloseDeliveryPickUpOrders.ClosureOrderState}");

                    if (kitchenOrders.Any() && kitchenOrders.All(kitchenOrder =>
                        ProcessKitchenOrder(kitchenOrder, deliveryOrder, source.CloseDeliveryPickUpOrders.ClosureOrderState, pluginV2.CloseOnClear)))
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);

                        deliveryOrder.MarkAsAutoClosing();
                    }

                    return;
                }
                else
                {
                    var status = source.CloseDeliveryPickUpOrders.ClosureOrderState.ParseToEnum<DeliveryPickUpEnum>();

                    if (status == null)
                    {
                        PluginContext.Logger.Info($"Заказ доставки самовывозом {deliveryOrder.Id} статус из конфига не найден {source.CloseDeliveryPickUpOrders.ClosureOrderState}");
                        return;
                    }

                    // Unlike the courier rule, the match here is exact, not "at or past". A limit
                    // of New flags the order only while its DeliveryStatus is None.
                    // DeliveryPickUpEnum values other than the three tested never flag the order.
                    var closed = false;

                    if (status == DeliveryPickUpEnum.New && deliveryOrder.DeliveryStatus == DeliveryStatus.None)
                    {
                        closed = true;
                    }
                    else if (status == DeliveryPickUpEnum.CookingStarted && deliveryOrder.IsFullCookingStarted())
                    {
                        closed = true;
                    }
                    else if (status == DeliveryPickUpEnum.CookingCompleted && deliveryOrder.IsFullCookingCompleted())
                    {
                        closed = true;
                    }

                    if (closed)
                    {
                        PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие", deliveryOrder.Number);

                        deliveryOrder.MarkAsAutoClosing();
                    }
                }
            }
            else
            {
                var pluginV1 = pluginConfig.Versions.FirstOrDefault(x => x.VersionType == "V1") as V1;

                if (!pluginV1.SelfDeliveryStatusCloseRule.IsActive)
                {
                    return;
                }

                // The started check comes first. An order for which IsFullCookingStarted is true
                // never reaches the cooked branch, and if IsClosingCookingStatus is off it returns
                // without being flagged.
                if (deliveryOrder.IsFullCookingStarted())
                {
                    if (!pluginV1.SelfDeliveryStatusCloseRule.IsClosingCookingStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ в готовке.", deliveryOrder.Number);

                    deliveryOrder.MarkAsAutoClosing();
                }
                else if (deliveryOrder.IsFullCookingCompleted())
                {
                    if (!pluginV1.SelfDeliveryStatusCloseRule.IsClosingCookedStatus)
                    {
                        return;
                    }

                    PluginContext.Logger.InfoFormat("Заказ {0} помечен на автозакрытие так как заказ приготовлен.", deliveryOrder.Number);

                    deliveryOrder.MarkAsAutoClosing();
                }
            }
        }

        /// <summary>
        /// Returns true when one kitchen order meets the numeric limit. The live processing rank is
        /// checked first, then the stored external data, where Deleted overrides Clear and State.
        /// Example with closureOrderState "3": a live Printed status (rank 1) fails, a stored State
        /// of 3 passes, but Deleted set gives false. With closeOnClear on, Clear alone is enough.
        /// </summary>
        private bool ProcessKitchenOrder(IKitchenOrder kitchenOrder, IOrder order, string closureOrderState, bool closeOnClear)
        {
            if (kitchenOrder != null)
            {
                var externalData = ExternalDataStorage.GetData(kitchenOrder.Id);

                PluginContext.Logger.Info(
                    $"Кухонный заказ {kitchenOrder.Number}:{kitchenOrder.Id} {order.Number}:{order.Id}, State = {externalData?.State} ({GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus)}) / Clear = {externalData?.Clear} / Deleted = {externalData?.Deleted}");

                // The same ClosureOrderState string that the non-balancer branches read as an enum
                // name must be an integer here. Any text that is not a number makes every kitchen
                // order fail.
                if (!int.TryParse(closureOrderState, out var status))
                {
                    return false;
                }

                if (GetStatusForKitchenOrder(kitchenOrder.ProcessingStatus) >= status)
                {
                    return true;
                }

                // Without a stored record, only the live processing rank above can satisfy the
                // limit.
                if (externalData == null)
                {
                    return false;
                }
                if (externalData.Deleted)
                {
                    return false;
                }
                if (closeOnClear && externalData.Clear)
                {
                    return true;
                }
                if (externalData.State >= status)
                {
                    return true;
                }
            }
            else
            {
                PluginContext.Logger.Info($"Заказ {order.Number} - кухонный заказ не найден");
            }

            return false;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed subscriptions are released, and only when called from Dispose. The
        /// finalizer path does nothing.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposing) {
                if (subscriptions != null) {
                    subscriptions.Dispose();
                }
            }
        }

        ~OrderChangeHandler()
        {
            Dispose(false);
        }
    }
}
