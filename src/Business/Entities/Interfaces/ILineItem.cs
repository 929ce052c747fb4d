/*
 * Minimal contract of a line item: its identity and the item it refers to.
 */
namespace GALREVAN.OrderService.Entities.Interfaces
{
    public interface ILineItem
    {
        Guid Id { get; set; }

        string ItemId { get; set; }
    }
}
