/*
 * ASP.NET Core controller for orders and their order forms, payments and line-item counts. Every
 * action hands its work to the base class's ExecuteFunction, which calls the lambda with the
 * requesting user and an optional application id. The lambda then resolves the tenant as that id,
 * or else the user's own ApplicationId. Some actions call IOrderService or IOrderLineItemService
 * directly. Others fill in a command or query object and dispatch it through MediatR. Ids taken
 * from the route and server-side context are written over whatever the request body carried, so
 * clients cannot redirect a write to another order or application.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Domain;
using GALREVAN.OrderService.Domain.Queries;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.OrderService.UserApis.Requests;

namespace GALREVAN.OrderService.UserApis.Controllers
{
    /// <summary>
    /// Both route prefixes, with and without "api/", reach the same actions. Because of
    /// [ApiController], complex parameters without a binding attribute are read from the body, and
    /// invalid models are rejected with a 400 before the action runs.
    /// </summary>
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/orders")]
    [Route("api/v{api-version:apiVersion}/orders")]
    [ApiController]
    public class OrderController : ApiControllerBase
    {
        /// <summary>
        /// Handles direct reads, bulk saves, patches and deletes of orders; used by most
        /// non-MediatR actions.
        /// </summary>
        private readonly IOrderService _orderService;
        /// <summary>
        /// Used only by the line-item count endpoint.
        /// </summary>
        private readonly IOrderLineItemService _orderLineItemService;
        /// <summary>
        /// Dispatches the query and command objects (GetOrderQuery, the save commands and the
        /// IsSync commands) to their handlers.
        /// </summary>
        private readonly IMediator _mediator;
        /// <summary>
        /// The request helper and logger are passed to ApiControllerBase, which ExecuteFunction
        /// relies on; this class keeps only the three services.
        /// </summary>
        public OrderController(IOrderService orderService, IOrderLineItemService orderLineItemService, IMediator mediator, IHttpRequestHelper httpRequestHelper, ILogger<OrderController> logger)
            : base(httpRequestHelper, logger)
        {
            _orderService = orderService;
            _orderLineItemService = orderLineItemService;
            _mediator = mediator;
        }

        /// <summary>
        /// Get a list of orders.
        /// </summary>
        /// <response code="200">Returns the requested Orders</response>
        [HttpGet]
        [ProducesResponseType(typeof(ResponsePagination<OrderGroup>), 200)]
        public virtual async Task<IActionResult> GetAllAsync([FromQuery] string type, [FromQuery] Guid? parentAppId, [FromQuery] OrderStatusEnum? statusEnumObj, [FromQuery] bool? isSync, [FromQuery] List<string> workflowState
            , [FromQuery] bool getFullOrderInfo, [FromQuery] int page = 1, [FromQuery] int size = 20, [FromQuery] string sort = "", [FromQuery] string filter = "{ }")
        {
            // Lists orders by combining a JSON filter string with separate query parameters; the
            // explicit parameters win over matching fields in the filter.
            return await ExecuteFunction(
                          async (RequestUser user, Guid? appId) =>
                          {
                              // Resolution order for the tenant: parentAppId if supplied, else the
                              // id given by ExecuteFunction, else the user's own. For example,
                              // with appId null and parentAppId X, the query runs against X.
                              var applicationId = appId ?? user.ApplicationId;
                              if (parentAppId.HasValue)
                              {
                                  applicationId = parentAppId.Value;
                              }

                              // The default filter "{ }" gives an empty model. A literal "null"
                              // makes Newtonsoft return null, so the fallback creates a fresh
                              // model and the later assignments never hit a null reference.
                              var queryModel = JsonConvert.DeserializeObject<BaseOrderQueryModel>(filter) ?? new BaseOrderQueryModel();
                              // These five assignments always run, so Type, Sort, page size, page
                              // and application id in the filter JSON are always replaced. With no
                              // query values given, that means page 1, size 20 and an empty sort.
                              queryModel.Type = type;
                              queryModel.Sort = sort;
                              queryModel.PageSize = size;
                              queryModel.CurrentPage = page;
                              queryModel.ApplicationId = applicationId;
                              // Only a non-empty list replaces the filter's WorkflowStates.
                              // Repeated parameters such as ?workflowState=a&workflowState=b bind
                              // as [a, b]; with none given, any states in the filter JSON are
                              // kept.
                              if (workflowState != null && workflowState.Count > 0)
                              {
                                  queryModel.WorkflowStates = workflowState;
                              }
                              // As with workflow states, a filter-supplied IsSync survives unless
                              // the query string gives one.
                              if (isSync != null)
                              {
                                  queryModel.IsSync = isSync;
                              }
                              // A status in the query string takes precedence; otherwise the
                              // filter's StatusEnumObj is left as deserialized.
                              if (statusEnumObj != null)
                              {
                                  queryModel.StatusEnumObj = statusEnumObj;
                              }

                              // The resolved application id goes to the service both as an
                              // argument and inside the query model.
                              var response = await _orderService.GetAllAsync(applicationId, queryModel);
                              return response;
                          });
        }

        /// <summary>
        /// POST form of the list query: the body model is used exactly as sent, with no parentAppId
        /// override and no default paging applied here, and the resolved tenant is passed alongside
        /// it.
        /// </summary>
        [HttpPost("filter")]
        [ProducesResponseType(typeof(ResponsePagination<OrderGroup>), 200)]
        public virtual async Task<IActionResult> GetAllFilterAsync([FromBody] BaseOrderQueryModel queryModel)
        {
            return await ExecuteFunction(
                          async (RequestUser user, Guid? appId) =>
                          {
                              var applicationId = appId ?? user.ApplicationId;

                              var response = await _orderService.GetAllAsync(applicationId, queryModel);
                              return response;
                          });
        }

        /// <summary>
        /// Get order detail.
        /// </summary>
        /// <response code="200">Returns the requested Order</response>
        [HttpGet("{orderId}")]
        [ProducesResponseType(typeof(ResponseObject<OrderDto>), 200)]
        public virtual async Task<IActionResult> GetByIdAsync(Guid orderId)
        {
            // Loads one order by id through MediatR; the query carries the actor along with the
            // tenant.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? appId) =>
                          {
                              var applicationId = appId ?? actor.ApplicationId;
                              // Only OrderId is set. The by-number action below sends the same
                              // query type with OrderNumber instead, so one handler serves both
                              // lookups.
                              var command = new GetOrderQuery
                              {
                                  ApplicationId = applicationId,
                                  Actor = actor,
                                  OrderId = orderId
                              };
                              var order = await _mediator.Send(command);
                              return order;
                          });
        }

        [HttpGet("by-ordernumber/{orderNumber}")]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> GetByOrderNumberAsync(string orderNumber)
        {
            // Same lookup as GetByIdAsync but keyed by order number taken from the route.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? appId) =>
                          {
                              var applicationId = appId ?? actor.ApplicationId;
                              var command = new GetOrderQuery
                              {
                                  ApplicationId = applicationId,
                                  Actor = actor,
                                  OrderNumber = orderNumber
                              };
                              var order = await _mediator.Send(command);
                              return order;
                          });
        }

        /// <summary>
        /// Create new Order.
        /// </summary>
        /// <response code="200">Returns the new create order</response>
        [HttpPost]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 400)]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> CreateOrder(OrderSaveCommand command, CancellationToken cancellationToken)
        {
            // Creates an order through MediatR. The command is bound from the body, and the
            // request's cancellation token is passed on to the handler.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              // Tenant and actor are set on the server side, replacing any values
                              // the client put in the body.
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;
                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Insert orders.
        /// </summary>
        /// <response code="200">Returns the new create orders</response>
        [HttpPost("many")]
        [ProducesResponseType(typeof(ResponseList<OrderGroup>), 200)]
        public virtual async Task<IActionResult> CreateOrders([FromBody] List<OrderGroup> models)
        {
            // Bulk insert skips MediatR and goes straight to the service, passing the whole list
            // with the resolved tenant and actor.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              var appId = applicationId ?? actor.ApplicationId;
                              var orders = await _orderService.SaveOrderDetailAsync(appId, models, actor);
                              return orders;
                          });
        }

        /// <summary>
        /// Update existing Order.
        /// </summary>
        /// <response code="200">Returns the update order</response>
        [HttpPut("{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 400)]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> UpdateOrder(Guid id, [FromBody] OrderSaveCommand command, CancellationToken cancellationToken)
        {
            // Full update of an order. The route id wins over any id in the body, and the stored
            // order's creation channel is kept.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              // appId is used for the lookup; the command gets the same value
                              // computed again from the same inputs.
                              var appId = applicationId ?? actor.ApplicationId;
                              command.Id = id;
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;

                              // The lookup has to run before Send so the channel copied below is
                              // the stored value before this update.
                              var order = await _orderService.FindAsync(appId, id);
                              // If no order is found, the body's CreatedChannel stays as sent and
                              // the command is still dispatched; what happens next is up to the
                              // handler.
                              if (order != null)
                              {
                                  // Copying the stored channel means a client cannot change where
                                  // an order was originally created through this endpoint.
                                  command.CreatedChannel = order.CreatedChannel;
                              }

                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Sets the IsSync state of one order. The order id comes from the route, and tenant and
        /// actor are set as in the other commands.
        /// </summary>
        [HttpPut("{id}/issync")]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 400)]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> UpdateOrderIsSync(Guid id, [FromBody] OrderUpdateIsSyncCommand command, CancellationToken cancellationToken)
        {
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              command.Id = id;
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;

                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Bulk IsSync update. It is an overload of the single-order action, told apart by its
        /// route. No route id is applied, so the order ids come only from the body.
        /// </summary>
        [HttpPut("issync/many")]
        [ProducesResponseType(typeof(ResponseList<OrderGroup>), 400)]
        [ProducesResponseType(typeof(ResponseList<OrderGroup>), 200)]
        public virtual async Task<IActionResult> UpdateOrderIsSync([FromBody] OrdersUpdateIsSyncCommand command, CancellationToken cancellationToken)
        {
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;
                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Patch update Order.
        /// </summary>
        /// <response code="200">Returns the update order</response>
        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> PatchUpdateOrder(Guid id, [FromBody] OrderPatchRequestModel model)
        {
            // Partial update through the service. The route id is written into the model, and the
            // tenant is passed as a separate argument rather than set on the model.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              var appId = applicationId ?? actor.ApplicationId;
                              model.Id = id;
                              var order = await _orderService.PatchUpdateAsync(appId, model, actor);
                              return order;
                          });
        }

        /// <summary>
        /// Delete Order.
        /// </summary>
        /// <response code="200">Returns the deleted order</response>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderGroup>), 200)]
        public virtual async Task<IActionResult> Delete(Guid id)
        {
            // Deletes by route id within the resolved tenant; the service receives the actor and
            // its result is returned as the response.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              var appId = applicationId ?? actor.ApplicationId;
                              var deletedOrder = await _orderService.DeleteAsync(appId, id, actor);
                              return deletedOrder;
                          });
        }

        /// <summary>
        /// Lists the payments of one order form, scoped by tenant, order id and form id, all from
        /// the route.
        /// </summary>
        [HttpGet("{orderId}/orderforms/{orderFormId}/payments")]
        [ProducesResponseType(typeof(ResponseList<OrderPayment>), 200)]
        public virtual async Task<IActionResult> GetAllOrderPaymentsByOrderAsync([FromRoute] Guid orderId, [FromRoute] Guid orderFormId)
        {
            return await ExecuteFunction(
                          async (RequestUser user, Guid? appId) =>
                          {
                              var applicationId = appId ?? user.ApplicationId;

                              var result = await _orderService.GetOrderPaymentsAsync(applicationId, orderId, orderFormId);
                              return result;
                          });
        }

        /// <summary>
        /// Fetches a single payment; all three route ids plus the tenant go to the service.
        /// </summary>
        [HttpGet("{orderId}/orderforms/{orderFormId}/payments/{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderPayment>), 200)]
        public virtual async Task<IActionResult> GetOrderPaymentsByOrderAsync([FromRoute] Guid orderId, [FromRoute] Guid orderFormId, [FromRoute] Guid id)
        {
            return await ExecuteFunction(
                          async (RequestUser user, Guid? appId) =>
                          {
                              var applicationId = appId ?? user.ApplicationId;
                              var payment = await _orderService.FindOrderPaymentAsync(applicationId, orderId, orderFormId, id);
                              return payment;
                          });
        }

        /// <summary>
        /// Creates an order form under the order named in the route, overwriting any OrderId in the
        /// body.
        /// </summary>
        [HttpPost("{orderId}/orderforms")]
        [ProducesResponseType(typeof(ResponseObject<OrderForm>), 400)]
        [ProducesResponseType(typeof(ResponseObject<OrderForm>), 200)]
        public virtual async Task<IActionResult> CreateOrderFormByOrder([FromRoute] Guid orderId, OrderFormSaveCommand command, CancellationToken cancellationToken)
        {
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;
                              command.OrderId = orderId;
                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Creates a payment under a specific order and order form. Both parent ids come from the
        /// route and overwrite the body's.
        /// </summary>
        [HttpPost("{orderId}/orderforms/{orderFormId}/payments")]
        [ProducesResponseType(typeof(ResponseObject<OrderPayment>), 200)]
        public virtual async Task<IActionResult> CreateOrderPaymentByOrder([FromRoute] Guid orderId, [FromRoute] Guid orderFormId, OrderPaymentSaveCommand command, CancellationToken cancellationToken)
        {
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;
                              command.OrderId = orderId;
                              command.OrderFormId = orderFormId;
                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Uses the same command type as form creation; here OrderFormId is also filled from the
        /// route, while the create action leaves it as bound from the body.
        /// </summary>
        [HttpPut("{orderId}/orderforms/{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderForm>), 400)]
        [ProducesResponseType(typeof(ResponseObject<OrderForm>), 200)]
        public virtual async Task<IActionResult> UpdateOrderForm([FromRoute] Guid orderId, [FromRoute] Guid id, OrderFormSaveCommand command, CancellationToken cancellationToken)
        {
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;
                              command.OrderId = orderId;
                              command.OrderFormId = id;
                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Payment counterpart of UpdateOrderForm: the same command as payment creation, with
        /// PaymentId additionally taken from the route.
        /// </summary>
        [HttpPut("{orderId}/orderforms/{orderFormId}/payments/{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderPayment>), 200)]
        public virtual async Task<IActionResult> UpdateOrderPayment([FromRoute] Guid orderId, [FromRoute] Guid orderFormId, [FromRoute] Guid id, OrderPaymentSaveCommand command, CancellationToken cancellationToken)
        {
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              command.ApplicationId = applicationId ?? actor.ApplicationId;
                              command.Actor = actor;
                              command.OrderId = orderId;
                              command.OrderFormId = orderFormId;
                              command.PaymentId = id;
                              var result = await _mediator.Send(command, cancellationToken);
                              return result;
                          });
        }

        /// <summary>
        /// Patch update Order Form.
        /// </summary>
        /// <response code="200">Returns the update order form</response>
        [HttpPatch("{orderId}/orderforms/{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderForm>), 200)]
        public virtual async Task<IActionResult> PatchUpdateOrderFormByOrder(Guid orderId, Guid id, [FromBody] OrderFormPatchUpdateModel model)
        {
            // The service's form patch takes a collection, so the single model is wrapped in a
            // one-element array after its OrderFormId is set from the route.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              var appId = applicationId ?? actor.ApplicationId;
                              model.OrderFormId = id;
                              var order = await _orderService.PatchUpdateOrderFormAsync(appId, orderId, new[] { model }, actor);
                              return order;
                          });
        }

        /// <summary>
        /// Patch update Order Payment.
        /// </summary>
        /// <response code="200">Returns the update order payment</response>
        [HttpPatch("{orderId}/payments/{id}")]
        [ProducesResponseType(typeof(ResponseObject<OrderPayment>), 200)]
        public virtual async Task<IActionResult> PatchUpdateOrderPaymentByOrder(Guid orderId, Guid id, [FromBody] OrderPaymentPatchUpdateModel model)
        {
            // Unlike the other payment routes, this path has no order form segment. The service is
            // given only the order id and a one-element array whose PaymentId comes from the
            // route.
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              var appId = applicationId ?? actor.ApplicationId;
                              model.PaymentId = id;
                              var order = await _orderService.PatchUpdateOrderPaymentsByOrderAsync(appId, orderId, new[] { model }, actor);
                              return order;
                          });
        }

        /// <summary>
        /// Counts line items per item id for the order type named in the route. The body is a JSON
        /// array of item id strings, and the result is a list of per-id counts scoped to the
        /// resolved tenant.
        /// </summary>
        [HttpPost("{orderType}/lineitems/count-by-item-id")]
        [ProducesResponseType(typeof(ResponseList<LineItemCountByItemIdModel>), 200)]
        public async Task<IActionResult> CountByObjectIdAsync([FromRoute] string orderType, [FromBody] List<string> itemIds)
        {
            return await ExecuteFunction(
                          async (RequestUser actor, Guid? applicationId) =>
                          {
                              var appId = applicationId ?? actor.ApplicationId;

                              var result = await _orderLineItemService.CountByItemIdAsync(appId, orderType, itemIds);
                              return result;
                          });
        }
    }
}
