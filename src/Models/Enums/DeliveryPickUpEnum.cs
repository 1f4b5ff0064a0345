namespace Plugin.AutoClosing.App.Models.Enums
{
    /// <summary>
    /// The stages a V2 pickup rule can name in its ClosureOrderState.
    /// </summary>
    public enum DeliveryPickUpEnum
    {
        New,
        CookingStarted,
        CookingCompleted
    }
}
