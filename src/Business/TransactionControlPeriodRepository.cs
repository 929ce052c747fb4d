/*
 * Stores and queries transaction control periods through the EF Core context, always scoped to one
 * application id. Saving inserts or updates depending on whether the id is found in that
 * application. Status patches and deletes both load their targets in one query through
 * FindManyAsync and then commit once with SaveChangesAsync.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public interface ITransactionControlPeriodRepository
    {
        Task<Pagination<TransactionControlPeriodEntity>> GetAllAsync(Guid applicationId, TransactionControlPeriodQueryModel queryModel);

        Task<TransactionControlPeriodEntity> FindAsync(Guid applicationId, Guid id);

        Task<TransactionControlPeriodEntity> SaveAsync(Guid applicationId, TransactionControlPeriodEntity entity, Guid userId);

        Task<List<TransactionControlPeriodEntity>> PatchUpdateAsync(Guid applicationId, List<TransactionControlPeriodPatchRequestModel> models, Guid userId);

        Task<List<TransactionControlPeriodEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid userId);
    }

    public class TransactionControlPeriodRepository : ITransactionControlPeriodRepository
    {
        private readonly OrderDbContext _context;

        public TransactionControlPeriodRepository(OrderDbContext context)
        {
            _context = context;
        }

        public async Task<Pagination<TransactionControlPeriodEntity>> GetAllAsync(Guid applicationId, TransactionControlPeriodQueryModel queryModel)
        {
            var query = _context.TransactionControlPeriods.Where(p => p.ApplicationId == applicationId);
            // With the ToDate filter, this keeps only periods lying wholly inside the requested
            // range. A period that starts before FromDate or ends after ToDate is dropped.
            if (queryModel.FromDate.HasValue) query = query.Where(p => p.FromDate >= queryModel.FromDate);
            if (queryModel.ToDate.HasValue) query = query.Where(p => p.ToDate <= queryModel.ToDate);
            // Matches the whole calendar day of the given value because its time part is cut off.
            // A value at 15:30 selects rows created from that day's midnight up to, but not
            // including, the next one.
            if (queryModel.CreatedOnDate.HasValue) query = query.Where(p => p.CreatedOnDate >= queryModel.CreatedOnDate.Value.Date && p.CreatedOnDate < queryModel.CreatedOnDate.Value.Date.AddDays(1));
            if (queryModel.StatusEnumObj.HasValue) query = query.Where(p => p.StatusEnumObj == queryModel.StatusEnumObj);
            if (!string.IsNullOrEmpty(queryModel.Type)) query = query.Where(p => p.Type == queryModel.Type);
            return await query.ToPaginationAsync(queryModel);
        }

        public Task<TransactionControlPeriodEntity> FindAsync(Guid applicationId, Guid id)
        {
            return _context.TransactionControlPeriods.FirstOrDefaultAsync(p => p.ApplicationId == applicationId && p.Id == id);
        }

        public async Task<TransactionControlPeriodEntity> SaveAsync(Guid applicationId, TransactionControlPeriodEntity entity, Guid userId)
        {
            // An entity whose Id is Guid.Empty, unknown or in another application is not found
            // here, so it takes the insert branch.
            var period = await FindAsync(applicationId, entity.Id);
            if (period == null)
            {
                entity.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
                entity.ApplicationId = applicationId;
                entity.CreatedOnDate = DateTime.UtcNow;
                entity.CreatedByUserId = userId;
                _context.Add(entity);
                period = entity;
            }
            else
            {
                // Only these four fields are copied on update. Status, application and creation
                // fields stay as stored, so status changes go through PatchUpdateAsync.
                period.Name = entity.Name;
                period.FromDate = entity.FromDate;
                period.ToDate = entity.ToDate;
                period.Type = entity.Type;
                period.LastModifiedOnDate = DateTime.UtcNow;
                period.LastModifiedByUserId = userId;
            }

            await _context.SaveChangesAsync();
            return period;
        }

        public async Task<List<TransactionControlPeriodEntity>> PatchUpdateAsync(Guid applicationId, List<TransactionControlPeriodPatchRequestModel> models, Guid userId)
        {
            var periods = await FindManyAsync(applicationId, models.Select(m => m.Id));
            foreach (var period in periods)
            {
                // When an Id appears more than once, the last model wins: sending the same Id with
                // status X and then Y leaves Y. Ids with no stored period are skipped and are left
                // out of the result.
                period.StatusEnumObj = models.Last(m => m.Id == period.Id).StatusEnumObj;
                period.LastModifiedOnDate = DateTime.UtcNow;
                period.LastModifiedByUserId = userId;
            }

            await _context.SaveChangesAsync();
            return periods;
        }

        public async Task<List<TransactionControlPeriodEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid userId)
        {
            // Unknown ids are skipped silently, and the returned list holds only the periods
            // actually removed. An empty list still reaches SaveChangesAsync.
            var periods = await FindManyAsync(applicationId, ids);
            _context.RemoveRange(periods);
            await _context.SaveChangesAsync();
            return periods;
        }

        private Task<List<TransactionControlPeriodEntity>> FindManyAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Copying to a list enumerates the ids once and gives EF Core a collection whose
            // Contains becomes an IN clause. Duplicate ids still return each row once.
            var list = ids.ToList();
            return _context.TransactionControlPeriods.Where(p => p.ApplicationId == applicationId && list.Contains(p.Id)).ToListAsync();
        }
    }
}
