/*
 * Maps each commissioning route under the given prefix to a handler that calls the
 * ICommissioningHost and writes a JSON envelope of the form {status, data}. Every handler runs
 * inside Guard, so an exception becomes a 500 with status "error" and the innermost exception
 * message as data. The rooms and tile routes return current values for any method other than POST
 * and apply a change on POST. Set-mode and recall-scene read a JSON body whatever the method, and
 * the other routes ignore the body. Missing or invalid input gets a 400 with status "fail" and a
 * message.
 */
using System;
using Sellevan.Selvilin.HomeAway.Commissioning;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.Crestron.Cws;
using Newtonsoft.Json;

namespace Sellevan.Selvilin.HomeAway.Cws
{
    /// <summary>
    /// The local commissioning web UI's API, served by the driver's own Crestron Web Service.
    /// </summary>
    public class CommissioningApi
    {
        private readonly ICommissioningHost _host;

        /// <summary>
        /// Routes are formed by plain concatenation. A prefix of "api/" yields "api/status", while
        /// a prefix without a trailing separator is joined directly to the route name.
        /// </summary>
        public CommissioningApi(CwsController controller, ICommissioningHost host, string routePrefix)
        {
            _host = host;
            controller.RegisterHandler(routePrefix + "version", HandleVersion);
            controller.RegisterHandler(routePrefix + "status", HandleStatus);
            controller.RegisterHandler(routePrefix + "coverage", HandleCoverage);
            controller.RegisterHandler(routePrefix + "slot-grid", HandleSlotGrid);
            controller.RegisterHandler(routePrefix + "rooms", HandleRooms);
            controller.RegisterHandler(routePrefix + "av-events", HandleEventWindows);
            controller.RegisterHandler(routePrefix + "event-log", HandleEventLog);
            controller.RegisterHandler(routePrefix + "troubleshoot", HandleTroubleshoot);
            controller.RegisterHandler(routePrefix + "set-mode", HandleSetMode);
            controller.RegisterHandler(routePrefix + "force-record", HandleForceRecord);
            controller.RegisterHandler(routePrefix + "recall-scene", HandleRecallScene);
            controller.RegisterHandler(routePrefix + "tile", HandleTile);
        }

        private void HandleVersion(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, new { version = _host.DriverVersion }));
        }

        private void HandleStatus(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetStatus()));
        }

        private void HandleCoverage(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetCoverage()));
        }

        private void HandleSlotGrid(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetSlotGrid()));
        }

        private void HandleRooms(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // Any method other than POST, such as GET or PUT, returns the room list unchanged.
                if (!IsPost(request))
                {
                    Respond(response, 200, ApiStatus.Success, _host.GetRooms());
                    return;
                }

                var change = Deserialize<SetRoomRequest>(request);
                // An empty body gives null here. An omitted id deserialises to 0, so both cases
                // are answered with a 400.
                if (change == null || change.RoomId <= 0)
                {
                    Respond(response, 400, ApiStatus.Fail, "The request needs a room id.");
                    return;
                }
                // The host's result becomes the data field even when it reports a failure; the
                // HTTP status is still 200.
                Respond(response, 200, ApiStatus.Success, _host.SetRoomIncluded(change.RoomId, change.Included));
            });
        }

        private void HandleTile(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!IsPost(request))
                {
                    Respond(response, 200, ApiStatus.Success, _host.GetTile());
                    return;
                }
                var settings = Deserialize<TileSettings>(request);
                // Only a missing or empty body is rejected. A body of {} deserialises with both
                // flags false and is applied.
                if (settings == null)
                {
                    Respond(response, 400, ApiStatus.Fail, "The request needs the tile settings.");
                    return;
                }
                Respond(response, 200, ApiStatus.Success, _host.SetTile(settings));
            });
        }

        private void HandleEventWindows(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetEventWindows()));
        }

        private void HandleEventLog(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.GetEventLog()));
        }

        private void HandleTroubleshoot(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.RunTroubleshooter()));
        }

        private void HandleSetMode(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // No method check is made, so a GET that carries a body can change the mode too.
                var mode = Deserialize<SetModeRequest>(request);
                if (mode == null)
                {
                    Respond(response, 400, ApiStatus.Fail, "The request needs to say whether to go away.");
                    return;
                }
                Respond(response, 200, ApiStatus.Success, _host.SetAwayMode(mode.Away));
            });
        }

        private void HandleForceRecord(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, _host.ForceRecord()));
        }

        private void HandleRecallScene(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                var recall = Deserialize<RecallSceneRequest>(request);
                // A missing body and a SceneId of zero or less are both answered with a 400 before
                // the host is called.
                if (recall == null || recall.SceneId <= 0)
                {
                    Respond(response, 400, ApiStatus.Fail, "The request needs a scene id to recall.");
                    return;
                }
                Respond(response, 200, ApiStatus.Success, _host.RecallScene(recall.SceneId));
            });
        }

        private static bool IsPost(IHttpCwsRequest request)
        {
            // The comparison ignores case, so "post" is treated as POST.
            return string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The exception message goes to the client as data. Malformed JSON makes JsonConvert
        /// throw, which surfaces here as a 500 rather than a 400.
        /// </summary>
        private static void Guard(IHttpCwsResponse response, Action body)
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                Respond(response, 500, ApiStatus.Error, ex.GetBaseException().Message);
            }
        }

        private static T Deserialize<T>(IHttpCwsRequest request) where T : class
        {
            var contents = request.GetContents();
            // A null or empty body maps to null, so handlers can answer 400 instead of acting on a
            // default object. A body of the JSON literal null also yields null.
            return string.IsNullOrEmpty(contents) ? null : JsonConvert.DeserializeObject<T>(contents);
        }

        /// <summary>
        /// The status code and content type are set before the content. The data field may be the
        /// host's object or a plain message string.
        /// </summary>
        private static void Respond(IHttpCwsResponse response, int status, ApiStatus apiStatus, object data)
        {
            response.SetStatusCode(status);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(new
            {
                status = StatusName(apiStatus),
                data = data
            }));
        }

        private static string StatusName(ApiStatus status)
        {
            // Any value other than Success and Fail, Error included, is written as "error".
            switch (status)
            {
                case ApiStatus.Success: return "success";
                case ApiStatus.Fail: return "fail";
                default: return "error";
            }
        }
    }
}
