/*
 * Request shapes for transaction control periods: a paged list query whose filters apply only when
 * set, and a patch that pairs one period id with its new status.
 */
using GALREVAN.Framework.Entities;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Business
{
    public class TransactionControlPeriodQueryModel : BaseQueryModel
    {
        public DateTime? FromDate { get; set; }

        public DateTime? ToDate { get; set; }

        public DateTime? CreatedOnDate { get; set; }

        public TransactionControlPeriodStatusEnum? StatusEnumObj { get; set; }

        public string Type { get; set; }
    }

    public class TransactionControlPeriodPatchRequestModel
    {
        public Guid Id { get; set; }

        public TransactionControlPeriodStatusEnum StatusEnumObj { get; set; }
    }
}
