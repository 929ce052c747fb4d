/*
 * Exposes HTTP endpoints for listing and partially updating order line items, handing every
 * operation to the injected line item service. Each action does its work inside the base class's
 * ExecuteFunction, which supplies the requesting user and an optional application id, and the
 * action picks the effective application id from these. The GET list builds a query model from a
 * JSON filter string plus query parameters. The POST filter takes the model straight from the
 * body. Both PATCH actions funnel into one batch patch call.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.OrderService.UserApis.Controllers;
using Newtonsoft.Json;

namespace GALREVAN.OrderService.UserApis
{
    /// <summary>
    /// Each action is reachable at two paths, for example v1.0/lineitems and api/v1.0/lineitems.
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/lineitems")]
    [Route("api/v{api-version:apiVersion}/lineitems")]
    [ApiController]
    public class LineItemController : ApiControllerBase
    {

        /// <summary>
        /// Set once in the constructor and used for all reads and patches.
        /// </summary>
        private readonly IOrderLineItemService _orderLineItemService;

        /// <summary>
        /// The request helper and logger go to the base controller; only the line item service is
        /// kept here.
        /// </summary>
        public LineItemController(IOrderLineItemService orderLineItemService, IHttpRequestHelper httpRequestHelper, ILogger<OrderController> logger) : base(httpRequestHelper, logger)
        {
            _orderLineItemService = orderLineItemService;
        }

        /// <summary>
        /// Danh sách các item
        /// </summary>
        /// <remarks>
        /// Body
        /// {}
        /// </remarks>
        /// <param name="page">pageIndex (default = 1)</param>
        /// <param name="size">pageSize (default = 20)</param>
        /// <param name="sort">sortField (default = '')</param>
        /// <param name="filter">JSON query model (default = '{ }')</param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(ResponsePagination<ILineItem>), 200)]
        public virtual async Task<IActionResult> GetAll(
            [FromQuery] Guid? parentAppId,
            [FromQuery] OrderStatusEnum? orderStatusObj,
            [FromQuery] Guid? orderId,
            [FromQuery] Guid? orderFormId,
            [FromQuery] Guid? origLineItemId,
            [FromQuery] int page = 1,
            [FromQuery] int size = 20,
            [FromQuery] string sort = "",
            [FromQuery] string filter = "{ }"
        )
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                // The id supplied by ExecuteFunction wins over the user's own, and parentAppId
                // overrides both; for example appId null, user app A and parentAppId P gives P.
                var applicationId = appId ?? user.ApplicationId;
                if (parentAppId.HasValue)
                {
                    applicationId = parentAppId.Value;
                }

                // The default "{ }" yields an empty model, and a JSON null literal yields null,
                // which is replaced by a fresh model; malformed JSON makes the deserializer throw.
                var queryModel = JsonConvert.DeserializeObject<OrderLineItemQueryModel>(filter) ?? new OrderLineItemQueryModel();
                // Paging and sort from the query string always overwrite any values the filter
                // JSON carried, so page=2 in the URL beats a currentPage in the filter.
                queryModel.Sort = sort;
                queryModel.PageSize = size;
                queryModel.CurrentPage = page;
                queryModel.ApplicationId = applicationId;
                // These optional filters overwrite the JSON values only when supplied; an omitted
                // parameter leaves whatever the filter set.
                if (orderStatusObj.HasValue) queryModel.OrderStatusObj = orderStatusObj;
                if (orderId != null) queryModel.OrderId = orderId;
                if (orderFormId != null) queryModel.OrderFormId = orderFormId;
                if (origLineItemId != null) queryModel.OrigLineItemId = origLineItemId;

                // The resolved application id travels both on the model and as a separate
                // argument.
                var result = await _orderLineItemService.GetAllAsync(applicationId, queryModel);
                return result;
            });

        }

        /// <summary>
        /// Danh sách các item
        /// </summary>
        /// <remarks>
        /// Body
        /// {}
        /// </remarks>
        /// <param name="queryModel">pageIndex (default = 1)</param>
        /// <returns></returns>
        [HttpPost("filter")]
        [ProducesResponseType(typeof(ResponsePagination<ILineItem>), 200)]
        public virtual async Task<IActionResult> GetAllFilter(
            [FromBody] OrderLineItemQueryModel queryModel)
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                // Unlike GetAll, the body model is passed unchanged, and the resolved id travels
                // only as the argument.
                var applicationId = appId ?? user.ApplicationId;
                var result = await _orderLineItemService.GetAllAsync(applicationId, queryModel);
                return result;
            });

        }


        /// <summary>
        /// Câp nhật một phần thông tin của Item
        /// </summary>
        /// <remarks>
        /// Body
        /// {
        ///     "id": "7fe74394-924d-4fd9-ac9e-668c9876caed",
        ///     "workflowStatus": "Processing",
        ///     "workflowStatusDescription": "Đang xử lý",
        ///     "activedAt": null
        /// }
        /// </remarks>
        /// <returns></returns>
        [Obsolete("Using BaseOrder instead.")]
        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> UpdatePatch(Guid id, [FromBody] OrderLineItemPatchUpdateModel request)
        {
            return await ExecuteFunction(async (RequestUser actor, Guid? applicationId) =>
            {
                var appId = applicationId ?? actor.ApplicationId;
                // Existence is checked first so a missing id fails with the "orderNotFound"
                // exception before any patch runs.
                var entity = await _orderLineItemService.FindAsync(appId, id);
                if (entity == null)
                {
                    throw new Exception("orderNotFound");
                }

                // The route id replaces any id in the body, so the patch always targets the item
                // named in the URL; the one-element array lets the batch patch method serve a
                // single item.
                request.Id = id;
                var result = await _orderLineItemService.PatchUpdateAsync(appId, new[] { request }, actor.UserId);
                return result;
            });
        }

        /// <summary>
        /// Câp nhật một phần thông tin của Item
        /// </summary>
        /// <remarks>
        /// Body
        /// {
        ///     "id": "7fe74394-924d-4fd9-ac9e-668c9876caed",
        ///     "workflowStatus": "Processing",
        ///     "workflowStatusDescription": "Đang xử lý",
        ///     "activedAt": null
        /// }
        /// </remarks>
        /// <returns></returns>
        [Obsolete("Using BaseOrder instead.")]
        [HttpPatch("many")]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> UpdatePatchMany([FromBody] List<OrderLineItemPatchUpdateModel> request)
        {
            return await ExecuteFunction(async (RequestUser actor, Guid? applicationId) =>
            {
                // No lookup happens here; each entry's target comes from the Id in its own body
                // item.
                var appId = applicationId ?? actor.ApplicationId;
                var result = await _orderLineItemService.PatchUpdateAsync(appId, request, actor.UserId);
                return result;
            });
        }
    }
}
