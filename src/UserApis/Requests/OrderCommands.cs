/*
 * MediatR commands for saving orders, forms and payments and for setting the IsSync flag, with one
 * handler class that serves them all. Each save command inherits the model it saves. The handler
 * maps it onto a plain model with the framework's null-skipping mapper and hands it to
 * IOrderService with the application id and the acting user. The IsSync commands pass their ids
 * and flag straight to the service.
 */
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Models;
using MediatR;

namespace GALREVAN.OrderService.UserApis.Requests
{
    public class OrderSaveCommand : OrderGroup, IRequest<OrderGroup>
    {
        public RequestUser Actor { get; set; }
    }

    public class OrderUpdateIsSyncCommand : IRequest<OrderGroup>
    {
        public Guid Id { get; set; }

        public Guid ApplicationId { get; set; }

        public RequestUser Actor { get; set; }

        public bool IsSync { get; set; }
    }

    public class OrdersUpdateIsSyncCommand : IRequest<List<OrderGroup>>
    {
        public List<Guid> Ids { get; set; } = new List<Guid>();

        public Guid ApplicationId { get; set; }

        public RequestUser Actor { get; set; }

        public bool IsSync { get; set; }
    }

    public class OrderFormSaveCommand : OrderForm, IRequest<OrderForm>
    {
        public RequestUser Actor { get; set; }

        /// <summary>
        /// When it is not Guid.Empty, this value replaces the Id that the mapping copied from the
        /// body, so this field rather than the inherited Id picks the form to save.
        /// </summary>
        public Guid OrderFormId { get; set; }
    }

    public class OrderPaymentSaveCommand : OrderPayment, IRequest<OrderPayment>
    {
        public RequestUser Actor { get; set; }

        /// <summary>
        /// Plays the same role for payments as OrderFormId does for forms.
        /// </summary>
        public Guid PaymentId { get; set; }
    }

    public class OrderCommandHandler : IRequestHandler<OrderSaveCommand, OrderGroup>,
        IRequestHandler<OrderUpdateIsSyncCommand, OrderGroup>,
        IRequestHandler<OrdersUpdateIsSyncCommand, List<OrderGroup>>,
        IRequestHandler<OrderFormSaveCommand, OrderForm>,
        IRequestHandler<OrderPaymentSaveCommand, OrderPayment>
    {
        private readonly IOrderService _orderService;

        public OrderCommandHandler(IOrderService orderService)
        {
            _orderService = orderService;
        }

        public async Task<OrderGroup> Handle(OrderSaveCommand request, CancellationToken cancellationToken)
        {
            // Members left null in the command are not copied, so the new OrderGroup keeps its own
            // defaults for them.
            var order = AutoMapperUtils.GetIgnoreNullMapper<OrderSaveCommand, OrderGroup>().Map<OrderGroup>(request);
            // The service saves a list, so the single order is wrapped and the first returned
            // entry is the answer.
            var orders = await _orderService.SaveOrderDetailAsync(request.ApplicationId, new List<OrderGroup> { order }, request.Actor);
            return orders[0];
        }

        public async Task<OrderGroup> Handle(OrderUpdateIsSyncCommand request, CancellationToken cancellationToken)
        {
            var orders = await _orderService.UpdateIsSyncAsync(request.ApplicationId, new[] { request.Id }, request.IsSync, request.Actor);
            // An empty result, as for an id the service does not find, becomes an exception with
            // the message key orderNotFound.
            return orders.FirstOrDefault() ?? throw new Exception("orderNotFound");
        }

        public Task<List<OrderGroup>> Handle(OrdersUpdateIsSyncCommand request, CancellationToken cancellationToken)
        {
            return _orderService.UpdateIsSyncAsync(request.ApplicationId, request.Ids, request.IsSync, request.Actor);
        }

        public Task<OrderForm> Handle(OrderFormSaveCommand request, CancellationToken cancellationToken)
        {
            var form = AutoMapperUtils.GetIgnoreNullMapper<OrderFormSaveCommand, OrderForm>().Map<OrderForm>(request);
            form.Id = request.OrderFormId == Guid.Empty ? form.Id : request.OrderFormId;
            return _orderService.SaveOrderFormAsync(request.ApplicationId, form, request.Actor);
        }

        public Task<OrderPayment> Handle(OrderPaymentSaveCommand request, CancellationToken cancellationToken)
        {
            var payment = AutoMapperUtils.GetIgnoreNullMapper<OrderPaymentSaveCommand, OrderPayment>().Map<OrderPayment>(request);
            payment.Id = request.PaymentId == Guid.Empty ? payment.Id : request.PaymentId;
            return _orderService.SaveOrderPaymentAsync(request.ApplicationId, payment, request.Actor);
        }
    }
}
