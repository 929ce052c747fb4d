/*
 * Looks up one order of an application, by id or by order number, through IOrderService. It
 * returns the order as an OrderDto, or null when no order matches.
 */
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Models;
using MediatR;

namespace GALREVAN.OrderService.Domain.Queries
{
    public class GetOrderQuery : IRequest<OrderDto>
    {
        public Guid ApplicationId { get; set; }

        public RequestUser Actor { get; set; }

        public Guid? OrderId { get; set; }

        public string OrderNumber { get; set; }
    }

    public class GetOrderQueryHandler : IRequestHandler<GetOrderQuery, OrderDto>
    {
        private readonly IOrderService _orderService;

        public GetOrderQueryHandler(IOrderService orderService)
        {
            _orderService = orderService;
        }

        public async Task<OrderDto> Handle(GetOrderQuery request, CancellationToken cancellationToken)
        {
            // OrderId wins when both are set; OrderNumber is used only when OrderId is null.
            var order = request.OrderId.HasValue
                ? await _orderService.FindAsync(request.ApplicationId, request.OrderId.Value)
                : await _orderService.FindByOrderNumberAsync(request.ApplicationId, request.OrderNumber);
            // Mapping into the OrderDto subclass gives callers the query's own result type rather
            // than the service's OrderGroup.
            return order == null ? null : AutoMapperUtils.GetIgnoreNullMapper<OrderGroup, OrderDto>().Map<OrderDto>(order);
        }
    }
}
