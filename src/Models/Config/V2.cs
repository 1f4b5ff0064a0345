using System.Collections.Generic;

namespace Plugin.AutoClosing.App.Models.Config
{
    /// <summary>
    /// Rules for ClosedType OrderStatus: one set of rules for each order source.
    /// </summary>
    public class V2 : VersionBase
    {
        public override string VersionType => "V2";

        public bool CloseOnClear { get; set; }

        public List<OrderSource> OrderSources { get; set; }
    }

    public class OrderSource
    {
        public string Name { get; set; }

        public OrderClosingRule CloseCommonOrders { get; set; }

        public OrderClosingRule CloseDeliveryByCourierOrders { get; set; }

        public OrderClosingRule CloseDeliveryPickUpOrders { get; set; }
    }

    public class OrderClosingRule
    {
        public bool IsActive { get; set; }

        /// <summary>
        /// With true, ClosureOrderState is a kitchen level from 0 to 4; otherwise it is the name
        /// of an order, delivery or pickup status.
        /// </summary>
        public bool IsUseBalancerStatuses { get; set; }

        public string ClosureOrderState { get; set; }
    }
}
