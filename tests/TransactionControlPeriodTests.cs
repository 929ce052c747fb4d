/*
 * Exercises the transaction control period endpoints of Apis end to end, against the temporary
 * database that TestHost shares. Each test signs in as a fresh application.
 * PeriodWithPaymentsAsync seeds orders through UserApis under that same application id, so that
 * Apis sees their payments. Workbooks are built and read with NPOI's HSSF classes in the .xls
 * format, and uploads go through UploadAsync as multipart form data. Before any upload, the
 * reconciliation endpoints answer no data.
 */
using System.Net;
using System.Net.Http.Headers;
using NPOI.HSSF.UserModel;

namespace GALREVAN.OrderService.Tests
{
    /// <summary>
    /// IClassFixture gives every test in the class one TestHost and so one database; tests stay
    /// apart only because each SignIn uses a new application id.
    /// </summary>
    public class TransactionControlPeriodTests : IClassFixture<TestHost>
    {
        private const string Periods = "api/v1/transaction-control-period";
        private readonly TestHost _host;

        public TransactionControlPeriodTests(TestHost host)
        {
            _host = host;
        }

        [Fact]
        public async Task PeriodsAreCreatedListedReadUpdatedPatchedAndDeleted()
        {
            var client = TestHost.SignIn(_host.Apis);
            var first = (await client.SendAsync("POST", Periods, new { name = "December", fromDate = "2026-12-01", toDate = "2026-12-31", type = "transaction" }))["id"].ToString();
            var second = (await client.SendAsync("POST", Periods, new { name = "November", fromDate = "2026-11-01", toDate = "2026-11-30", type = "refund" }))["id"].ToString();

            // Each query must leave out the November refund period: the first by type, the second
            // because only December is expected to remain from 2026-11-15 on, and the third by
            // type, while status New and toDate 2027-01-01 still keep December.
            foreach (var query in new[] { "type=transaction", "fromDate=2026-11-15", "statusEnumObj=New&toDate=2027-01-01&type=transaction" })
            {
                var page = await client.SendAsync("GET", $"{Periods}?{query}");
                Assert.Equal(first, Assert.Single(page["content"].AsArray())["id"].ToString());
            }

            await client.SendAsync("PATCH", $"{Periods}/{first}", new { statusEnumObj = "Reconciled" });
            // The body carries the second period's id, yet the answer keeps the URL's id. The
            // Reconciled status from the PATCH survives even though this body has no
            // statusEnumObj.
            var updated = await client.SendAsync("PUT", $"{Periods}/{first}", new { id = second, name = "December 2026", fromDate = "2026-12-01", toDate = "2026-12-31", type = "transaction" });
            Assert.Equal(first, updated["id"].ToString());
            Assert.Equal("Reconciled", updated["statusEnumObj"].ToString());
            Assert.Equal("December 2026", (await client.SendAsync("GET", $"{Periods}/{first}"))["name"].ToString());

            // The third item has no id, so only two entries come back and only two periods end up
            // Mismatched.
            var patched = await client.SendAsync("PATCH", $"{Periods}/many", new object[] { new { id = first, statusEnumObj = "Mismatched" }, new { id = second, statusEnumObj = "Mismatched" }, new { statusEnumObj = "New" } });
            Assert.Equal(2, patched.AsArray().Count);
            Assert.Equal(2, (await client.SendAsync("GET", $"{Periods}?statusEnumObj=Mismatched"))["totalRecords"].GetValue<int>());

            Assert.Equal(first, (await client.SendAsync("DELETE", $"{Periods}/{first}"))["id"].ToString());
            // The first period was already deleted alone, so delete-many with both ids answers
            // only the second, and the list is then empty.
            Assert.Equal(second, Assert.Single((await client.SendAsync("POST", $"{Periods}/delete-many", new[] { first, second })).AsArray())["id"].ToString());
            Assert.Equal(0, (await client.SendAsync("GET", Periods))["totalRecords"].GetValue<int>());
        }

        [Fact]
        public async Task ThePeriodsPaymentsAreExportedToExcel()
        {
            var (client, period) = await PeriodWithPaymentsAsync();

            var response = await client.GetAsync($"{Periods}/{period}/transaction-control/export-excel");

            var sheet = new HSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheetAt(0);
            Assert.Equal("application/vnd.ms-excel", response.Content.Headers.ContentType.MediaType);
            // Row 0 is the header, so rows 1 to LastRowNum hold payments. T-3 at 23:00 on the last
            // day falls inside; T-4 at midnight of 2027-01-01 and the refund R-1 fall outside.
            Assert.Equal(new[] { "T-1", "T-2", "T-3" }, Enumerable.Range(1, sheet.LastRowNum).Select(i => sheet.GetRow(i).GetCell(0).StringCellValue));
            // Row 2 is T-2, whose amount of 20 sits in column 1.
            Assert.Equal(20, sheet.GetRow(2).GetCell(1).NumericCellValue);
        }

        [Fact]
        public async Task TheUploadedFileIsKeptAndReconciledWithThePayments()
        {
            var (client, period) = await PeriodWithPaymentsAsync();
            var sheet = new HSSFWorkbook(await client.GetStreamAsync($"{Periods}/transaction-control/template-excel-file")).GetSheetAt(0);
            // Rows are appended after the template's last row, so its header stays. X-9 matches no
            // payment, and T-2's 99 differs from its payment of 20.
            foreach (var (code, amount) in new[] { ("T-1", 10), ("T-2", 99), ("X-9", 5) })
            {
                var row = sheet.CreateRow(sheet.LastRowNum + 1);
                row.CreateCell(0).SetCellValue(code);
                row.CreateCell(1).SetCellValue(amount);
            }

            var file = new MemoryStream();
            sheet.Workbook.Write(file, true);
            await UploadAsync(client, period, file.ToArray(), HttpStatusCode.OK);
            // The stored file is answered byte for byte as it was uploaded.
            Assert.Equal(file.ToArray(), await client.GetByteArrayAsync($"{Periods}/{period}/transaction-control/import-file"));

            var response = await client.PutAsync($"{Periods}/{period}/transaction-control", null);
            var text = await response.Content.ReadAsStringAsync();
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            // Each line is tab separated as code, file amount, payment amount and result. An empty
            // field marks a side with no value: X-9 has no payment and T-3 has no file row.
            Assert.Contains("T-1\t10\t10\tMatched", text);
            Assert.Contains("T-2\t99\t20\tAmountMismatch", text);
            Assert.Contains("X-9\t5\t\tUnknownCode", text);
            Assert.Contains("T-3\t\t30\tNotInFile", text);
            // T-4 lies outside the period, so it is not reported even though it is a transaction
            // payment.
            Assert.DoesNotContain("T-4", text);
            // A later GET answers the same report that the PUT returned.
            Assert.Equal(text, await client.GetStringAsync($"{Periods}/{period}/transaction-control"));
            // With mismatches in the report, the period's status turns Mismatched.
            Assert.Equal("Mismatched", (await client.SendAsync("GET", $"{Periods}/{period}"))["statusEnumObj"].ToString());

            var orders = await TestHost.SignIn(_host.UserApis, ApplicationOf(client)).SendAsync("GET", "api/v1/orders?size=10&sort=orderNumber");
            // The results are read back from each order's first payment, as seen through UserApis
            // under the same application.
            var results = orders["content"].AsArray().Select(o => o["orderForms"][0]["payments"][0]["transactionControlResult"]?.ToString());
            // Of the five orders, only T-1 to T-3 get a result, so the two nulls belong to T-4 and
            // the refund R-1.
            Assert.Equal(new[] { null, "Matched", "AmountMismatch", "NotInFile", null }, results);
        }

        [Fact]
        public async Task BeforeAnUploadThereIsNoFileAndAWrongHeaderIsRefused()
        {
            var (client, period) = await PeriodWithPaymentsAsync();

            // SendAsync expects OK, so each call succeeds but answers no data while no file
            // exists.
            Assert.Null(await client.SendAsync("GET", $"{Periods}/{period}/transaction-control/import-file"));
            Assert.Null(await client.SendAsync("PUT", $"{Periods}/{period}/transaction-control"));
            Assert.Null(await client.SendAsync("GET", $"{Periods}/{period}/transaction-control"));

            var workbook = new HSSFWorkbook();
            // A sheet holding only a Code header cell is refused with 400, with a message that
            // mentions the header.
            workbook.CreateSheet().CreateRow(0).CreateCell(0).SetCellValue("Code");
            var file = new MemoryStream();
            workbook.Write(file, true);
            var message = await UploadAsync(client, period, file.ToArray(), HttpStatusCode.BadRequest);
            Assert.Contains("header", message);
        }

        /// <summary>
        /// A December period of transactions, and orders entered through UserApis whose payments T-1 to T-3 fall
        /// inside it, T-4 outside it, and one refund inside it.
        /// </summary>
        private async Task<(HttpClient, string)> PeriodWithPaymentsAsync()
        {
            var client = TestHost.SignIn(_host.Apis);
            // Shares the application id with client, so that Apis sees the orders entered through
            // UserApis.
            var orders = TestHost.SignIn(_host.UserApis, ApplicationOf(client));
            // Each tuple is code, amount, payment date and type; the code also serves as the
            // payment's transaction code.
            var payments = new[] { ("T-1", 10, "2026-12-01T08:00:00", "transaction"), ("T-2", 20, "2026-12-15T09:00:00", "transaction"), ("T-3", 30, "2026-12-31T23:00:00", "transaction"), ("T-4", 40, "2027-01-01T00:00:00", "transaction"), ("R-1", 50, "2026-12-10T00:00:00", "refund") };
            foreach (var (code, amount, date, type) in payments)
            {
                await orders.SendAsync("POST", "api/v1/orders", OrderTests.NewOrder(code, payment: new { amount, paymentDate = date, transactionCode = code, type }));
            }

            var period = await client.SendAsync("POST", Periods, new { name = "December", fromDate = "2026-12-01", toDate = "2026-12-31", type = "transaction" });
            return (client, period["id"].ToString());
        }

        private static Guid ApplicationOf(HttpClient client)
        {
            // Reads back the application id that SignIn put in the default headers.
            return Guid.Parse(client.DefaultRequestHeaders.GetValues("X-User-Application-Id").Single());
        }

        private static async Task<string> UploadAsync(HttpClient client, string period, byte[] file, HttpStatusCode expected)
        {
            var content = new ByteArrayContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel");
            // The file goes in the form field named File, with an .xls file name and the ms-excel
            // content type set above.
            var response = await client.PostAsync($"{Periods}/{period}/transaction-control/import-file", new MultipartFormDataContent { { content, "File", "transactions.xls" } });
            Assert.Equal(expected, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }
    }
}
