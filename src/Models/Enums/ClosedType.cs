namespace Plugin.AutoClosing.App.Models.Enums
{
    /// <summary>
    /// DeliveryStatus applies the V1 rules, OrderStatus the V2 rules.
    /// </summary>
    public enum ClosedType
    {
        DeliveryStatus,
        OrderStatus
    }
}
