/*
 * Resource service that loads its resources on construction and always reports a light theme.
 */
using Plugin.Sdk.Wpf.Services;

namespace YandexPay.Sdk.Wpf.Resources
{
    public class SimpleResourceService : ResourceService
    {
        public SimpleResourceService()
        {
            Load();
        }

        protected override bool IsDarkTheme => false;
    }
}
