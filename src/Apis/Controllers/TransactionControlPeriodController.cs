/*
 * Exposes HTTP endpoints for reconciliation periods ("kỳ đối soát"), with create, read, update,
 * patch and delete operations plus file import and export. Each action wraps its work in a lambda
 * passed to ExecuteFunction from ApiControllerBase, which supplies the calling user and an
 * optional application id. The lambda resolves the application id and hands it to the repository
 * or to the import/export service. CRUD and status-patch requests go to
 * ITransactionControlPeriodRepository, while text and Excel file work goes to
 * ITransactionControlImportExport. File endpoints turn the returned MemoryStream into a file
 * response and expose the Content-Disposition header so browser clients can read the file name.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.OrderService.Apis.Models;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using System.IO;

namespace GALREVAN.OrderService.Apis.Controllers
{
    /// <summary>
    /// Two route templates serve the same actions, one under an "api/" prefix and one without it,
    /// and both carry the API version segment.
    /// </summary>
    [ApiVersion("1.0"), Route("v{api-version:apiVersion}/transaction-control-period")]
    [Route("api/v{api-version:apiVersion}/transaction-control-period")]
    [ApiController]
    public class TransactionControlPeriodController : ApiControllerBase
    {
        /// <summary>
        /// Data access for reconciliation periods, used by every CRUD and patch action below.
        /// </summary>
        private readonly ITransactionControlPeriodRepository _transactionControlPeriodRepository;
        /// <summary>
        /// Service that builds, reads and processes the text and Excel files tied to a period, used
        /// only by the file endpoints.
        /// </summary>
        private readonly ITransactionControlImportExport _transactionControlImportExport;
        private readonly IHostEnvironment _hostEnvironment;

        public TransactionControlPeriodController(ITransactionControlPeriodRepository transactionControlPeriodRepository,
            ITransactionControlImportExport transactionControlImportExport,
            IHostEnvironment hostEnvironment,
            IHttpRequestHelper httpRequestHelper,
            ILogger<TransactionControlPeriodController> logger)
            : base(httpRequestHelper, logger)
        {
            _transactionControlPeriodRepository = transactionControlPeriodRepository;
            _transactionControlImportExport = transactionControlImportExport;
            _hostEnvironment = hostEnvironment;
        }

        /// <summary>
        /// Lấy danh sách kì đối soát theo điều kiện lọc
        /// </summary>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="createdOnDate"></param>
        /// <param name="statusEnumObj">null = tất cả</param>
        /// <param name="type">giao dịch, hay hoàn hàng</param>
        /// <param name="page"></param>
        /// <param name="size"></param>
        /// <param name="sort"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpGet]
        [ProducesResponseType(typeof(ResponsePagination<TransactionControlPeriodEntity>), 200)]
        public virtual async Task<IActionResult> GetAllTransactionControlPeriodsAsync([FromQuery] DateTime? fromDate,
            [FromQuery] DateTime? toDate,
            [FromQuery] DateTime? createdOnDate,
            [FromQuery] TransactionControlPeriodStatusEnum? statusEnumObj,
            [FromQuery] string type,
            [FromQuery] int page = 1, [FromQuery] int size = 20,
            [FromQuery] string sort = "", [FromQuery] string filter = "{ }")
        {
            // ExecuteFunction receives a synchronous lambda here and gets back the repository's
            // task without awaiting it.
            return await ExecuteFunction((RequestUser user, Guid? appId) =>
            {
                // Every action resolves the tenant this way: the application id supplied to the
                // lambda wins, and the user's own ApplicationId is used only when that value is
                // null.
                Guid applicationId = appId ?? user.ApplicationId;

                // The filter string defaults to "{ }", which gives a model whose properties are
                // all at their defaults. Every value set below comes from its own query parameter
                // and overwrites whatever the same key held in the filter JSON. A filter of "null"
                // yields a null model, and a model at its defaults takes its place.
                TransactionControlPeriodQueryModel queryModel = JsonConvert.DeserializeObject<TransactionControlPeriodQueryModel>(filter) ?? new TransactionControlPeriodQueryModel();

                queryModel.Sort = sort;

                queryModel.PageSize = size;

                queryModel.CurrentPage = page;

                queryModel.ApplicationId = applicationId;

                queryModel.FromDate = fromDate;

                queryModel.ToDate = toDate;

                queryModel.CreatedOnDate = createdOnDate;

                queryModel.StatusEnumObj = statusEnumObj;

                queryModel.Type = type;

                // The resolved application id is passed both as a separate argument and inside the
                // query model.
                return _transactionControlPeriodRepository.GetAllAsync(applicationId, queryModel);
            });
        }

        /// <summary>
        /// Lấy chi tiết kỳ đối soát theo ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(ResponseObject<TransactionControlPeriodEntity>), 200)]
        public virtual async Task<IActionResult> GetByIdAsync(Guid id)
        {
            return await ExecuteFunction((RequestUser actor, Guid? appId) =>
            {
                Guid applicationId = appId ?? actor.ApplicationId;
                // The lookup is scoped by application id as well as by the period id, so the same
                // id under another application is not addressed by this call.
                return _transactionControlPeriodRepository.FindAsync(applicationId, id);
            });
        }

        /// <summary>
        /// Tạo mới 1 kỳ đối soát
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        [ProducesResponseType(typeof(ResponseObject<TransactionControlPeriodEntity>), 400)]
        [ProducesResponseType(typeof(ResponseObject<TransactionControlPeriodEntity>), 200)]
        public virtual async Task<IActionResult> CreateAsync([FromBody] TransactionControlPeriodRequestModel model)
        {
            return await ExecuteFunction((RequestUser actor, Guid? appId) =>
            {
                Guid applicationId = appId ?? actor.ApplicationId;

                IMapper mapper = AutoMapperUtils.GetIgnoreNullMapper<TransactionControlPeriodRequestModel, TransactionControlPeriodEntity>();
                // Builds a new entity from the request body through a mapper obtained from
                // AutoMapperUtils.GetIgnoreNullMapper. No Id is set here, so the entity keeps
                // whatever Id the mapping produced.
                var entity = mapper.Map<TransactionControlPeriodRequestModel, TransactionControlPeriodEntity>(model);
                // Assigned after mapping, so any application id carried in the body is overwritten
                // by the resolved one.
                entity.ApplicationId = applicationId;

                // This is the same SaveAsync call that UpdateAsync uses, and it passes the acting
                // user's id along with the entity.
                return _transactionControlPeriodRepository.SaveAsync(applicationId, entity, actor.UserId);
            });
        }

        /// <summary>
        /// Cập nhật kỳ đối soát
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPut("{id}")]
        [ProducesResponseType(typeof(ResponseObject<TransactionControlPeriodEntity>), 400)]
        [ProducesResponseType(typeof(ResponseObject<TransactionControlPeriodEntity>), 200)]
        public virtual async Task<IActionResult> UpdateAsync(Guid id, [FromBody] TransactionControlPeriodRequestModel model)
        {
            return await ExecuteFunction((RequestUser actor, Guid? appId) =>
            {
                Guid applicationId = appId ?? actor.ApplicationId;

                // The route id is written onto the request model before mapping and onto the
                // entity again after it. The id from the URL therefore wins over any Id sent in
                // the body.
                model.Id = id;

                IMapper mapper = AutoMapperUtils.GetIgnoreNullMapper<TransactionControlPeriodRequestModel, TransactionControlPeriodEntity>();
                var entity = mapper.Map<TransactionControlPeriodRequestModel, TransactionControlPeriodEntity>(model);
                entity.Id = id;
                entity.ApplicationId = applicationId;
                // Shares SaveAsync with CreateAsync. The only difference in what this action
                // passes is the Id forced from the route.
                return _transactionControlPeriodRepository.SaveAsync(applicationId, entity, actor.UserId);
            });
        }

        /// <summary>
        /// Thay đổi TrangThai của kỳ đối soát thủ công trên Web
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(ResponseObject<TransactionControlPeriodEntity>), 200)]
        public virtual async Task<IActionResult> PatchUpdateAsync(Guid id, [FromBody] TransactionControlPeriodPatchRequestModel model)
        {
            // This lambda is async because it awaits the repository result before returning it.
            return await ExecuteFunction(async (RequestUser actor, Guid? applicationId) =>
            {
                Guid appId = applicationId ?? actor.ApplicationId;
                // The route id overwrites any Id in the body. The single model is wrapped in a
                // one-element list so the bulk PatchUpdateAsync can handle it.
                model.Id = id;
                IEnumerable<TransactionControlPeriodEntity> entities = await _transactionControlPeriodRepository.PatchUpdateAsync(appId, new List<TransactionControlPeriodPatchRequestModel>() { model }, actor.UserId);
                // The whole enumerable from the bulk call is returned, not a single element as
                // DeleteAsync does.
                return entities;
            });
        }

        /// <summary>
        /// Bulk Cập nhật vài kỳ đối soát, thay đổi trạng thái thủ công trên Web
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        [HttpPatch("many")]
        [ProducesResponseType(typeof(ResponseList<TransactionControlPeriodEntity>), 200)]
        public virtual async Task<IActionResult> PatchUpdateAsync([FromBody] List<TransactionControlPeriodPatchRequestModel> models)
        {
            return await ExecuteFunction(async (RequestUser actor, Guid? applicationId) =>
            {
                Guid appId = applicationId ?? actor.ApplicationId;
                // Entries with no Id are dropped from the incoming list itself before the
                // repository sees it. For example, a body of three models where one has Guid.Empty
                // passes two models on. If every entry lacks an Id, an empty list is passed.
                models.RemoveAll(x => x.Id == Guid.Empty);
                IEnumerable<TransactionControlPeriodEntity> entities = await _transactionControlPeriodRepository.PatchUpdateAsync(appId, models, actor.UserId);
                return entities;
            });
        }

        /// <summary>
        /// Xóa kỳ đối soát
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(ResponseObject<TransactionControlPeriodEntity>), 200)]
        public async Task<IActionResult> DeleteAsync(Guid id)
        {
            return await ExecuteFunction(async (RequestUser actor, Guid? applicationId) =>
            {
                Guid appId = applicationId ?? actor.ApplicationId;
                // Reuses the multi-id delete by wrapping the single route id in a one-element
                // array.
                IEnumerable<TransactionControlPeriodEntity> entities = await _transactionControlPeriodRepository.DeleteAsync(appId, new Guid[] { id }, actor.UserId);
                // FirstOrDefault yields the deleted entity, or null when the repository returns an
                // empty sequence.
                return entities.FirstOrDefault();
            });
        }

        /// <summary>
        /// Xóa nhiều kỳ đối soát
        /// </summary>
        /// <param name="deleteIds"></param>
        /// <returns></returns>
        [HttpPost("delete-many")]
        [ProducesResponseType(typeof(ResponseList<TransactionControlPeriodEntity>), 200)]
        public async Task<IActionResult> DeleteManyAsync([FromBody] Guid[] deleteIds)
        {
            return await ExecuteFunction(async (RequestUser actor, Guid? applicationId) =>
            {
                Guid appId = applicationId ?? actor.ApplicationId;
                // The ids are passed as received, with no removal of Guid.Empty values, unlike the
                // bulk patch above.
                IEnumerable<TransactionControlPeriodEntity> entities = await _transactionControlPeriodRepository.DeleteAsync(appId, deleteIds, actor.UserId);
                return entities;
            });
        }

        /// <summary>
        /// Lấy file text đối soát
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}/transaction-control")]
        [ProducesResponseType(typeof(FileContentResult), 200)]
        public virtual async Task<IActionResult> GetTransactionControlFileById(Guid id)
        {
            return await ExecuteFunction(async (RequestUser actor, Guid? appId) =>
            {
                Guid applicationId = appId ?? actor.ApplicationId;
                // The service builds the reconciliation text file for the period and returns it as
                // a MemoryStream. A null result means there is no file to send.
                MemoryStream file = await _transactionControlImportExport.DownloadResultTxtFile(applicationId, id);
                if (file == null)
                {
                    // When there is no file, the lambda returns null instead of building a file
                    // response.
                    return null;
                }

                // Lets script on a cross-origin page read Content-Disposition, the header that
                // carries the file name that File() sets below.
                Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                string fileName = "danh_sach_doi_soat";

                // Task.Delay(0) returns an already completed task, so this await does not suspend
                // the method.
                await Task.Delay(0);
                // MemoryStream.ToArray copies the whole buffer whatever the stream's current
                // Position is, so the stream does not need rewinding first. The name gets the
                // ".txt" extension here.
                return File(file.ToArray(), "text/plain", fileName + ".txt");
            });
        }

        /// <summary>
        /// API Update thao tác, các bước xử lý của transactioncontrolperiod
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPut("{id}/transaction-control")]
        public virtual async Task<IActionResult> UpdatePaymentTransactionControlByPeriodId(Guid id, string type)
        {
            // Despite the PUT verb, this action returns a text file, using the same name and
            // content type as the GET on the same route.
            return await ExecuteFunction(async (RequestUser actor, Guid? appId) =>
            {
                Guid applicationId = appId ?? actor.ApplicationId;
                // The query-string type is passed straight to the service along with the period
                // id. The service does the update work and returns the resulting text file, or
                // null.
                MemoryStream file = await _transactionControlImportExport.UpdatePaymentTransactionControlByPeriodId(applicationId, id, type);
                if (file == null)
                {
                    return null;
                }
                Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                string fileName = "danh_sach_doi_soat";

                await Task.Delay(0);
                return File(file.ToArray(), "text/plain", fileName + ".txt");
            });
        }

        /// <summary>
        /// Tải file excel import đã upload lên từ trước
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}/transaction-control/import-file")]
        [ProducesResponseType(typeof(FileContentResult), 200)]
        public virtual async Task<IActionResult> GetImportFileById(Guid id)
        {
            return await ExecuteFunction(async (RequestUser actor, Guid? appId) =>
            {
                // Returns the Excel file that was uploaded earlier for this period, as stored by
                // the import/export service.
                Guid applicationId = appId ?? actor.ApplicationId;
                MemoryStream file = await _transactionControlImportExport.DownloadImportExcelFile(applicationId, id);
                if (file == null)
                {
                    return null;
                }

                Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                string fileName = "thong_tin_giao_dich_da_import";

                await Task.Delay(0);
                // The name and content type mark the file as legacy ".xls" Excel.
                return File(file.ToArray(), "application/vnd.ms-excel", fileName + ".xls");
            });
        }

        /// <summary>
        /// Tải lên file excel để import thủ công, thực hiện theo đúng bước đã qui định
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("{id}/transaction-control/import-file")]
        public virtual async Task<IActionResult> UpdateTransactionControlImportFileById(Guid id, string type, [FromForm] TransactionControlImportFileModel model)
        {
            // Bound from a multipart form, because model.File comes from [FromForm]. The type
            // comes from the query string.
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                Guid applicationId = appId ?? user.ApplicationId;
                // The whole user object is passed on, not just the user id, so the import can use
                // the caller's details.
                await _transactionControlImportExport.ImportExcel(applicationId, id, model.File, type, user);
                // Returns true only after ImportExcel has completed. An exception thrown by the
                // import leaves this lambda before that point.
                return true;
            });
        }

        /// <summary>
        /// Tải file excel thông tin cần thiết theo đúng định dạng để thực hiện bước cuối cùng
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("{id}/transaction-control/export-excel")]
        [ProducesResponseType(typeof(FileContentResult), 200)]
        public virtual async Task<IActionResult> ExportExcelPaymentsTransactionControlAsync(Guid id, string type)
        {
            return await ExecuteFunction(async (RequestUser user, Guid? appId) =>
            {
                Guid applicationId = appId ?? user.ApplicationId;
                // Builds the Excel file needed for the final step of the reconciliation, using the
                // period id, the type and the calling user.
                MemoryStream file = await _transactionControlImportExport.ExportExcel(applicationId, id, type, user);

                if (file == null)
                {
                    return null;
                }

                Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                string fileName = "Doi_soat_giao_dich";
                // Unlike the other file actions, there is no Task.Delay(0) here, because the
                // lambda already awaits ExportExcel above.
                return File(file.ToArray(), "application/vnd.ms-excel", fileName + ".xls");
            });
        }

        /// <summary>
        /// Tải file template import thông tin giao dịch excel
        /// </summary>
        /// <returns></returns>
        [HttpGet("transaction-control/template-excel-file")]
        [ProducesResponseType(typeof(FileContentResult), 200)]
        public virtual async Task<IActionResult> GetTemplateExcelFile(string type)
        {
            // The route has no period id, so it does not clash with the "{id}" routes. The
            // template depends only on the application and the type.
            return await ExecuteFunction(async (RequestUser actor, Guid? appId) =>
            {
                Guid applicationId = appId ?? actor.ApplicationId;
                // DownloadTemplateExcel is called synchronously. The Task.Delay(0) below is the
                // only await in this async lambda.
                MemoryStream file = _transactionControlImportExport.DownloadTemplateExcel(applicationId, type);
                if (file == null)
                {
                    return null;
                }

                Response.Headers.Add("Access-Control-Expose-Headers", "Content-Disposition");
                string fileName = "template_thong_tin_giao_dich";

                await Task.Delay(0);
                // The template is sent as ".xls" with the same Excel content type and exposed
                // header as the other Excel downloads.
                return File(file.ToArray(), "application/vnd.ms-excel", fileName + ".xls");
            });
        }
    }
}
