/*
 * Integration tests of the line-item API, run against one TestHost shared per class through
 * xUnit's class fixture. They list and filter the items of orders built by OrderTests.NewOrder,
 * patch one or several items, and check the reply for an unknown id.
 */
using System.Net;

namespace GALREVAN.OrderService.Tests
{
    public class LineItemTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;

        public LineItemTests(TestHost host)
        {
            _host = host;
        }

        [Fact]
        public async Task LineItemsAreListedByOrderStatusOrderAndForm()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var order = await client.SendAsync("POST", "api/v1/orders", OrderTests.NewOrder("L-1"));
            await client.SendAsync("POST", "api/v1/orders", OrderTests.NewOrder("L-2", status: "Completed"));
            var formId = order["orderForms"][0]["id"].ToString();

            // Two orders of two line items each give 4. The count stays exact because each SignIn
            // client sees only its own orders, as OrderTests checks.
            Assert.Equal(4, (await client.SendAsync("GET", "api/v1/lineitems"))["totalRecords"].GetValue<int>());
            // Each filter picks out only L-1's form. L-2 is Completed, so the New status filter
            // leaves it out, and the two id filters name L-1 directly.
            foreach (var query in new[] { "orderStatusObj=New", $"orderId={order["id"]}", $"orderFormId={formId}" })
            {
                var page = await client.SendAsync("GET", "api/v1/lineitems?" + query);
                Assert.All(page["content"].AsArray(), item => Assert.Equal(formId, item["orderFormId"].ToString()));
                Assert.Equal(2, page["totalRecords"].GetValue<int>());
            }

            // The Completed filter matches L-2's two items. With pageSize 1 and a descending
            // itemId sort, the page holds sku-2 alone, while totalRecords still counts both.
            var filtered = await client.SendAsync("POST", "api/v1/lineitems/filter", new { orderStatusObj = "Completed", pageSize = 1, sort = "-itemId" });
            Assert.Equal(2, filtered["totalRecords"].GetValue<int>());
            Assert.Equal("sku-2", Assert.Single(filtered["content"].AsArray())["itemId"].ToString());
        }

        [Fact]
        public async Task LineItemsArePatchedOneAndMany()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var items = (await client.SendAsync("POST", "api/v1/orders", OrderTests.NewOrder("L-3")))["orderForms"][0]["lineItems"].AsArray();
            var first = items[0]["id"].ToString();
            var second = items[1]["id"].ToString();

            // The single patch still answers with a list, and the unchanged itemId shows that only
            // workflowStatus is written.
            var one = await client.SendAsync("PATCH", $"api/v1/lineitems/{first}", new { id = first, workflowStatus = "Processing" });
            Assert.Equal("Processing", one[0]["workflowStatus"].ToString());
            Assert.Equal("sku-1", one[0]["itemId"].ToString());

            var many = await client.SendAsync("PATCH", "api/v1/lineitems/many", new[] { new { id = first, workflowStatus = "Done" }, new { id = second, workflowStatus = "Done" } });
            Assert.All(many.AsArray(), item => Assert.Equal("Done", item["workflowStatus"].ToString()));
        }

        [Fact]
        public async Task PatchOfAnUnknownLineItemAnswersOrderNotFound()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var id = Guid.NewGuid();

            // A raw PatchAsync is used so the status code and body text can be checked directly; a
            // fresh Guid matches no line item.
            var response = await client.PatchAsync($"api/v1/lineitems/{id}", System.Net.Http.Json.JsonContent.Create(new { id, workflowStatus = "x" }));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("orderNotFound", await response.Content.ReadAsStringAsync());
        }
    }
}
