/*
 * Contract for reading, patching and counting line items, each call scoped to one application.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business.Models;

namespace GALREVAN.OrderService.Business
{
    public interface IOrderLineItemService
    {
        Task<Pagination<LineItem>> GetAllAsync(Guid applicationId, OrderLineItemQueryModel queryModel);

        Task<LineItem> FindAsync(Guid applicationId, Guid id);

        Task<List<LineItem>> PatchUpdateAsync(Guid applicationId, IEnumerable<OrderLineItemPatchUpdateModel> models, Guid userId);

        /// <summary>
        /// Counts line items per item id, among orders of a single type only.
        /// </summary>
        Task<List<LineItemCountByItemIdModel>> CountByItemIdAsync(Guid applicationId, string orderType, List<string> itemIds);
    }
}
