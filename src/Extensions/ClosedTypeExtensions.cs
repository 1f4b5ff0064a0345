/*
 * True only for ClosedType.OrderStatus; any other value, DeliveryStatus included, gives false.
 */
using Plugin.AutoClosing.App.Models.Enums;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class ClosedTypeExtensions
    {
        public static bool UseOrderStatus(this ClosedType closedType)
        {
            return closedType == ClosedType.OrderStatus;
        }
    }
}
