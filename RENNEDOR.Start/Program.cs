/*
 * Starts a web host on localhost port 54001, with Startup registering services and building the
 * pipeline. Logging comes from app configuration first. A daily rolling file in a per-user data
 * folder is then added, along with a disk-buffered HTTP sink. Only events that carry an api
 * property reach the HTTP sink. A failure while adding these extra sinks is swallowed, so the host
 * still starts with whichever sinks were added before the failure.
 */
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Filters;
using Serilog.Sinks.Http;
using Serilog.Sinks.Http.TextFormatters;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RENNEDOR.Start
{
    public class Program
    {
        public static void Main(string[] args)
            => CreateHostBuilder(args).Build().Run();

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseSerilog((context, config) =>
                {
                    config.ReadFrom.Configuration(context.Configuration);

                    try
                    {
                        // The data folder lives under local application data. Startup builds the
                        // same folder path for its cache and hosts file, so the two places must
                        // change together.
                        var basedir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                        var datadir = Path.Combine(basedir, "RENNEDOR.start.data");

                        Directory.CreateDirectory(datadir);

                        // The file sink rolls daily, caps each file at 1 GiB (1024 × 1024 × 1024
                        // bytes), keeps 31 files and allows shared writes. The HTTP sink's buffer
                        // files use the same 1 GiB cap.
                        config
                            .WriteTo.File(Path.Combine(datadir, "log.txt"),
                                rollingInterval: RollingInterval.Day,
                                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GiB
                                shared: true,
                                retainedFileCountLimit: 31)
                            .WriteTo.Logger(lc => lc
                                .Filter.ByIncludingOnly(Matching.WithProperty("api"))
                                .WriteTo.DurableHttpUsingFileSizeRolledBuffers(
                                    requestUri: "https://dashboard.vendor.example/Logger/Log",
                                    bufferBaseFileName: Path.Combine(datadir, "buffer.txt"),
                                    bufferFileSizeLimitBytes: 1024 * 1024 * 1024,
                                    textFormatter: new NormalTextFormatter()
                                )
                            )
                            .Enrich.WithProperty("OS", RuntimeInformation.OSDescription)
                            .Enrich.WithProperty("Version", VersionInfo.VersionFull);
                    }
                    catch { }
                })
                .ConfigureWebHostDefaults(webBuilder => {
                    webBuilder.UseStartup<Startup>();
                    // Listens only on the loopback http address, which matches the origins of
                    // Startup's Private policy.
                    webBuilder.UseUrls("http://localhost:54001");
                });
        }
    }
}
