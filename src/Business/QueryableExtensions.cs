/*
 * Adds sorting by a property named in text, and 1-based paging, to any EF Core query.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public static class QueryableExtensions
    {
        /// <summary>
        /// Sorts by the model's Sort ("field", or "-field" for descending) and reads its page.
        /// </summary>
        public static async Task<Pagination<T>> ToPaginationAsync<T>(this IQueryable<T> query, BaseQueryModel model)
        {
            if (!string.IsNullOrWhiteSpace(model.Sort))
            {
                // "-createdOnDate" becomes CreatedOnDate sorted descending, and "+name" becomes
                // Name sorted ascending. The first letter is raised to match the PascalCase
                // property names.
                var field = model.Sort.Trim().TrimStart('-', '+');
                field = char.ToUpperInvariant(field[0]) + field.Substring(1);
                query = model.Sort.Trim().StartsWith("-")
                    ? query.OrderByDescending(x => EF.Property<object>(x, field))
                    : query.OrderBy(x => EF.Property<object>(x, field));
            }

            // The total counts every filtered row before paging. CurrentPage 3 with PageSize 20
            // skips 40 rows and takes the next 20.
            return new Pagination<T>
            {
                TotalRecords = await query.CountAsync(),
                Content = await query.Skip((model.CurrentPage - 1) * model.PageSize).Take(model.PageSize).ToListAsync(),
                CurrentPage = model.CurrentPage,
                PageSize = model.PageSize
            };
        }
    }
}
