// Stand-in for the Awesome.Net.WritableOptions package (not served by the package registry):
// options of type T bound to a configuration section that can be changed at run time. Update
// applies the change, writes the section back to the content root's appsettings.json and reloads
// the configuration, so IOptionsMonitor<T> sees the new values.
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Awesome.Net.WritableOptions
{
    public interface IWritableOptions<out T> : IOptions<T> where T : class, new()
    {
        void Update(Action<T> applyChanges);
    }

    public class WritableOptions<T> : IWritableOptions<T> where T : class, new()
    {
        private readonly IHostEnvironment environment;
        private readonly IOptionsMonitor<T> options;
        private readonly IConfiguration configuration;
        private readonly string section;
        private readonly string file;

        public WritableOptions(IHostEnvironment environment, IOptionsMonitor<T> options, IConfiguration configuration, string section, string file)
        {
            this.environment = environment;
            this.options = options;
            this.configuration = configuration;
            this.section = section;
            this.file = file;
        }

        public T Value => this.options.CurrentValue;

        public void Update(Action<T> applyChanges)
        {
            var path = Path.Combine(this.environment.ContentRootPath, this.file);
            var root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
            var value = root[this.section]?.Deserialize<T>() ?? new T();
            applyChanges(value);
            root[this.section] = JsonSerializer.SerializeToNode(value);
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            (this.configuration as IConfigurationRoot)?.Reload();
        }
    }
}

namespace Awesome.Net.WritableOptions.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Binds T to the section for IOptions, IOptionsMonitor and IOptionsSnapshot, and registers
        /// IWritableOptions&lt;T&gt; that writes it back to appsettings.json.
        /// </summary>
        public static IServiceCollection ConfigureWritableOptions<T>(this IServiceCollection services, IConfigurationSection section, string file = "appsettings.json") where T : class, new()
        {
            services.Configure<T>(section);
            services.AddTransient<IWritableOptions<T>>(provider => new WritableOptions<T>(
                provider.GetRequiredService<IHostEnvironment>(),
                provider.GetRequiredService<IOptionsMonitor<T>>(),
                provider.GetRequiredService<IConfiguration>(),
                section.Key,
                file));
            return services;
        }
    }
}
