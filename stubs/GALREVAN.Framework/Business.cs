// Stand-in for the maker's framework (GALREVAN.Framework.Business): one page of query results.
namespace GALREVAN.Framework.Business
{
    public class Pagination<T>
    {
        public IEnumerable<T> Content { get; set; }

        public int TotalRecords { get; set; }

        public int CurrentPage { get; set; }

        public int PageSize { get; set; }
    }
}
