using System;
using Sellevan.Crestron.Cws;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;
using Sellevan.Selvilin.HomeAway.Licensing;

namespace Sellevan.Selvilin.HomeAway.Startup
{
    /// <summary>
    /// The licensed product's app for one driver instance, and the addresses the configuration
    /// pages publish.
    /// </summary>
    public sealed class ProductWrapperManager : IDisposable
    {
        private readonly ILog _log;
        private readonly string _instanceId;
        private LicencingServerClient _client;

        /// <remarks>The app is a page that reaches the instance's API itself, so the CWS controller is not needed here.</remarks>
        public ProductWrapperManager(ILog log, string instanceId, CwsController cws)
        {
            _log = log;
            _instanceId = instanceId;
        }

        /// <summary>
        /// Deploys the app for a licensed client and hands its address to <paramref name="onDeployed"/>.
        /// </summary>
        public void Deploy(LicencingServerClient client, Action<string> onDeployed)
        {
            _client = client;
            AppDeployer.Deploy();
            _log.Event(LogEventLevel.Info, "Product app deployed at {Url}.", BuildAppUrl());
            if (onDeployed != null)
            {
                onDeployed(BuildAppUrl());
            }
        }

        /// <summary>The product app's address, or null until it is deployed.</summary>
        public string BuildAppUrl()
        {
            return _client == null ? null : BuildSetupAppUrl();
        }

        /// <summary>The setup page's address under the web route, for this instance.</summary>
        public string BuildSetupAppUrl()
        {
            return CrestronFileHelperClass.BaseWebRoute + AppDeployer.AppFolder + AppDeployer.PageName
                   + "?instance=" + Uri.EscapeDataString(_instanceId);
        }

        public void Dispose()
        {
            _client = null;
        }
    }
}
