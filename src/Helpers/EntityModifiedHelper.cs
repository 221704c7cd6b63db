/*
 * Runs an action and, when it throws EntityModifiedException, runs it again up to retryCount more
 * times, logging each failed attempt when the plugin container supplies a logger. Other
 * exceptions, and the final failure, propagate to the caller.
 */
using Autofac;
using Plugin.Sdk.Wpf;
using Polly;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace YooKassa.Sdk.Helpers
{
    public static class EntityModifiedHelper
    {
        public static void RetryIfEntityModified(System.Action actionToExecute, int retryCount = 3)
        {
            Policy
                .Handle<EntityModifiedException>()
                .Retry(retryCount, (ex, retryAttempt) =>
                {
                    PluginContext.Container?.Resolve<ILogger>()?
                        .Information(
                            "Получен EntityModifiedException. Попытка {RetryAttempt} выполнить метод не удалась, ошибка: {ErrorMessage}",
                            retryAttempt, ex.Message);
                }).Execute(actionToExecute);
        }
    }
}
