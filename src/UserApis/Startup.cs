/*
 * ConfigureServices registers controllers, API versioning, the SQLite order database, business
 * services and MediatR handlers. Configure makes sure the database exists, then builds the request
 * pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Text.Json;
using System.Text.Json.Serialization;
using GALREVAN.OrderService.Business.Payment.Export;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Domain.Queries;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.UserApis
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
            // Enums are written and read as their names, so OrderStatusEnum appears as text in
            // JSON.
            services.AddControllers()
                .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

            services.AddApiVersioning();

            services.AddScoped<IPaymentExportService, PaymentExportService>();
            services.AddDbContext<OrderDbContext>(options => options.UseSqlite(Configuration.GetConnectionString("OrderDb")));
            services.AddScoped<IHttpRequestHelper, HttpRequestHelper>();
            services.AddScoped<IOrderService, OrderService.Business.OrderService>();
            services.AddScoped<IOrderLineItemService, OrderLineItemService>();
            // Handlers are scanned from this assembly and the one containing GetOrderQuery.
            services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(typeof(Startup).Assembly, typeof(GetOrderQuery).Assembly));
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // The context is scoped, so a temporary scope resolves it at startup and is disposed
            // right after.
            using (var scope = app.ApplicationServices.CreateScope())
            {
                // EnsureCreated creates the database and schema only when the database is absent;
                // it applies no migrations.
                scope.ServiceProvider.GetRequiredService<OrderDbContext>().Database.EnsureCreated();
            }

            app.UseHttpsRedirection();

            // Routing comes before authorization and endpoints.
            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
