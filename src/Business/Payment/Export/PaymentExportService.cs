using GALREVAN.OrderService.Business.Models;
using NPOI.HSSF.UserModel;

namespace GALREVAN.OrderService.Business.Payment.Export
{
    public interface IPaymentExportService
    {
        MemoryStream ExportExcel(IEnumerable<OrderPayment> payments);
    }

    public class PaymentExportService : IPaymentExportService
    {
        /// <summary>
        /// The header row of the partner's transactions template, and of the export.
        /// </summary>
        public static readonly string[] Columns = { "Transaction code", "Amount", "Payment date" };

        /// <summary>
        /// Writes the payments, one row each under the template's header, as an .xls workbook.
        /// </summary>
        public MemoryStream ExportExcel(IEnumerable<OrderPayment> payments)
        {
            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet("Transactions");
            var header = sheet.CreateRow(0);
            for (var i = 0; i < Columns.Length; i++)
            {
                header.CreateCell(i).SetCellValue(Columns[i]);
            }

            foreach (var payment in payments)
            {
                var row = sheet.CreateRow(sheet.LastRowNum + 1);
                row.CreateCell(0).SetCellValue(payment.TransactionCode);
                row.CreateCell(1).SetCellValue((double)payment.Amount);
                row.CreateCell(2).SetCellValue(payment.PaymentDate.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            var stream = new MemoryStream();
            workbook.Write(stream, true);
            return stream;
        }
    }
}
