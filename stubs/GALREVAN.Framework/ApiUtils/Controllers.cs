// Stand-in for the maker's framework (GALREVAN.Framework.ApiUtils.Controllers): the base of the API controllers.
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace GALREVAN.Framework.ApiUtils.Controllers
{
    public abstract class ApiControllerBase : ControllerBase
    {
        private readonly IHttpRequestHelper _httpRequestHelper;
        private readonly ILogger _logger;

        protected ApiControllerBase(IHttpRequestHelper httpRequestHelper, ILogger logger)
        {
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        /// <summary>
        /// Runs the action for the request's user: 401 without a user, 400 with the message of an exception,
        /// else a file as it is, or the result in the envelope that fits it.
        /// </summary>
        protected async Task<IActionResult> ExecuteFunction<T>(Func<RequestUser, Guid?, Task<T>> function)
        {
            var user = _httpRequestHelper.GetRequestUser(Request);
            if (user == null)
            {
                return Unauthorized(new ResponseObject<object>(null, "Unauthorized", 401));
            }

            try
            {
                var result = await function(user, _httpRequestHelper.GetApplicationId(Request));
                if (result is IActionResult actionResult)
                {
                    return actionResult;
                }

                return Ok(Envelope(result));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
                return BadRequest(new ResponseObject<object>(null, ex.Message, 400));
            }
        }

        private static object Envelope(object result)
        {
            var pageOf = ItemType(result?.GetType(), typeof(Pagination<>));
            if (pageOf != null)
            {
                return Activator.CreateInstance(typeof(ResponsePagination<>).MakeGenericType(pageOf), result);
            }

            var listOf = result is string ? null : ItemType(result?.GetType(), typeof(IEnumerable<>));
            if (listOf != null)
            {
                return Activator.CreateInstance(typeof(ResponseList<>).MakeGenericType(listOf), result);
            }

            return new ResponseObject<object>(result);
        }

        private static Type ItemType(Type type, Type generic)
        {
            return type?.GetInterfaces().Append(type)
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == generic)?.GetGenericArguments()[0];
        }
    }
}
