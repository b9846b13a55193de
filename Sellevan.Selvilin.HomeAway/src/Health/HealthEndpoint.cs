/*
 * Serves a driver health report as JSON on a CWS route. The constructor checks both arguments,
 * keeps the source and registers Handle with the controller, ignoring any exception from
 * registration. Each request calls GetHealth and sends its result with HTTP 200 and status
 * "success". If GetHealth throws, the request gets HTTP 500, status "error" and the root
 * exception's message.
 */
using System;
using Newtonsoft.Json;
using Sellevan.Crestron.Cws;
using Sellevan.Cws.Interfaces;

namespace Sellevan.Selvilin.Health
{
    /// <summary>
    /// Registers the shared "health" CWS route.
    /// </summary>
    public class HealthEndpoint
    {
        public const string RouteName = "health";

        private readonly IHealthSource _source;

        public HealthEndpoint(CwsController controller, IHealthSource source)
        {
            if (controller == null) throw new ArgumentNullException("controller");
            if (source == null) throw new ArgumentNullException("source");
            _source = source;

            try
            {
                // If registration throws, the object still exists but Handle is never wired to the
                // route.
                controller.RegisterHandler(RouteName, Handle);
            }
            catch (Exception)
            {
                // Best effort – a duplicate/unsupported registration must never break the driver.
            }
        }

        private void Handle(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                Respond(response, 200, "success", _source.GetHealth());
            }
            catch (Exception e)
            {
                // GetBaseException unwraps inner exceptions, so the client sees the root cause
                // rather than a wrapper message.
                Respond(response, 500, "error", e.GetBaseException().Message);
            }
        }

        private static void Respond(IHttpCwsResponse response, int status, string apiStatus, object data)
        {
            response.SetStatusCode(status);
            response.SetContentType("application/json");
            // The anonymous object serializes to an envelope such as
            // {"status":"error","data":"message"}.
            response.SetContent(JsonConvert.SerializeObject(new { status = apiStatus, data = data }));
        }
    }
}
