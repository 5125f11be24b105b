using System;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Net.Http;
using Coravel;
using IniParser;
using IniParser.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using O365Service.Helpers;
using O365Service.Services;
using O365SyncService.Helpers;
using O365Service.Hubs;
using Serilog;
using TCX.Configuration;
using O365SyncService.Functions;

namespace O365SyncService
{
    public class Startup
    {
        /// <summary>
        /// Replaces the host-supplied configuration with appsettings.json from the application
        /// directory plus environment variables. The file is required, so startup throws if it is
        /// missing. Values from config.json and the command line are not visible here.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            this.Configuration = configuration;
            IConfigurationBuilder builder = new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .AddEnvironmentVariables();
            Configuration = builder.Build();
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();

            // configure DI for application services
            services.AddSingleton<CallChecker>();
            // Singletons, so the instances Program resolves from host.Services are the same ones
            // the scheduler below uses.
            services.AddSingleton<CallCheckHelperMethods>();
            services.AddLazyResolution();
            //You can perform "lazy" resolution of services using this simple extension method. With this you can resolve a transient dependency from a singleton class or controller
            //Keep in mind that it is not an easy thing to do and should be done VERY rarely if at all.
            //For example, if you have a singleton object which needs to have the newest instance of a given transient class then you would need to use this extension.

            services.AddScoped<IUserService, UserService>();

            //Cors
            services.AddCors(options =>
            {
                // AllowCredentials cannot be combined with AllowAnyOrigin, so origins are listed
                // explicitly. A missing CorsOrigins section allows no cross-origin caller.
                options.AddPolicy("ApiCorsPolicy", builder =>
                {
                    // Credentials go only to the web clients' own origins, listed in appsettings.json.
                    builder.AllowAnyMethod().AllowAnyHeader()
                    .AllowCredentials()
                    .WithOrigins(Configuration.GetSection("CorsOrigins").Get<string[]>() ?? Array.Empty<string>());
                });
            });

            // dispose: true disposes the Serilog logger with the container, which flushes the file
            // sink on shutdown.
            services.AddLogging(configure => configure.AddSerilog(dispose: true));
            services.Configure<AppSettings>(Configuration.GetSection("AppSettings"));
            services.AddSignalR();
             


            // register your cron job task here
           
            services.AddScheduler();


        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {


            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            var container = app.ApplicationServices;

            // GetService returns null when the type is not registered; in that case the per-second
            // check is simply not scheduled.
            CallChecker callChecker = container.GetService<CallChecker>();

            container.UseScheduler(scheduler =>
            {
                if(callChecker != null)
                {
                    scheduler
                        .ScheduleAsync(callChecker.Check)
                        .EverySecond();
                }
                

                scheduler
                .ScheduleAsync( Program.HealthyPortCheck)
                .EveryMinute();

                scheduler.
                ScheduleAsync(Program.ExpiryChecks)
                .EveryMinute();
            });

            // CORS must sit between routing and endpoints. Placing it before the JWT middleware
            // answers preflight requests without authentication.
            app.UseRouting();

            app.UseCors("ApiCorsPolicy");

            // custom jwt auth middleware
            app.UseMiddleware<JwtMiddleware>();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapHub<MessageHub>("/MessageHub");
            });
             
           

        }
    }
}
