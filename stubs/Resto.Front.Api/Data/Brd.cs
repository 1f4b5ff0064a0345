// Stand-in for the POS front's plug-in API: order types and their service types.
using Resto.Front.Api.Data.Organization;

namespace Resto.Front.Api.Data.Brd
{
    public interface IOrderType
    {
        OrderServiceTypes OrderServiceType { get; }
    }

    public class OrderType : IOrderType
    {
        public OrderServiceTypes OrderServiceType { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes
    {
        DeliveryByCourier,
        DeliveryPickUp
    }
}
