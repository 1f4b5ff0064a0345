/*
 * Holds the V1 settings. For courier deliveries they say whether to close at the on-way or the
 * delivered status, and for pickups whether at the cooking or the cooked stage. Each group has its
 * own IsActive switch.
 */
namespace Plugin.AutoClosing.App.Models.Config
{
    /// <summary>
    /// Rules for ClosedType DeliveryStatus: delivery orders by delivery status and cooking stage.
    /// </summary>
    public class V1 : VersionBase
    {
        /// <summary>
        /// A fixed name that matches the V1 element of Config.xml.
        /// </summary>
        public override string VersionType => "V1";

        public DeliveryStatusCloseRule DeliveryStatusCloseRule { get; set; }

        public SelfDeliveryStatusCloseRule SelfDeliveryStatusCloseRule { get; set; }
    }

    public class DeliveryStatusCloseRule
    {
        public bool IsActive { get; set; }

        public bool IsClosingOnWayStatus { get; set; }

        public bool IsClosingDeliveredStatus { get; set; }
    }

    public class SelfDeliveryStatusCloseRule
    {
        public bool IsActive { get; set; }

        public bool IsClosingCookingStatus { get; set; }

        public bool IsClosingCookedStatus { get; set; }
    }
}
