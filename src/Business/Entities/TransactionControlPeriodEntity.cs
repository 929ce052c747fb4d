/*
 * Holds a reconciliation period together with its stored upload and its result text.
 */
using System.Text.Json.Serialization;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// A reconciliation period: the payments of one type between two dates, compared with the partner's file.
    /// </summary>
    public class TransactionControlPeriodEntity
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public string Name { get; set; }

        public DateTime FromDate { get; set; }

        public DateTime ToDate { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Starts as New, the enum's first member. ImportExcel sets Imported, and a reconcile then
        /// sets Reconciled or Mismatched.
        /// </summary>
        public TransactionControlPeriodStatusEnum StatusEnumObj { get; set; }

        /// <summary>
        /// Kept out of JSON output, like ResultText below; the raw upload is returned only through
        /// DownloadImportExcelFile.
        /// </summary>
        [JsonIgnore]
        public byte[] ImportFile { get; set; }

        [JsonIgnore]
        public string ResultText { get; set; }

        public DateTime CreatedOnDate { get; set; }

        public Guid CreatedByUserId { get; set; }

        public DateTime? LastModifiedOnDate { get; set; }

        public Guid? LastModifiedByUserId { get; set; }
    }
}
