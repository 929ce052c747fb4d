/*
 * Lifecycle states of an order, which order and line-item queries filter on.
 */
namespace GALREVAN.OrderService.Entities.Enums
{
    public enum OrderStatusEnum
    {
        New,
        Processing,
        Completed,
        Cancelled
    }
}
