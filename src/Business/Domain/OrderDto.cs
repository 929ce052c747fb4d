using GALREVAN.OrderService.Business.Models;

namespace GALREVAN.OrderService.Domain
{
    /// <summary>
    /// An order as read by GetOrderQuery: the order with its forms, their line items and payments.
    /// </summary>
    public class OrderDto : OrderGroup
    {
    }
}
