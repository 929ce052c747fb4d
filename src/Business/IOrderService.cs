/*
 * Contract for the orders of one application: paged and single reads, saving whole orders or
 * single forms and payments, and patching orders, forms and payments. Write methods take the
 * acting user, whose id is stamped on the order as its last modifier.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business.Models;

namespace GALREVAN.OrderService.Business
{
    public interface IOrderService
    {
        Task<Pagination<OrderGroup>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel);

        Task<OrderGroup> FindAsync(Guid applicationId, Guid id);

        Task<OrderGroup> FindByOrderNumberAsync(Guid applicationId, string orderNumber);

        /// <summary>
        /// Inserts or updates each order in the list, matched by its id.
        /// </summary>
        Task<List<OrderGroup>> SaveOrderDetailAsync(Guid applicationId, List<OrderGroup> models, RequestUser actor);

        Task<List<OrderGroup>> UpdateIsSyncAsync(Guid applicationId, IEnumerable<Guid> ids, bool isSync, RequestUser actor);

        Task<OrderGroup> PatchUpdateAsync(Guid applicationId, OrderPatchRequestModel model, RequestUser actor);

        Task<OrderGroup> DeleteAsync(Guid applicationId, Guid id, RequestUser actor);

        Task<OrderForm> SaveOrderFormAsync(Guid applicationId, OrderForm model, RequestUser actor);

        Task<OrderPayment> SaveOrderPaymentAsync(Guid applicationId, OrderPayment model, RequestUser actor);

        /// <summary>
        /// Reads payments straight from the payments table, without loading their order.
        /// </summary>
        Task<List<OrderPayment>> GetOrderPaymentsAsync(Guid applicationId, Guid orderId, Guid orderFormId);

        Task<OrderPayment> FindOrderPaymentAsync(Guid applicationId, Guid orderId, Guid orderFormId, Guid id);

        Task<OrderGroup> PatchUpdateOrderFormAsync(Guid applicationId, Guid orderId, IEnumerable<OrderFormPatchUpdateModel> models, RequestUser actor);

        /// <summary>
        /// Patches payments matched by id across every form of the order.
        /// </summary>
        Task<OrderGroup> PatchUpdateOrderPaymentsByOrderAsync(Guid applicationId, Guid orderId, IEnumerable<OrderPaymentPatchUpdateModel> models, RequestUser actor);
    }
}
