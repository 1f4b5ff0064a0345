// Stand-in for the POS front's plug-in API: kitchen orders, with a plain settable class for the host.
using System;

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderProcessingStatus
    {
        New,
        Printed,
        Clear,
        Cooked,
        Delivered
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }

        int Number { get; }

        string ExternalNumber { get; }

        Guid BaseOrderId { get; }

        KitchenOrderProcessingStatus ProcessingStatus { get; }
    }

    public class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public string ExternalNumber { get; set; }

        public Guid BaseOrderId { get; set; }

        public KitchenOrderProcessingStatus ProcessingStatus { get; set; }
    }
}
