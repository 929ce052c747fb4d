/*
 * Produces and consumes the files of a reconciliation period. The period is loaded through the
 * repository, and the payments of its days and type through OrderDbContext. The .xls layout comes
 * from PaymentExportService, whose Columns also define the header an upload must carry.
 * ImportExcel stores the upload and marks the period Imported;
 * UpdatePaymentTransactionControlByPeriodId then reconciles that stored file and stores the result
 * text. The two download methods return those, or null before the matching step has run.
 */
using System.Globalization;
using System.Text;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Business.Payment.Export;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;

namespace GALREVAN.OrderService.Business
{
    public interface ITransactionControlImportExport
    {
        MemoryStream DownloadTemplateExcel(Guid applicationId, string type);

        Task<MemoryStream> ExportExcel(Guid applicationId, Guid id, string type, RequestUser user);

        Task ImportExcel(Guid applicationId, Guid id, IFormFile file, string type, RequestUser user);

        Task<MemoryStream> DownloadImportExcelFile(Guid applicationId, Guid id);

        Task<MemoryStream> UpdatePaymentTransactionControlByPeriodId(Guid applicationId, Guid id, string type);

        Task<MemoryStream> DownloadResultTxtFile(Guid applicationId, Guid id);
    }

    /// <summary>
    /// The files of a reconciliation period: the partner's template, the export of the period's payments,
    /// the partner's uploaded file, and the reconcile of that file with the payments.
    /// </summary>
    public class TransactionControlImportExport : ITransactionControlImportExport
    {
        private readonly OrderDbContext _context;
        private readonly ITransactionControlPeriodRepository _repository;
        private readonly IPaymentExportService _paymentExportService;

        public TransactionControlImportExport(OrderDbContext context, ITransactionControlPeriodRepository repository, IPaymentExportService paymentExportService)
        {
            _context = context;
            _repository = repository;
            _paymentExportService = paymentExportService;
        }

        public MemoryStream DownloadTemplateExcel(Guid applicationId, string type)
        {
            // The template is the export with no payments, which is the header row alone.
            return _paymentExportService.ExportExcel(Enumerable.Empty<OrderPayment>());
        }

        public async Task<MemoryStream> ExportExcel(Guid applicationId, Guid id, string type, RequestUser user)
        {
            var period = await FindAsync(applicationId, id);
            // The export lists, in date order, the same payments that a reconcile compares
            // against.
            return _paymentExportService.ExportExcel(await PaymentsAsync(applicationId, period, type));
        }

        public async Task ImportExcel(Guid applicationId, Guid id, IFormFile file, string type, RequestUser user)
        {
            var period = await FindAsync(applicationId, id);
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            var bytes = stream.ToArray();
            // A file that isn't a workbook makes WorkbookFactory throw. The first row, with its
            // cells trimmed, must equal Columns exactly in text and order; an empty sheet gives an
            // empty header and is refused.
            var header = ReadRows(bytes).FirstOrDefault() ?? new List<string>();
            if (!header.SequenceEqual(PaymentExportService.Columns))
            {
                throw new Exception("The file's header must be the template's: " + string.Join(", ", PaymentExportService.Columns));
            }

            // The raw bytes are stored only after the header check, and they replace any earlier
            // upload. The previous result text is kept until the next reconcile.
            period.ImportFile = bytes;
            period.StatusEnumObj = TransactionControlPeriodStatusEnum.Imported;
            period.LastModifiedOnDate = DateTime.UtcNow;
            period.LastModifiedByUserId = user.UserId;
            await _context.SaveChangesAsync();
        }

        public async Task<MemoryStream> DownloadImportExcelFile(Guid applicationId, Guid id)
        {
            // A period that was never imported returns null rather than an empty stream.
            var file = (await FindAsync(applicationId, id)).ImportFile;
            return file == null ? null : new MemoryStream(file);
        }

        /// <summary>
        /// Compares the uploaded rows with the period's payments by transaction code and amount, records the
        /// outcome on each payment and the period's status, and answers the outcome as text.
        /// </summary>
        public async Task<MemoryStream> UpdatePaymentTransactionControlByPeriodId(Guid applicationId, Guid id, string type)
        {
            var period = await FindAsync(applicationId, id);
            // Without an upload there is nothing to reconcile, and nothing is changed.
            if (period.ImportFile == null)
            {
                return null;
            }

            // This list also serves as the set of payments still unmatched: Record removes each
            // payment it settles.
            var payments = await PaymentsAsync(applicationId, period, type);
            var text = new StringBuilder("Transaction code\tAmount in file\tAmount of payment\tResult\n");
            var results = new List<TransactionControlResultEnum>();
            // Record writes one tab-separated line per outcome. When a payment is involved, it
            // stores the outcome on the payment and drops it from the list, so a later row with
            // the same code can't match it again.
            void Record(string code, decimal? fileAmount, OrderPayment payment, TransactionControlResultEnum result)
            {
                results.Add(result);
                text.Append($"{code}\t{Text(fileAmount)}\t{Text(payment?.Amount)}\t{result}\n");
                if (payment != null)
                {
                    payment.TransactionControlResult = result;
                    payments.Remove(payment);
                }
            }

            // Skip(1) drops the header; rows with no cells or with an empty first cell are
            // ignored.
            foreach (var row in ReadRows(period.ImportFile).Skip(1).Where(r => r.Count > 0 && r[0] != ""))
            {
                // A row without a second cell counts as amount 0. Text that doesn't parse makes
                // decimal.Parse throw, and since saving comes last, nothing is stored.
                var amount = decimal.Parse(row.ElementAtOrDefault(1) ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture);
                // When two payments share a code, the earliest by date is matched first, because
                // PaymentsAsync orders by date.
                var payment = payments.FirstOrDefault(p => p.TransactionCode == row[0]);
                // Decimal equality ignores scale, so 100.00 in the file matches a payment of 100.
                // Example: payments A 100 and B 50 against file rows A 100 and C 20 give A
                // Matched, C UnknownCode, and then B NotInFile.
                Record(row[0], amount, payment, payment == null ? TransactionControlResultEnum.UnknownCode
                    : payment.Amount == amount ? TransactionControlResultEnum.Matched : TransactionControlResultEnum.AmountMismatch);
            }

            // What remains are the payments the file never named. ToList takes a copy because
            // Record removes from the list during the loop.
            foreach (var payment in payments.ToList())
            {
                Record(payment.TransactionCode, null, payment, TransactionControlResultEnum.NotInFile);
            }

            // A single outcome other than Matched makes the period Mismatched. With no rows and no
            // payments, All over an empty list is true, and the period becomes Reconciled.
            period.StatusEnumObj = results.All(r => r == TransactionControlResultEnum.Matched) ? TransactionControlPeriodStatusEnum.Reconciled : TransactionControlPeriodStatusEnum.Mismatched;
            period.ResultText = text.ToString();
            await _context.SaveChangesAsync();
            return new MemoryStream(Encoding.UTF8.GetBytes(period.ResultText));
        }

        public async Task<MemoryStream> DownloadResultTxtFile(Guid applicationId, Guid id)
        {
            var text = (await FindAsync(applicationId, id)).ResultText;
            return text == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private async Task<TransactionControlPeriodEntity> FindAsync(Guid applicationId, Guid id)
        {
            // Every public method except the template download starts here, so an unknown period
            // throws before any file work.
            return await _repository.FindAsync(applicationId, id) ?? throw new Exception("transactionControlPeriodNotFound");
        }

        /// <summary>
        /// The payments of the period's days, of the given type or else of the period's own.
        /// </summary>
        private Task<List<OrderPayment>> PaymentsAsync(Guid applicationId, TransactionControlPeriodEntity period, string type)
        {
            // An empty type falls back to the period's own type.
            type = string.IsNullOrEmpty(type) ? period.Type : type;
            // Whole days are covered: the lower bound is midnight of FromDate, and the exclusive
            // upper bound is the midnight after ToDate. A ToDate at 15:30 therefore still takes
            // payments up to the end of that day.
            return _context.OrderPayments
                .Where(p => p.ApplicationId == applicationId && p.Type == type && p.PaymentDate >= period.FromDate.Date && p.PaymentDate < period.ToDate.Date.AddDays(1))
                .OrderBy(p => p.PaymentDate)
                .ToListAsync();
        }

        private static string Text(decimal? amount)
        {
            // G29 drops trailing zeros, so 100.50 prints as 100.5. A null amount stays null and
            // prints as nothing in the result line.
            return amount?.ToString("G29", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cells of the first sheet as text, a list a row; reads .xls and .xlsx.
        /// </summary>
        private static List<List<string>> ReadRows(byte[] file)
        {
            // Each cell is formatted as its cell format displays it, using the invariant culture
            // rather than the server's.
            var formatter = new DataFormatter(CultureInfo.InvariantCulture);
            var sheet = WorkbookFactory.Create(new MemoryStream(file)).GetSheetAt(0);
            // Missing rows become empty lists. LastCellNum is one past the last cell, or -1 for a
            // row without cells, hence the clamp at 0. Absent cells inside that range read as
            // empty strings.
            return Enumerable.Range(0, sheet.LastRowNum + 1)
                .Select(i => sheet.GetRow(i))
                .Select(row => Enumerable.Range(0, Math.Max((int)(row?.LastCellNum ?? 0), 0)).Select(j => formatter.FormatCellValue(row.GetCell(j)).Trim()).ToList())
                .ToList();
        }
    }
}
