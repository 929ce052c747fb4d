// Stand-in for the maker's framework (GALREVAN.Framework.ApiUtils.Responses): the envelopes the actions answer in.
using GALREVAN.Framework.Business;

namespace GALREVAN.Framework.ApiUtils.Responses
{
    public class ResponseObject<T>
    {
        public ResponseObject(T data, string message = "Success", int code = 200)
        {
            Data = data;
            Message = message;
            Code = code;
        }

        public int Code { get; set; }

        public string Message { get; set; }

        public T Data { get; set; }
    }

    public class ResponseList<T> : ResponseObject<IEnumerable<T>>
    {
        public ResponseList(IEnumerable<T> data) : base(data)
        {
        }
    }

    public class ResponsePagination<T> : ResponseObject<Pagination<T>>
    {
        public ResponsePagination(Pagination<T> data) : base(data)
        {
        }
    }
}
