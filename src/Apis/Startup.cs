/*
 * Registers the API's services and builds its request pipeline. Every business service here is
 * scoped, so one request gets one OrderDbContext shared by everything it resolves. The SQLite
 * schema is created once at startup, before any request is served.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment.Export;

namespace GALREVAN.OrderService.Apis
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Enums travel in JSON as their names, so a status reads "Processing" rather than 1.
            services.AddControllers()
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

            services.AddApiVersioning();

            services.AddScoped<IPaymentExportService, PaymentExportService>();
            services.AddDbContext<OrderDbContext>(options => options.UseSqlite(Configuration.GetConnectionString("OrderDb")));
            services.AddScoped<IHttpRequestHelper, HttpRequestHelper>();
            services.AddScoped<ITransactionControlPeriodRepository, TransactionControlPeriodRepository>();
            services.AddScoped<ITransactionControlImportExport, TransactionControlImportExport>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // OrderDbContext is scoped, so it is resolved from a scope made here and not from the
            // root provider. EnsureCreated builds the schema only when the database doesn't exist
            // yet.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<OrderDbContext>().Database.EnsureCreated();
            }

            app.UseHttpsRedirection();

            app.UseRouting();

            // UseAuthorization has to stay between UseRouting and UseEndpoints so that it sees the
            // matched endpoint.
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
