// Stand-in for the maker's licence-server client and its helpers. This licence server ALWAYS REFUSES:
// nothing ever makes the client licensed.
using System;
using System.Threading.Tasks;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Core.Utils
{
    /// <summary>The maker's HTTP client; the refusing stand-in never calls out.</summary>
    public class SellevanHttpClient
    {
    }
}

namespace Sellevan.Core.Data.Sqlite.Mono
{
    public class SqliteInstanceCreator
    {
        public SqliteInstanceCreator(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    /// <summary>The licence cache's database; nothing is ever cached, so none is made.</summary>
    public class SqliteLicenceClientDbFactory
    {
        public SqliteLicenceClientDbFactory(SqliteInstanceCreator creator)
        {
            Creator = creator;
        }

        public SqliteInstanceCreator Creator { get; private set; }
    }
}

namespace Sellevan.Licencing.Common.Models
{
    public class LicenceCheckResult
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }
}

namespace Sellevan.LicencingServer.Client
{
    /// <summary>A licence client whose server refuses every key.</summary>
    public class LicencingServerClient : IDisposable
    {
        private readonly ILog _log;

        public LicencingServerClient(SellevanHttpClient http, string serverUrl, ILog log,
            SqliteLicenceClientDbFactory dbFactory, string domain, string productId, string licenceKey)
        {
            _log = log;
        }

        public event EventHandler LicensingChanged;

        /// <summary>Always false: no licence is ever valid.</summary>
        public bool Iset
        {
            get { return false; }
        }

        public string LicenceExpire
        {
            get { return null; }
        }

        public string ActiveLicenceKey
        {
            get { return null; }
        }

        /// <summary>Answers refused and raises <see cref="LicensingChanged"/>.</summary>
        public Task<LicenceCheckResult> CheckLicence()
        {
            var result = new LicenceCheckResult
            {
                Status = "refused",
                Message = "No licence server is available, so the licence is refused."
            };
            if (_log != null)
            {
                _log.Event(LogEventLevel.Info, result.Message);
            }
            var handler = LicensingChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return Task.FromResult(result);
        }

        public void Dispose()
        {
            LicensingChanged = null;
        }
    }
}
