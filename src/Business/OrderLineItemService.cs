/*
 * Reads, patches and counts an application's line items directly from the LineItems table.
 * Conditions on the owning order, such as its status or type, are written as a subquery on Orders
 * rather than through a loaded navigation.
 */
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business.Models;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public class OrderLineItemService : IOrderLineItemService
    {
        private readonly OrderDbContext _context;

        public OrderLineItemService(OrderDbContext context)
        {
            _context = context;
        }

        public async Task<Pagination<LineItem>> GetAllAsync(Guid applicationId, OrderLineItemQueryModel queryModel)
        {
            var query = _context.LineItems.Where(i => i.ApplicationId == applicationId);
            // Each filter that is set narrows the query further, so filters combine with AND; a
            // null filter adds nothing.
            if (queryModel.OrderStatusObj.HasValue) query = query.Where(i => _context.Orders.Any(o => o.Id == i.OrderId && o.StatusEnumObj == queryModel.OrderStatusObj));
            if (queryModel.OrderId.HasValue) query = query.Where(i => i.OrderId == queryModel.OrderId);
            if (queryModel.OrderFormId.HasValue) query = query.Where(i => i.OrderFormId == queryModel.OrderFormId);
            if (queryModel.OrigLineItemId.HasValue) query = query.Where(i => i.OrigLineItemId == queryModel.OrigLineItemId);
            return await query.ToPaginationAsync(queryModel);
        }

        public Task<LineItem> FindAsync(Guid applicationId, Guid id)
        {
            return _context.LineItems.FirstOrDefaultAsync(i => i.ApplicationId == applicationId && i.Id == id);
        }

        public async Task<List<LineItem>> PatchUpdateAsync(Guid applicationId, IEnumerable<OrderLineItemPatchUpdateModel> models, Guid userId)
        {
            var mapper = AutoMapperUtils.GetIgnoreNullMapper<OrderLineItemPatchUpdateModel, LineItem>();
            var items = new List<LineItem>();
            foreach (var model in models)
            {
                // The first unknown id throws before SaveChangesAsync runs, so this call saves
                // none of the batch's changes.
                var item = await FindAsync(applicationId, model.Id) ?? throw new Exception("lineItemNotFound");
                mapper.Map(model, item);
                item.LastModifiedByUserId = userId;
                items.Add(item);
            }

            await _context.SaveChangesAsync();
            return items;
        }

        public Task<List<LineItemCountByItemIdModel>> CountByItemIdAsync(Guid applicationId, string orderType, List<string> itemIds)
        {
            // Only item ids that occur appear in the result. For ids ["A", "B"], where two line
            // items of A exist on orders of the given type and none of B, the answer is one entry:
            // A with Count 2.
            return _context.LineItems
                .Where(i => i.ApplicationId == applicationId && itemIds.Contains(i.ItemId) && _context.Orders.Any(o => o.Id == i.OrderId && o.Type == orderType))
                .GroupBy(i => i.ItemId)
                .Select(g => new LineItemCountByItemIdModel { ItemId = g.Key, Count = g.Count() })
                .ToListAsync();
        }
    }
}
