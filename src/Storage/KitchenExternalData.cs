using System;

namespace Plugin.AutoClosing.App.Storage
{
    /// <summary>
    /// One entry of ExternalData.xml, written by the kitchen side for one kitchen order.
    /// </summary>
    public class KitchenExternalData
    {
        public Guid KitchenOrderId { get; set; }

        /// <summary>
        /// Filled in by the plug-in when missing; Guid.Empty when the base order can't be found.
        /// </summary>
        public Guid? BaseOrderId { get; set; }

        /// <summary>
        /// The kitchen level, on the 0..4 scale of OrderChangeHandler.GetStatusForKitchenOrder.
        /// </summary>
        public int State { get; set; }

        public bool Clear { get; set; }

        public bool Deleted { get; set; }
    }
}
