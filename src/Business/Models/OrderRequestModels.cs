/*
 * Query filters and partial-update payloads for orders, forms, payments and line items. The query
 * models add filters to the framework's BaseQueryModel, whose sort and paging fields
 * ToPaginationAsync reads. A null filter adds no condition.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Business.Models
{
    public class BaseOrderQueryModel : BaseQueryModel
    {
        public string Type { get; set; }

        public OrderStatusEnum? StatusEnumObj { get; set; }

        public bool? IsSync { get; set; }

        /// <summary>
        /// Matches orders whose WorkflowState is any of these values; a null or empty list means no
        /// filter.
        /// </summary>
        public List<string> WorkflowStates { get; set; }
    }

    public class OrderLineItemQueryModel : BaseQueryModel
    {
        public OrderStatusEnum? OrderStatusObj { get; set; }

        public Guid? OrderId { get; set; }

        public Guid? OrderFormId { get; set; }

        public Guid? OrigLineItemId { get; set; }
    }

    public class OrderPatchRequestModel
    {
        /// <summary>
        /// Selects the order to patch; the other fields are mapped onto it.
        /// </summary>
        public Guid Id { get; set; }

        public OrderStatusEnum? StatusEnumObj { get; set; }

        public string WorkflowState { get; set; }
    }

    public class OrderFormPatchUpdateModel
    {
        public Guid OrderFormId { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }
    }

    public class OrderPaymentPatchUpdateModel
    {
        /// <summary>
        /// Selects the payment among all forms of the order being patched.
        /// </summary>
        public Guid PaymentId { get; set; }

        public decimal? Amount { get; set; }

        public string Status { get; set; }
    }

    public class OrderLineItemPatchUpdateModel
    {
        public Guid Id { get; set; }

        public string WorkflowStatus { get; set; }

        public string WorkflowStatusDescription { get; set; }

        public DateTime? ActivedAt { get; set; }
    }

    /// <summary>
    /// One group returned by CountByItemIdAsync: an item id and how many line items carry it.
    /// </summary>
    public class LineItemCountByItemIdModel
    {
        public string ItemId { get; set; }

        public int Count { get; set; }
    }
}
