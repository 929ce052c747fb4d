// Stand-in for the maker's framework (GALREVAN.Framework.Entities): the paging base of query models.
namespace GALREVAN.Framework.Entities
{
    public class BaseQueryModel
    {
        public int CurrentPage { get; set; } = 1;

        public int PageSize { get; set; } = 20;

        public string Sort { get; set; }

        public Guid? ApplicationId { get; set; }
    }
}
