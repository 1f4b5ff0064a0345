// Stand-in for the POS front's plug-in API: orders, with plain settable classes for the host.
using System;
using Resto.Front.Api.Data.Brd;

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed
    }

    public enum DeliveryStatus
    {
        None,
        InProgress,
        Closed
    }

    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        decimal ResultSum { get; }

        decimal ProcessedPaymentsSum { get; }

        IOrderType OrderType { get; }

        string OriginName { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public OrderStatus Status { get; set; }

        public decimal ResultSum { get; set; }

        public decimal ProcessedPaymentsSum { get; set; }

        public IOrderType OrderType { get; set; }

        public string OriginName { get; set; }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; set; }
    }
}
