// Stand-in for the maker's framework (GALREVAN.Framework.ApiUtils.Utils). There is no sign-in service here:
// HttpRequestHelper reads the user from the X-User-Id and X-User-Application-Id headers, and the
// application an action works on, when the request names one, from X-Application-Id.
using AutoMapper;
using GALREVAN.Framework.Common;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public interface IHttpRequestHelper
    {
        RequestUser GetRequestUser(HttpRequest request);

        Guid? GetApplicationId(HttpRequest request);
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
        public RequestUser GetRequestUser(HttpRequest request)
        {
            var userId = ReadGuid(request, "X-User-Id");
            var applicationId = ReadGuid(request, "X-User-Application-Id");
            if (userId == null || applicationId == null)
            {
                return null;
            }

            return new RequestUser { UserId = userId.Value, ApplicationId = applicationId.Value };
        }

        public Guid? GetApplicationId(HttpRequest request)
        {
            return ReadGuid(request, "X-Application-Id");
        }

        private static Guid? ReadGuid(HttpRequest request, string header)
        {
            return Guid.TryParse(request.Headers[header], out var value) && value != Guid.Empty ? value : null;
        }
    }

    public static class AutoMapperUtils
    {
        /// <summary>
        /// A mapper that copies only the source members that are not null.
        /// </summary>
        public static IMapper GetIgnoreNullMapper<TSource, TDestination>()
        {
            var configuration = new MapperConfiguration(cfg => cfg.CreateMap<TSource, TDestination>()
                .ForAllMembers(options =>
                {
                    var property = typeof(TSource).GetProperty(options.DestinationMember.Name);
                    options.PreCondition((TSource source) => property?.GetValue(source) != null);
                }));
            return configuration.CreateMapper();
        }
    }
}
