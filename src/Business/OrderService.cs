/*
 * Stores and reads the whole orders of one application, and saves or patches their forms and
 * payments. Orders() loads each order with its forms, line items and payments, and the write
 * methods find existing children in that loaded tree instead of querying for them. Updates to an
 * existing order stamp it as last modified through Stamp. Each writing method saves once at its
 * end, so an exception raised earlier in the call saves nothing.
 */
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business.Models;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public class OrderService : IOrderService
    {
        private readonly OrderDbContext _context;

        public OrderService(OrderDbContext context)
        {
            _context = context;
        }

        public async Task<Pagination<OrderGroup>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel)
        {
            var query = Orders(applicationId);
            if (!string.IsNullOrEmpty(queryModel.Type)) query = query.Where(o => o.Type == queryModel.Type);
            if (queryModel.StatusEnumObj.HasValue) query = query.Where(o => o.StatusEnumObj == queryModel.StatusEnumObj);
            if (queryModel.IsSync.HasValue) query = query.Where(o => o.IsSync == queryModel.IsSync);
            // ?. turns a null list into a null count, which is not > 0, so a null list and an
            // empty list both skip the filter.
            if (queryModel.WorkflowStates?.Count > 0) query = query.Where(o => queryModel.WorkflowStates.Contains(o.WorkflowState));
            return await query.ToPaginationAsync(queryModel);
        }

        public Task<OrderGroup> FindAsync(Guid applicationId, Guid id)
        {
            return Orders(applicationId).FirstOrDefaultAsync(o => o.Id == id);
        }

        public Task<OrderGroup> FindByOrderNumberAsync(Guid applicationId, string orderNumber)
        {
            return Orders(applicationId).FirstOrDefaultAsync(o => o.OrderNumber == orderNumber);
        }

        public async Task<List<OrderGroup>> SaveOrderDetailAsync(Guid applicationId, List<OrderGroup> models, RequestUser actor)
        {
            var orders = new List<OrderGroup>();
            foreach (var model in models)
            {
                model.ApplicationId = applicationId;
                // Whether an order with the model's id is found decides between insert and update.
                var order = await FindAsync(applicationId, model.Id);
                if (order == null)
                {
                    // An empty id gets a fresh Guid; any other id that isn't found is kept, so
                    // callers may choose the ids of new orders.
                    model.Id = model.Id == Guid.Empty ? Guid.NewGuid() : model.Id;
                    model.CreatedOnDate = DateTime.UtcNow;
                    model.CreatedByUserId = actor.UserId;
                    // A new order keeps its forms as given. Each form and its children are tied to
                    // the order's id and application before the whole tree is added.
                    foreach (var form in model.OrderForms)
                    {
                        form.OrderId = model.Id;
                        PrepareForm(applicationId, form);
                    }

                    _context.Add(model);
                    orders.Add(model);
                }
                else
                {
                    // SetValues copies every scalar property of the model onto the tracked order,
                    // so the creation fields are first taken from the stored order to stop them
                    // from being overwritten. SetValues doesn't touch navigations, so the model's
                    // forms aren't merged on this path.
                    model.CreatedOnDate = order.CreatedOnDate;
                    model.CreatedByUserId = order.CreatedByUserId;
                    _context.Entry(order).CurrentValues.SetValues(model);
                    Stamp(order, actor);
                    orders.Add(order);
                }
            }

            await _context.SaveChangesAsync();
            return orders;
        }

        public async Task<List<OrderGroup>> UpdateIsSyncAsync(Guid applicationId, IEnumerable<Guid> ids, bool isSync, RequestUser actor)
        {
            // Ids with no order in this application are skipped; the result holds only the orders
            // found.
            var orders = await Orders(applicationId).Where(o => ids.Contains(o.Id)).ToListAsync();
            foreach (var order in orders)
            {
                order.IsSync = isSync;
                Stamp(order, actor);
            }

            await _context.SaveChangesAsync();
            return orders;
        }

        public async Task<OrderGroup> PatchUpdateAsync(Guid applicationId, OrderPatchRequestModel model, RequestUser actor)
        {
            var order = await FindAsync(applicationId, model.Id) ?? throw new Exception("orderNotFound");
            AutoMapperUtils.GetIgnoreNullMapper<OrderPatchRequestModel, OrderGroup>().Map(model, order);
            Stamp(order, actor);
            await _context.SaveChangesAsync();
            return order;
        }

        public async Task<OrderGroup> DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            // The forms are loaded with the order, and their required OrderId key makes EF Core
            // cascade the delete to them by default.
            var order = await FindAsync(applicationId, id) ?? throw new Exception("orderNotFound");
            _context.Remove(order);
            await _context.SaveChangesAsync();
            return order;
        }

        public async Task<OrderForm> SaveOrderFormAsync(Guid applicationId, OrderForm model, RequestUser actor)
        {
            var order = await FindAsync(applicationId, model.OrderId) ?? throw new Exception("orderNotFound");
            // PrepareForm runs before the match, so a new form's line items and payments get the
            // application and the order id of model.OrderId.
            PrepareForm(applicationId, model);
            // The existing form is looked up among the order's loaded forms; a form id not on that
            // order is added as a new form.
            return await SaveChildAsync(order, order.OrderForms.FirstOrDefault(f => f.Id == model.Id), model, actor);
        }

        public async Task<OrderPayment> SaveOrderPaymentAsync(Guid applicationId, OrderPayment model, RequestUser actor)
        {
            var order = await FindAsync(applicationId, model.OrderId) ?? throw new Exception("orderNotFound");
            // A payment is saved only under a form that already belongs to the order.
            var form = order.OrderForms.FirstOrDefault(f => f.Id == model.OrderFormId) ?? throw new Exception("orderFormNotFound");
            model.ApplicationId = applicationId;
            // Only ApplicationId is set here; the model's OrderId and OrderFormId are the ones
            // checked above.
            return await SaveChildAsync(order, form.Payments.FirstOrDefault(p => p.Id == model.Id), model, actor);
        }

        public Task<List<OrderPayment>> GetOrderPaymentsAsync(Guid applicationId, Guid orderId, Guid orderFormId)
        {
            return Payments(applicationId, orderId, orderFormId).ToListAsync();
        }

        public Task<OrderPayment> FindOrderPaymentAsync(Guid applicationId, Guid orderId, Guid orderFormId, Guid id)
        {
            return Payments(applicationId, orderId, orderFormId).FirstOrDefaultAsync(p => p.Id == id);
        }

        public Task<OrderGroup> PatchUpdateOrderFormAsync(Guid applicationId, Guid orderId, IEnumerable<OrderFormPatchUpdateModel> models, RequestUser actor)
        {
            return PatchChildrenAsync(applicationId, orderId, models, actor,
                (order, model) => order.OrderForms.FirstOrDefault(f => f.Id == model.OrderFormId) ?? throw new Exception("orderFormNotFound"));
        }

        public Task<OrderGroup> PatchUpdateOrderPaymentsByOrderAsync(Guid applicationId, Guid orderId, IEnumerable<OrderPaymentPatchUpdateModel> models, RequestUser actor)
        {
            return PatchChildrenAsync(applicationId, orderId, models, actor,
                (order, model) => order.OrderForms.SelectMany(f => f.Payments).FirstOrDefault(p => p.Id == model.PaymentId) ?? throw new Exception("paymentNotFound"));
        }

        private IQueryable<OrderGroup> Orders(Guid applicationId)
        {
            // Both Include chains are needed: the first loads forms with their line items, the
            // second adds payments to the same forms.
            return _context.Orders
                .Include(o => o.OrderForms).ThenInclude(f => f.LineItems)
                .Include(o => o.OrderForms).ThenInclude(f => f.Payments)
                .Where(o => o.ApplicationId == applicationId);
        }

        private IQueryable<OrderPayment> Payments(Guid applicationId, Guid orderId, Guid orderFormId)
        {
            return _context.OrderPayments.Where(p => p.ApplicationId == applicationId && p.OrderId == orderId && p.OrderFormId == orderFormId);
        }

        /// <summary>
        /// Pushes the application id and the form's OrderId down to the line items and payments;
        /// the children's OrderFormId is left as given.
        /// </summary>
        private static void PrepareForm(Guid applicationId, OrderForm form)
        {
            form.ApplicationId = applicationId;
            foreach (var item in form.LineItems)
            {
                item.ApplicationId = applicationId;
                item.OrderId = form.OrderId;
            }

            foreach (var payment in form.Payments)
            {
                payment.ApplicationId = applicationId;
                payment.OrderId = form.OrderId;
            }
        }

        private static void Stamp(OrderGroup order, RequestUser actor)
        {
            order.LastModifiedOnDate = DateTime.UtcNow;
            order.LastModifiedByUserId = actor.UserId;
        }

        /// <summary>
        /// Adds the model when no existing child matched, and otherwise copies its values onto the
        /// tracked child. Either way, the returned object is the one EF Core now tracks.
        /// </summary>
        private async Task<T> SaveChildAsync<T>(OrderGroup order, T existing, T model, RequestUser actor) where T : class
        {
            if (existing == null)
            {
                _context.Add(model);
            }
            else
            {
                _context.Entry(existing).CurrentValues.SetValues(model);
            }

            Stamp(order, actor);
            await _context.SaveChangesAsync();
            return existing ?? model;
        }

        /// <summary>
        /// find maps each patch model to the loaded child it updates and throws when no child
        /// matches. SaveChangesAsync comes after the loop, so a throwing model means this call
        /// saves none of the patches.
        /// </summary>
        private async Task<OrderGroup> PatchChildrenAsync<TModel, TEntity>(Guid applicationId, Guid orderId, IEnumerable<TModel> models, RequestUser actor, Func<OrderGroup, TModel, TEntity> find)
        {
            var order = await FindAsync(applicationId, orderId) ?? throw new Exception("orderNotFound");
            var mapper = AutoMapperUtils.GetIgnoreNullMapper<TModel, TEntity>();
            foreach (var model in models)
            {
                mapper.Map(model, find(order, model));
            }

            Stamp(order, actor);
            await _context.SaveChangesAsync();
            return order;
        }
    }
}
