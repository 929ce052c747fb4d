/*
 * Integration tests of the order API through a shared TestHost, where each test signs in its own
 * client, creates orders with NewOrder and checks what the HTTP routes return. Together they cover
 * reading by id and order number, list and filter queries, separation between applications, and
 * the 401 for a request without a user. They also cover bulk insert, update and patch, the IsSync
 * flag, cascading delete, order forms, payments and counting line items by item id.
 */
using System.Net;

namespace GALREVAN.OrderService.Tests
{
    public class OrderTests : IClassFixture<TestHost>
    {
        private readonly TestHost _host;

        public OrderTests(TestHost host)
        {
            _host = host;
        }

        /// <summary>
        /// An order with one form holding two line items and a payment.
        /// </summary>
        public static object NewOrder(string number, string type = "sale", string status = "New", string workflowState = "open", object payment = null)
        {
            // Serialized as JSON with the API's camelCase names. With the defaults it is a New
            // sale in workflow state open from channel web. Its two items, sku-1 with quantity 2
            // and sku-2 with 1, are what the line-item counts in other tests rely on. A given
            // payment replaces the default one of 100 by card.
            return new
            {
                orderNumber = number,
                type,
                statusEnumObj = status,
                workflowState,
                createdChannel = "web",
                orderForms = new[]
                {
                    new
                    {
                        name = "form",
                        lineItems = new[] { new { itemId = "sku-1", quantity = 2 }, new { itemId = "sku-2", quantity = 1 } },
                        payments = new[] { payment ?? new { amount = 100, paymentMethod = "card" } }
                    }
                }
            };
        }

        [Fact]
        public async Task CreatedOrdersComeBackWholeFromGetListAndFilter()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var first = await client.SendAsync("POST", "api/v1/orders", NewOrder("A-1"));
            // A-2 differs from A-1 in type, status and workflow state, so each query below must
            // return A-1 alone.
            await client.SendAsync("POST", "api/v1/orders", NewOrder("A-2", "return", "Completed", "closed"));
            var id = first["id"].ToString();

            var byId = await client.SendAsync("GET", $"api/v1/orders/{id}");
            Assert.Equal(2, byId["orderForms"][0]["lineItems"].AsArray().Count);
            Assert.Equal(100m, byId["orderForms"][0]["payments"][0]["amount"].GetValue<decimal>());
            Assert.Equal(id, (await client.SendAsync("GET", "v1/orders/by-ordernumber/A-1"))["id"].ToString());

            Assert.Equal(2, (await client.SendAsync("GET", "api/v1/orders"))["totalRecords"].GetValue<int>());
            // Repeated workflowState values match any of them, and several parameters combine. The
            // last query passes a percent-encoded JSON object in the filter parameter.
            foreach (var query in new[] { "type=sale", "statusEnumObj=New", "workflowState=open&workflowState=other", "isSync=false&type=sale", "filter=%7B%22workflowStates%22:%5B%22open%22%5D%7D" })
            {
                var page = await client.SendAsync("GET", "api/v1/orders?" + query);
                Assert.Equal("A-1", Assert.Single(page["content"].AsArray())["orderNumber"].ToString());
            }

            // The filter reply carries whole orders, with nested forms and payments included.
            var filtered = await client.SendAsync("POST", "api/v1/orders/filter", new { type = "return" });
            Assert.Equal("A-2", Assert.Single(filtered["content"].AsArray())["orderNumber"].ToString());
            Assert.Single(filtered["content"][0]["orderForms"][0]["payments"].AsArray());
        }

        [Fact]
        public async Task OrdersBelongToTheirApplicationAndNeedASignedInUser()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var id = (await client.SendAsync("POST", "api/v1/orders", NewOrder("B-1")))["id"].ToString();

            // A client from another SignIn sees neither the order nor any records, and a client
            // that never signed in gets 401.
            Assert.Null(await TestHost.SignIn(_host.UserApis).SendAsync("GET", $"api/v1/orders/{id}"));
            Assert.Equal(0, (await TestHost.SignIn(_host.UserApis).SendAsync("GET", "api/v1/orders"))["totalRecords"].GetValue<int>());
            await _host.UserApis.CreateClient().SendAsync("GET", "api/v1/orders", expected: HttpStatusCode.Unauthorized);
        }

        [Fact]
        public async Task ManyOrdersAreInsertedAtOnce()
        {
            var client = TestHost.SignIn(_host.UserApis);
            // The many route answers with every inserted order.
            var orders = await client.SendAsync("POST", "api/v1/orders/many", new[] { NewOrder("M-1"), NewOrder("M-2") });

            Assert.Equal(2, orders.AsArray().Count);
            Assert.Equal(2, (await client.SendAsync("GET", "api/v1/orders"))["totalRecords"].GetValue<int>());
        }

        [Fact]
        public async Task UpdateKeepsTheCreatedChannelAndPatchChangesOnlyWhatIsSent()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var id = (await client.SendAsync("POST", "api/v1/orders", NewOrder("U-1")))["id"].ToString();

            // The PUT asks for channel api, but the reply keeps web, so an update leaves the
            // created channel as it was.
            var updated = await client.SendAsync("PUT", $"api/v1/orders/{id}", new { orderNumber = "U-2", type = "sale", workflowState = "open", createdChannel = "api" });
            Assert.Equal("U-2", updated["orderNumber"].ToString());
            Assert.Equal("web", updated["createdChannel"].ToString());

            // Only workflowState is sent, yet the order number from the PUT and the one form from
            // creation survive the patch.
            var patched = await client.SendAsync("PATCH", $"api/v1/orders/{id}", new { workflowState = "done" });
            Assert.Equal("done", patched["workflowState"].ToString());
            Assert.Equal("U-2", patched["orderNumber"].ToString());
            Assert.Single(patched["orderForms"].AsArray());
        }

        [Fact]
        public async Task IsSyncIsSetOnOneOrderAndOnMany()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var first = (await client.SendAsync("POST", "api/v1/orders", NewOrder("S-1")))["id"].ToString();
            var second = (await client.SendAsync("POST", "api/v1/orders", NewOrder("S-2")))["id"].ToString();

            // The single route returns the updated order. The many route then sets both orders,
            // and setting first again keeps it true, so the filter counts 2.
            Assert.True((await client.SendAsync("PUT", $"api/v1/orders/{first}/issync", new { isSync = true }))["isSync"].GetValue<bool>());
            await client.SendAsync("PUT", "api/v1/orders/issync/many", new { ids = new[] { first, second }, isSync = true });

            Assert.Equal(2, (await client.SendAsync("GET", "api/v1/orders?isSync=true"))["totalRecords"].GetValue<int>());
        }

        [Fact]
        public async Task DeletedOrderIsAnsweredAndGoneWithItsFormsItemsAndPayments()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var order = await client.SendAsync("POST", "api/v1/orders", NewOrder("D-1"));
            var id = order["id"].ToString();
            var formId = order["orderForms"][0]["id"].ToString();

            // Delete answers with the removed order. The checks that follow show its line items
            // and payments went with it, and deleting again fails with 400.
            Assert.Equal("D-1", (await client.SendAsync("DELETE", $"api/v1/orders/{id}"))["orderNumber"].ToString());

            Assert.Null(await client.SendAsync("GET", $"api/v1/orders/{id}"));
            Assert.Empty((await client.SendAsync("GET", $"api/v1/lineitems?orderId={id}"))["content"].AsArray());
            Assert.Empty((await client.SendAsync("GET", $"api/v1/orders/{id}/orderforms/{formId}/payments")).AsArray());
            await client.SendAsync("DELETE", $"api/v1/orders/{id}", expected: HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task OrderFormsAreCreatedUpdatedAndPatched()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var id = (await client.SendAsync("POST", "api/v1/orders", NewOrder("F-1")))["id"].ToString();

            // The reply's line item carries the order id although the request gave none, so the
            // order id is filled in on creation.
            var form = await client.SendAsync("POST", $"api/v1/orders/{id}/orderforms", new { name = "extra", lineItems = new[] { new { itemId = "sku-3", quantity = 1 } } });
            var formId = form["id"].ToString();
            Assert.Equal(id, form["lineItems"][0]["orderId"].ToString());

            // The update keeps the form id from the route.
            var updated = await client.SendAsync("PUT", $"api/v1/orders/{id}/orderforms/{formId}", new { name = "renamed", status = "open" });
            Assert.Equal(formId, updated["id"].ToString());
            Assert.Equal("renamed", updated["name"].ToString());

            // Patching a form answers with the whole order, so the form is looked up by id, and
            // its name from the update stays.
            var order = await client.SendAsync("PATCH", $"api/v1/orders/{id}/orderforms/{formId}", new { status = "closed" });
            var patched = order["orderForms"].AsArray().Single(f => f["id"].ToString() == formId);
            Assert.Equal("closed", patched["status"].ToString());
            Assert.Equal("renamed", patched["name"].ToString());
            // A form for an order id that does not exist is refused with 400.
            await client.SendAsync("POST", $"api/v1/orders/{Guid.NewGuid()}/orderforms", new { name = "lost" }, HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task PaymentsOfAFormAreCreatedUpdatedListedReadAndPatched()
        {
            var client = TestHost.SignIn(_host.UserApis);
            var order = await client.SendAsync("POST", "api/v1/orders", NewOrder("P-1"));
            var id = order["id"].ToString();
            var formId = order["orderForms"][0]["id"].ToString();
            var payments = $"api/v1/orders/{id}/orderforms/{formId}/payments";

            // The new payment takes its form id from the route. Together with NewOrder's default
            // payment, the form then lists 2.
            var payment = await client.SendAsync("POST", payments, new { amount = 20, paymentMethod = "cash" });
            var paymentId = payment["id"].ToString();
            Assert.Equal(formId, payment["orderFormId"].ToString());

            await client.SendAsync("PUT", $"{payments}/{paymentId}", new { amount = 25, paymentMethod = "cash" });
            Assert.Equal(2, (await client.SendAsync("GET", payments)).AsArray().Count);
            Assert.Equal(25m, (await client.SendAsync("GET", $"{payments}/{paymentId}"))["amount"].GetValue<decimal>());

            // The payment patch route has no orderforms segment. Sending only status leaves the
            // amount of 25 from the PUT.
            await client.SendAsync("PATCH", $"api/v1/orders/{id}/payments/{paymentId}", new { status = "paid" });
            var read = await client.SendAsync("GET", $"{payments}/{paymentId}");
            Assert.Equal("paid", read["status"].ToString());
            Assert.Equal(25m, read["amount"].GetValue<decimal>());
            // Payments for an unknown form are refused with 400.
            await client.SendAsync("POST", $"api/v1/orders/{id}/orderforms/{Guid.NewGuid()}/payments", new { amount = 1 }, HttpStatusCode.BadRequest);
        }

        [Fact]
        public async Task LineItemsAreCountedByItemIdForAnOrderType()
        {
            var client = TestHost.SignIn(_host.UserApis);
            // C-1 and C-2 are sales and C-3 is a return, and each holds one sku-1 line item of
            // quantity 2.
            await client.SendAsync("POST", "api/v1/orders/many", new[] { NewOrder("C-1"), NewOrder("C-2"), NewOrder("C-3", "return") });

            var counts = await client.SendAsync("POST", "api/v1/orders/sale/lineitems/count-by-item-id", new[] { "sku-1", "sku-9" });

            // sku-1 counts 2 because the return is left out and items are counted rather than
            // quantities summed, which would give 4. sku-9, found nowhere, gets no entry at all
            // instead of a zero.
            var count = Assert.Single(counts.AsArray());
            Assert.Equal("sku-1", count["itemId"].ToString());
            Assert.Equal(2, count["count"].GetValue<int>());
        }
    }
}
