// Stand-in for the Plugin.Sdk library (the non-WPF part): the members the plug-in calls, written from its calls.
using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json.Linq;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Sdk.Attributes
{
    /// <summary>Marks a registered class that the plug-in creates at start.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute { }
}

namespace Plugin.Sdk.Extensions
{
    public static class TimeExtensions
    {
        public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);
        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
        public static TimeSpan Hours(this int value) => TimeSpan.FromHours(value);
    }

    public static class LoggerExtensions
    {
        /// <summary>Marks the events so that a Sentry sink leaves them out.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }
}

namespace Plugin.Sdk.Models.CacheOptions
{
    public enum CacheType { MemoryAndStorage }

    public sealed class ExternalDataCacheOptions
    {
        /// <summary>Whose edit session stores the value; null means the host's.</summary>
        public IOperationService OperationService { get; set; }
        public CacheType CacheType { get; set; }
        public bool IsPublic { get; set; }
    }
}

namespace Plugin.Sdk.Interfaces
{
    public interface IExternalDataService
    {
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options);
        /// <summary>Null when the order has no value under the key.</summary>
        string TryGetOrderExternalData(string key, IOrder order);
    }

    public interface ILocalCacheService
    {
        void Insert<T>(string key, T value);
        /// <summary>default(T) when nothing is stored under the key.</summary>
        T Get<T>(string key);
    }
}

namespace Plugin.Sdk.Services
{
    /// <summary>Order external data stored through the host's edit session for the order, kept in memory as well.</summary>
    public sealed class ExternalDataService : IExternalDataService
    {
        private readonly ConcurrentDictionary<(Guid, string), string> _memory = new();

        public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options)
        {
            var operations = options.OperationService ?? PluginContext.Operations;
            var session = operations.CreateEditSession();
            session.AddOrderExternalData(key, value, options.IsPublic, order);
            operations.SubmitChanges(session, operations.GetCredentials());
            _memory[(order.Id, key)] = value;
        }

        public string TryGetOrderExternalData(string key, IOrder order)
            => _memory.GetOrAdd((order.Id, key), _ => PluginContext.Operations.TryGetOrderExternalDataByKey(order, key));
    }

    /// <summary>A JSON file in the plug-in's folder, so what is stored survives a restart.</summary>
    public sealed class LocalCacheService : ILocalCacheService
    {
        private readonly object _sync = new();
        private readonly string _path = Path.Combine(Path.GetDirectoryName(typeof(LocalCacheService).Assembly.Location), "LocalCache.json");

        public void Insert<T>(string key, T value)
        {
            lock (_sync)
            {
                var stored = Read();
                stored[key] = JToken.FromObject(value);
                File.WriteAllText(_path, stored.ToString());
            }
        }

        public T Get<T>(string key)
        {
            lock (_sync)
            {
                var value = Read()[key];
                return value == null ? default : value.ToObject<T>();
            }
        }

        private JObject Read() => File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();
    }
}
