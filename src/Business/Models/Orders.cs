/*
 * The order tree stored by OrderDbContext: an order owns forms, and each form owns line items and
 * payments. Line items and payments carry both OrderFormId and OrderId. PrepareForm fills their
 * OrderId from the form, and Payments() filters on these ids directly. Payments also carry the
 * type, date and transaction code that reconciliation selects and matches on.
 */
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.OrderService.Business.Models
{
    public class OrderGroup
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public string OrderNumber { get; set; }

        public string Type { get; set; }

        public OrderStatusEnum StatusEnumObj { get; set; }

        public string WorkflowState { get; set; }

        public bool IsSync { get; set; }

        public string CreatedChannel { get; set; }

        public DateTime CreatedOnDate { get; set; }

        public Guid CreatedByUserId { get; set; }

        public DateTime? LastModifiedOnDate { get; set; }

        public Guid? LastModifiedByUserId { get; set; }

        /// <summary>
        /// Starts as an empty list, so loops over a new order's forms never meet null; LineItems
        /// and Payments below do the same.
        /// </summary>
        public List<OrderForm> OrderForms { get; set; } = new List<OrderForm>();
    }

    public class OrderForm
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public Guid OrderId { get; set; }

        public string Name { get; set; }

        public string Status { get; set; }

        public List<LineItem> LineItems { get; set; } = new List<LineItem>();

        public List<OrderPayment> Payments { get; set; } = new List<OrderPayment>();
    }

    public class LineItem : ILineItem
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public Guid OrderId { get; set; }

        public Guid OrderFormId { get; set; }

        public Guid? OrigLineItemId { get; set; }

        public string ItemId { get; set; }

        public string ItemName { get; set; }

        public int Quantity { get; set; }

        public decimal UnitPrice { get; set; }

        public string WorkflowStatus { get; set; }

        public string WorkflowStatusDescription { get; set; }

        public DateTime? ActivedAt { get; set; }

        public Guid? LastModifiedByUserId { get; set; }
    }

    public class OrderPayment
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public Guid OrderId { get; set; }

        public Guid OrderFormId { get; set; }

        public string PaymentMethod { get; set; }

        public decimal Amount { get; set; }

        public DateTime PaymentDate { get; set; }

        public string Status { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Compared case-sensitively with the trimmed first column of the partner's file.
        /// </summary>
        public string TransactionCode { get; set; }

        /// <summary>
        /// Null until a reconcile writes this payment's outcome.
        /// </summary>
        public TransactionControlResultEnum? TransactionControlResult { get; set; }
    }
}
