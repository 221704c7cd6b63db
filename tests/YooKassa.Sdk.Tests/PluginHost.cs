/*
 * Starts the plug-in on an in-memory front and points its config at a ScriptedPeer, giving tests
 * one place to create orders, tokens and payments. The constructor deletes the local cache, writes
 * the config and adds the payment type before constructing the plug-in. Container is read from the
 * plug-in's static context, so it is usable only between construction and Dispose. Tokens and
 * Processor are looked up again on every access.
 */
using System;
using System.IO;
using Autofac;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.InMemory;
using YooKassa.Sdk.Interfaces;
using YooKassa.Sdk.Models;

namespace YooKassa.Sdk.Tests
{
    /// <summary>YooKassaPlugin started on the in-memory iikoFront, its settings pointing at a scripted peer.</summary>
    internal sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// The plug-in assembly's folder, where the config file is written.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(typeof(YooKassaPlugin).Assembly.Location);

        public PluginHost()
        {
            // Deletes the cache file beside the services assembly, so state saved by an earlier
            // host does not carry into this one.
            File.Delete(Path.Combine(Path.GetDirectoryName(typeof(LocalCacheService).Assembly.Location), "LocalCache.json"));
            // Peer.Url has a live listener, so requests reach the scripted answers until a test
            // points elsewhere.
            PointAt(Peer.Url);
            PaymentType = Front.AddPaymentType("YooKassa", "YooKassaPayment");
            Plugin = new YooKassaPlugin();
        }

        public ScriptedPeer Peer { get; } = new();
        public InMemoryFront Front { get; } = new InMemoryFront().Install();
        public IPaymentType PaymentType { get; }
        public YooKassaPlugin Plugin { get; }
        /// <summary>
        /// Resolved again on each access, so after Plugin.Dispose it gives null, as PluginJobTests
        /// checks.
        /// </summary>
        public IPaymentProcessor Processor => Front.GetPaymentProcessor("YooKassaPayment");
        public ILifetimeScope Container => global::Plugin.Sdk.Wpf.PluginContext.Container;

        /// <summary>Rewrites YooKassaConfig.json, which the plug-in reads on each request.</summary>
        public void PointAt(string url) => File.WriteAllText(Path.Combine(Folder, "YooKassaConfig.json"),
            JsonConvert.SerializeObject(new YooKassaConfig
            {
                BaseUrl = url, ApiKey = ScriptedPeer.ApiKey, RequestTimeout = 2.Seconds(),
                OperationTimeout = 2.Seconds(), NetworkRetryDelay = 10.Milliseconds(),
            }));

        /// <summary>An order of one guest with a YooKassa payment for its sum; the guest's token is stored unless null.</summary>
        public (IOrder Order, IPaymentItem Payment) Order(decimal sum, string token = "abc123")
        {
            var order = Front.AddOrder(1, sum, Guid.NewGuid());
            var payment = Front.AddPayment(order, PaymentType, sum);
            // Tokens resolves from the plug-in container, so this needs the plug-in already
            // constructed.
            if (token != null) Tokens.AddToken(order, token, Front);
            return (order, payment);
        }

        public IYooKassaTokenService Tokens => Container.Resolve<IYooKassaTokenService>();

        /// <summary>
        /// Runs the registered processor's Pay for the payment's whole sum; failures surface as
        /// PaymentActionFailedException.
        /// </summary>
        public void Pay(IOrder order, IPaymentItem payment)
            => Processor.Pay(payment.Sum, order, payment, Guid.NewGuid(), null, null, Front, null, null, null);

        public void Dispose()
        {
            // Disposing the plug-in unregisters the payment system and clears the static
            // container.
            Plugin.Dispose();
            Peer.Dispose();
        }
    }
}
