/*
 * Registers the app's services and builds its HTTP pipeline. ConfigureServices prepares a per-user
 * data folder with a cache subfolder and an empty hosts file. It then registers singletons, three
 * CORS policies, MVC that keeps property names as declared in JSON, SignalR, Swagger, cookie
 * authentication and the React build output. Configure applies the Public policy to each request,
 * maps controllers and the upload hub, and sends anything left over to the single-page app.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using RENNEDOR.Start.Models;
using RENNEDOR.Start.Models.RootDirectories;
using Awesome.Net.WritableOptions;
using Awesome.Net.WritableOptions.Extensions;
using RENNEDOR.Start.Models.RennedorCore;
using RENNEDOR.Start.Hubs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.CookiePolicy;
using NSwag.AspNetCore;
using NSwag;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using Microsoft.AspNetCore.SpaServices.ReactDevelopmentServer;
using System.Linq;
using System.Collections.Generic;

namespace RENNEDOR.Start
{
    public class Startup
    {
        public Startup(IConfiguration configuration, IWebHostEnvironment env)
        {
            Configuration = configuration;
            Env = env;
        }

        public IConfiguration Configuration { get; }
        public IWebHostEnvironment Env { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.Configure<CookiePolicyOptions>(options =>
            {
                // Consent counts as needed on every request, so non-essential cookies are withheld
                // until the user consents.
                options.CheckConsentNeeded = context => true;
            });

            // Binds the AppConfiguration section; the repository below reads it through
            // IOptionsMonitor.
            services.ConfigureWritableOptions<AppConfiguration>(Configuration.GetSection("AppConfiguration"));

            var basedir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string datadir = Path.Combine(basedir, "RENNEDOR.start.data");
            // datadir becomes the cache subfolder, and that is the path the repository receives.
            // If creating the base folder throws, datadir stays the base folder.
            try
            {
                Directory.CreateDirectory(datadir);

                datadir = Path.Combine(datadir, "cache");
                Directory.CreateDirectory(datadir);
            }
            catch { }

            // Hosts file created here
            try
            {
            // Creates an empty hosts file on first run so the Public policy has a file to read.
            // The stream is closed at once so it does not lock the file against that read.
            if (!File.Exists($@"{basedir}/RENNEDOR.start.data/hosts.txt"))
              {
                FileStream fs = File.Create($@"{basedir}/RENNEDOR.start.data/hosts.txt");
                fs.Close();
              }
            }
            catch { }

            // A factory is used because the cache path is a string the container cannot supply by
            // type.
            services.AddSingleton<RootDirectoriesRepository>((sp) => new RootDirectoriesRepository(sp.GetRequiredService<IOptionsMonitor<AppConfiguration>>(), datadir));

            services.AddSingleton<SlideHelper, SlideHelper>();
            services.AddSingleton<TransferQueue, TransferQueue>();           
           
            services.AddCors(options => {
                // Private admits only the local app origins and allows credentials.
                options.AddPolicy("Private", builder => {
                    builder.WithOrigins(new [] {
                            "http://localhost:54001",
                            "http://127.0.0.1:54001",
                            "http://localhost.fiddler:54001"
                        })
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .AllowCredentials();
                });
                // All admits any origin but omits AllowCredentials, which ASP.NET Core forbids
                // alongside any origin.
                options.AddPolicy("All", builder => {
                    builder.AllowAnyOrigin()
                        .AllowAnyHeader()
                        .AllowAnyMethod();
                });
                options.AddPolicy("Public", builder => {
                    // This builder runs once, when the CORS options are first created, so later
                    // edits to hosts.txt need a restart. Each line of the file is taken as one
                    // origin.
                    var allLines = new List<string>();

                    // A missing or unreadable hosts file is ignored, and the fixed origins below
                    // still apply.
                    try
                    {
                        using (StreamReader r = new StreamReader($@"{basedir}/RENNEDOR.start.data/hosts.txt"))
                        {
                            string line;
                            while ((line = r.ReadLine()) != null)
                            {
                                allLines.Add(line);
                            }
                        }
                    }
                    catch { }

                    // The wildcard entries match subdomains only because of
                    // SetIsOriginAllowedToAllowWildcardSubdomains below.
                    allLines.Add("http://*.vendor.example");
                    allLines.Add("https://*.vendor.example");

                    for (int i = 0; i <= 65535; i++)
                    {
                        allLines.Add($"http://localhost:{i}");
                        allLines.Add($"http://127.0.0.1:{i}");
                        allLines.Add($"https://localhost:{i}");
                        allLines.Add($"https://127.0.0.1:{i}");
                    }

                    builder.SetIsOriginAllowedToAllowWildcardSubdomains()
                        .WithOrigins(allLines.ToArray())
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .AllowCredentials();
                });
            });

            services.AddTransient<ICorsPolicyAccessor, CorsPolicyAccessor>();


            services.AddSignalR();

            // A null naming policy keeps C# names, so ImageInfo serializes as MaxZoomLevel rather
            // than maxZoomLevel.
            services.AddControllersWithViews(options => {
                options.RespectBrowserAcceptHeader = true;   
                // Without the string formatter, actions that return a string send it as a JSON
                // string instead of plain text.
                options.OutputFormatters.RemoveType<Microsoft.AspNetCore.Mvc.Formatters.StringOutputFormatter>();
                // Every controller action runs through ErrorHandlingFilter, which logs exceptions.
                options.Filters.Add<ErrorHandlingFilter>();
            }).AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null)
                .AddRazorRuntimeCompilation();
            services.AddRazorPages();

            services.AddMemoryCache();
            // UploaderService runs in the background for the whole life of the host.
            services.AddHostedService<UploaderService>();

            // Register the Swagger services
            services.AddSwaggerDocument(config => {
                config.PostProcess = document => {
                    document.Info.Version = "v1";
                    document.Info.Title = "RENNEDOR.start API";
                    document.Info.Description = "Documentation for the RENNEDOR.start API calls";
                    document.Info.TermsOfService = string.Empty;
                    document.Info.Contact = new OpenApiContact
                    {
                        Name = "Obsarix",
                        Url = "https://free.vendor.example",
                        Email = "info@vendor.example"
                    };
                };
            });

            // Cookies is the default scheme; sliding expiration renews the cookie while the user
            // stays active.
            services.AddAuthentication("Cookies")
                .AddCookie(o => { o.SlidingExpiration = true; });

            services.AddSpaStaticFiles(configuration =>
            {
                // Outside development the React app is served from this build folder.
                configuration.RootPath = "webui/build";
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside development, errors re-execute the /Home/Error path.
                app.UseExceptionHandler("/Home/Error");
            }
            
            app.UseStaticFiles();
            app.UseSpaStaticFiles();


            // Cookies are always HttpOnly and are Secure only on HTTPS requests; the host listens
            // on http, so they are not marked Secure.
            app.UseCookiePolicy(new CookiePolicyOptions { HttpOnly = HttpOnlyPolicy.Always, Secure = CookieSecurePolicy.SameAsRequest });

            app.UseRouting();

            // UseCors must sit after UseRouting and before authentication so the policy applies to
            // endpoints; Public covers every request.
            app.UseCors("Public");
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller}/{action=Index}/{id?}");

                // SignalR clients connect to TransferHub at /uploadhub.
                endpoints.MapHub<TransferHub>("/uploadhub");
            });

            // Register the Swagger generator and the Swagger UI middlewares
            app.UseOpenApi();
            // Placed after the endpoints, Swagger only sees requests that no endpoint matched,
            // such as its document and UI paths.
            app.UseSwaggerUi(config => {
                config.CustomJavaScriptPath = "/js/swagger.js";
                config.DocumentTitle = "RENNEDOR.start API documentation";
            });
           
            // Registered last, this answers every remaining request with the SPA's index page; in
            // development it proxies to the dev server on port 3000 instead.
            app.UseSpa(spa =>
            {
                spa.Options.SourcePath = "webui";

                if (env.IsDevelopment())
                {
                    spa.UseProxyToSpaDevelopmentServer("http://localhost:3000");
                }
            });

        }
    }
}
