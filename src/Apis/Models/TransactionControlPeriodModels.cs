/*
 * Request shapes for reconciliation periods: a period's name, date range and payment type, and a
 * single uploaded file for import.
 */
using Microsoft.AspNetCore.Http;

namespace GALREVAN.OrderService.Apis.Models
{
    public class TransactionControlPeriodRequestModel
    {
        public Guid? Id { get; set; }

        public string Name { get; set; }

        public DateTime? FromDate { get; set; }

        public DateTime? ToDate { get; set; }

        public string Type { get; set; }
    }

    public class TransactionControlImportFileModel
    {
        public IFormFile File { get; set; }
    }
}
