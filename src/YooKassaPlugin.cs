/*
 * Wires the plug-in at load. The constructor sets a process-wide file logger, fills an Autofac
 * container with host objects, settings, clients, services and WPF views, creates the
 * [Precreation] classes, registers the payment processor and subscribes to payment-screen
 * navigation. Dispose undoes these steps in reverse and expects the constructor to have completed.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Clients.General.HttpClient;
using Clients.General.HttpClient.Interfaces;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using YandexPay.Sdk.Wpf.Resources;
using YooKassa.Sdk.Clients;
using YooKassa.Sdk.Interfaces;
using YooKassa.Sdk.Models;
using YooKassa.Sdk.Processors;
using YooKassa.Sdk.Services;
using YooKassa.Sdk.Transformers;
using YooKassa.Sdk.Workers;
using YooKassa.Sdk.Wpf.ViewModels;
using YooKassa.Sdk.Wpf.Views;

namespace YooKassa.Sdk
{
    /// <summary>
    /// The class iikoFront creates. Builds the container, creates the [Precreation] classes (the payment processor and
    /// both workers), registers the payment system and adds a YooKassa payment when the cashier goes to the payment
    /// screen. Dispose undoes all of it. Views and windows load only when a dialog opens.
    /// </summary>
    public sealed class YooKassaPlugin : IFrontPlugin
    {
        private readonly IContainer _container;
        private readonly IDisposable _registration;
        private readonly IDisposable _paymentScreenSubscription;

        public YooKassaPlugin()
        {
            // Assembly.Location is the plug-in's DLL, so the Logs folder and YooKassaConfig.json
            // sit beside it.
            var folder = Path.GetDirectoryName(typeof(YooKassaPlugin).Assembly.Location);
            // Log.Logger is Serilog's static logger for the whole process. Rolling by day appends
            // the date to "yookassa-", and shared: true lets several processes write to the same
            // file.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(folder, "Logs", "yookassa-.log"), rollingInterval: RollingInterval.Day, shared: true)
                .CreateLogger();

            var builder = new ContainerBuilder();
            // ExternallyOwned stops the container from disposing these instances; Dispose closes
            // the logger separately with Log.CloseAndFlush.
            builder.RegisterInstance(Log.Logger).As<ILogger>().ExternallyOwned();
            builder.RegisterInstance(PluginContext.Operations).As<IOperationService>().ExternallyOwned();
            // Credentials are read once here, and every consumer gets this same object for the
            // plug-in's lifetime.
            builder.RegisterInstance(PluginContext.Operations.GetCredentials()).As<ICredentials>().ExternallyOwned();
            // A cache of its own: CachingService's default cache is shared by the whole process.
            builder.Register(_ => new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))))
                .As<IAppCache>().SingleInstance();
            // Read on every resolve: the client's Func<YooKassaConfig> applies changed settings to the next request.
            var configPath = Path.Combine(folder, "YooKassaConfig.json");
            // A missing file yields a YooKassaConfig with its defaults, while a file that is not
            // valid JSON makes the resolve throw.
            builder.Register(_ => File.Exists(configPath)
                ? JsonConvert.DeserializeObject<YooKassaConfig>(File.ReadAllText(configPath))
                : new YooKassaConfig());
            // This registration is not SingleInstance, so each consumer gets its own
            // GenericHttpClient.
            builder.RegisterType<GenericHttpClient>().As<IGenericHttpClient>();
            builder.RegisterType<YooKassaClient>().As<IYooKassaClient>().SingleInstance();
            builder.RegisterType<YooKassaPaymentService>().As<IYooKassaPaymentService>().SingleInstance();
            builder.RegisterType<YooKassaTokenService>().As<IYooKassaTokenService>().SingleInstance();
            builder.RegisterType<YooKassaViewService>().As<IYooKassaViewService>().SingleInstance();
            // AsSelf plus the interface means both the class and IYooKassaStuckPaymentService
            // resolve to the same single instance.
            builder.RegisterType<YooKassaStuckPaymentService>().AsSelf().As<IYooKassaStuckPaymentService>().SingleInstance();
            builder.RegisterType<SessionTokenUrlTransformer>().As<IStringTransformer>();
            builder.RegisterType<TransformerProcessor>().SingleInstance();
            builder.RegisterType<YooKassaPaymentProcessor>().SingleInstance();
            builder.RegisterType<ConfirmationWorker>().SingleInstance();
            builder.RegisterType<ExternalDataService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<LocalCacheService>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<DialogService>().AsImplementedInterfaces().SingleInstance();
            builder.Register<ResourceService>(_ => new SimpleResourceService()).SingleInstance();
            // View models and views are per-dependency, so every dialog gets fresh ones.
            builder.RegisterType<ScanHandlingViewModel>();
            builder.RegisterType<PaymentConfirmViewModel>();
            builder.Register<IViewFor<ScanHandlingViewModel>>(_ => new ScanHandlingView());
            builder.Register<IViewFor<PaymentConfirmViewModel>>(_ => new PaymentConfirmView());
            _container = builder.Build();
            // Makes the container reachable statically outside this class; Dispose resets it to
            // null.
            Plugin.Sdk.Wpf.PluginContext.Container = _container;

            // Resolves each registration whose implementation type carries [Precreation] directly
            // (inherit is false, so a subclass without the attribute is skipped). This builds
            // those single instances now instead of on first use. For lambda registrations,
            // LimitType is the declared type, such as ResourceService.
            foreach (var type in _container.ComponentRegistry.Registrations.Select(r => r.Activator.LimitType)
                         .Where(type => type.IsDefined(typeof(PrecreationAttribute), false)))
                _container.Resolve(type);

            // Keeps the host's IDisposable so that Dispose can remove the payment system.
            _registration = _container.Resolve<YooKassaPaymentProcessor>().Register();
            var paymentService = _container.Resolve<IYooKassaPaymentService>();
            // Uses the order and operation service carried by each notification, not
            // PluginContext.Operations.
            _paymentScreenSubscription = PluginContext.Notifications.NavigatingToPaymentScreen
                .Subscribe(screen => paymentService.AddPayment(screen.order, screen.operationService));
        }

        public void Dispose()
        {
            // Stopped first, so no AddPayment can reach services the container is about to
            // dispose.
            _paymentScreenSubscription.Dispose();
            _registration?.Dispose();
            // Disposes the instances the container created; the externally owned logger,
            // operations and credentials are left alone.
            _container.Dispose();
            Plugin.Sdk.Wpf.PluginContext.Container = null;
            // Runs last, so anything logged during disposal still reaches the file.
            Log.CloseAndFlush();
        }
    }
}
