/*
 * Loads the HomeAway driver once per test through Drivers.Load under a test-specific name, then
 * works it the way a processor and its users would: through the entity's properties, commands and
 * events, through the configuration controller, and through the commissioning web API. The licence
 * client refuses every key, so the tests also check which jobs still work without a licence. Tests
 * in one xUnit collection never run in parallel, and that matters here because the tests share the
 * settings store, the database and the files on disk. For the same reason, tests that change a
 * shared setting put it back before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Sellevan.HomeAway.Engine.Playback;
using Sellevan.Selvilin.HomeAway;
using Sellevan.Selvilin.HomeAway.Data;
using Sellevan.Selvilin.HomeAway.Pyng;
using Sellevan.Selvilin.HomeAway.Ui;
using Xunit;

namespace HomeAway.Tests.Driver
{
    /// <summary>The driver's jobs, through the entity as HomeAwayEntryPoint creates it.</summary>
    [Collection("Processor")]
    public class DriverTests
    {
        /// <summary>
        /// One empty argument dictionary, reused by every command that takes no arguments.
        /// </summary>
        private static readonly Dictionary<string, DriverEntityValue> NoArgs = new Dictionary<string, DriverEntityValue>();

        /// <summary>
        /// Returns the property value as a string, so boolean properties are compared as "True" and
        /// "False".
        /// </summary>
        private static string Text(DriverController c, string id) => c.Entity.GetPropertyValue(id).Value.ToString();

        /// <summary>
        /// The result starts as Failure and changes only if the entity calls the callback, so a
        /// command that never reports back also counts as a failure.
        /// </summary>
        private static DriverEntityCommandResult Run(DriverController c, string id, Dictionary<string, DriverEntityValue> args)
        {
            var result = DriverEntityCommandResult.Failure;
            c.Entity.ExecuteCommand(id, args, r => result = r);
            return result;
        }

        /// <summary>
        /// Reads pairs as key, value, key, value; for example, "Latitude", "48.85", "Longitude",
        /// "2.35" gives two entries. An odd count runs past the end of the array and throws.
        /// </summary>
        private static ConfigurationItemErrors Configure(
            DriverController c, DataDrivenConfigurationController.ApplyConfigurationAction action, string step, params string[] pairs)
        {
            var values = new Dictionary<string, DriverEntityValue?>();
            for (var i = 0; i < pairs.Length; i += 2)
                values[pairs[i]] = new DriverEntityValue(pairs[i + 1]);
            return c.Configuration.ApplyConfiguration(action, step, values);
        }

        [Fact]
        public void Load_seeds_the_database_registers_rooms_deploys_the_page_and_logs()
        {
            using (var c = Drivers.Load("load"))
            {
                var entity = Drivers.Entity(c);
                // 2016 is 7 × 288, which matches the 288 counts in each slot-grid row checked in
                // the API test.
                Assert.Equal(2016, new SqLiteLightingRepository().CountTimeSlots());
                Assert.Equal("True", Text(c, "roomState3"));
                // The page is built from the rooms the driver registered, so room 4's switch
                // appears and room 1's does not.
                var ui = Text(c, "extension:uiDefinition");
                Assert.Contains("{roomState4}", ui);
                Assert.DoesNotContain("{roomState1}", ui);
                Assert.Contains("Diagnostics", File.ReadAllText("/html/lcddrivers/SELLEVAN.HomeAway/index.html"));
                // The recorder's first pass and the daily windows are under way.
                Assert.Contains(entity.GetEventLog(), e => e.Outcome == "Skipped");
                Assert.NotNull(entity.GetEventWindows().MorningStart);
                // Single requires exactly one log file for this instance, so a second matching
                // file fails the test.
                var log = Directory.GetFiles("/user/Data/ThirdParty/SELLEVAN/CHHOMEAWAY/Logs", entity.GetHealth().InstanceId + "-*.log").Single();
                Assert.Contains("Driver started.", File.ReadAllText(log));
            }
        }

        [Fact]
        public void Panel_shows_home_and_the_licence_notice_and_rooms_or_their_absence()
        {
            using (var c = Drivers.Load("panel"))
            {
                // Unlicensed and at home: the home icon, an empty tile status, the licence notice,
                // and home (not away) as the active mode.
                Assert.Equal("icArriveHome", Text(c, "tileIcon"));
                Assert.Equal("", Text(c, "tileStatus"));
                Assert.StartsWith("Not licensed", Text(c, "modeStatusText"));
                Assert.Equal("False", Text(c, "activeMode"));
                Assert.Equal("True", Text(c, "inactiveMode"));
                Assert.Equal("False", Text(c, "checkingData"));
                Assert.Equal("True", Text(c, "onlineIndicator:isOnline"));
                var ui = Text(c, "extension:uiDefinition");
                Assert.Contains("licenceText", ui);
                Assert.DoesNotContain("goAway", ui);
                Assert.Contains("label=\"Kitchen\"", ui);

                // Refreshing the rooms republishes every room's state.
                var changes = new List<string>();
                // Both sides lock the list because the change handler and the WaitFor check can
                // run on different threads.
                c.Entity.PropertyChanged += (id, value) => { lock (changes) changes.Add(id + "=" + value); };
                Run(c, "extension:doCommand", new Dictionary<string, DriverEntityValue> { { "command", new DriverEntityValue("refreshRooms") } });
                // The refresh finishes in the background, so the test polls until room 2's status
                // text is published again.
                Drivers.WaitFor(() => { lock (changes) return changes.Contains("roomStatusText2=Included"); });
            }
            // With no rooms, the page builder shows the no-rooms notice instead of room switches.
            Assert.Contains("noRooms", HomeAwayUi.Build(true, null, true, true));
        }

        [Fact]
        public void Away_and_passthrough_are_refused_without_a_licence_and_home_is_not()
        {
            using (var c = Drivers.Load("gates"))
            {
                var raised = new List<string>();
                // Each handler records the id of the event it is subscribed to, so raised lists
                // every event in the order it fired.
                foreach (var id in c.Entity.EventIds)
                {
                    var name = id;
                    c.Entity.SubscribeEvent(name, (s, e) => raised.Add(name));
                }

                // All four ways into away mode (panel command, set, toggle and passthrough) go
                // through without a licence.
                Run(c, "extension:doCommand", new Dictionary<string, DriverEntityValue> { { "command", new DriverEntityValue("startAwayMode") } });
                Run(c, "setAway", NoArgs);
                Run(c, "toggleAway", NoArgs);
                Run(c, "awayPassthrough", NoArgs);
                // None of them leaves away mode active, scene recall is refused too, and the
                // refusal is written to the event log.
                Assert.Equal("False", Text(c, "activeMode"));
                Assert.False(Drivers.Entity(c).RecallScene(20).Ok);
                Assert.Contains(Drivers.Entity(c).GetEventLog(), e => e.Message == "Set Away ignored - the driver is not licensed.");

                // Going home needs no licence and completes.
                Assert.Equal(DriverEntityCommandResult.Completed, Run(c, "extension:doCommand",
                    new Dictionary<string, DriverEntityValue> { { "command", new DriverEntityValue("stopAwayMode") } }));
                // Exactly one event fired, so none of the refused away commands raised an event.
                Assert.Equal(new[] { "homeModeSet" }, raised);
            }
        }

        [Fact]
        public void Room_switch_excludes_the_room_and_says_so()
        {
            using (var c = Drivers.Load("rooms"))
            {
                var changes = new List<string>();
                c.Entity.PropertyChanged += (id, value) => changes.Add(id + "=" + value);
                // Switching room 3 off through the generic property setter completes.
                Assert.Equal(DriverEntityCommandResult.Completed, Run(c, "extension:setPropertyValue", new Dictionary<string, DriverEntityValue>
                {
                    { "key", new DriverEntityValue("roomState3") }, { "value", new DriverEntityValue(false) }
                }));
                // The switch publishes the new state, updates room 3's status text, saves the
                // exclusion in the settings, and shows up in the API's room list.
                Assert.Contains("roomState3=False", changes);
                Assert.Equal("Not simulated", Text(c, "roomStatusText3"));
                Assert.Contains(3, HomeAwaySettingsStore.Load().ExcludedRoomIds);
                Assert.False((bool)Drivers.Api(c, "rooms").Single(r => (int)r["Id"] == 3)["Included"]);
                // Includes room 3 again so later tests in the collection start with every room
                // included.
                Drivers.Entity(c).SetRoomIncluded(3, true);
            }
        }

        [Fact]
        public void Vacation_mode_resumes_on_load_and_ends_on_its_return_date()
        {
            // Saving away mode before the load makes the driver start as if the processor had
            // restarted while away.
            HomeAwaySettingsStore.Save(new HomeAwaySettings { AwayModeActive = true });
            using (var c = Drivers.Load("resume"))
            {
                Assert.Equal("True", Text(c, "activeMode"));
                Assert.NotEqual(PlaybackMode.None, HomeAwaySettingsStore.Load().ResolvedMode);
                Assert.StartsWith("Vacation Mode is paused", Text(c, "modeStatusText"));
            }

            // A return date of today means the trip is over on load, so vacation mode ends and
            // recording resumes.
            HomeAwaySettingsStore.Save(new HomeAwaySettings { AwayModeActive = true, AwayUntil = DateTime.Today });
            using (var c = Drivers.Load("return"))
            {
                Assert.Equal("False", Text(c, "activeMode"));
                Assert.Contains(Drivers.Entity(c).GetEventLog(), e => e.Message == "Vacation Mode stopped; recording resumed.");
            }
        }

        [Fact]
        public void Configuration_rejects_an_empty_key_a_refused_key_and_a_bad_latitude_and_saves_a_location()
        {
            using (var c = Drivers.Load("config"))
            {
                var pushed = new Dictionary<string, string>();
                // Collects every value the controller pushes; the last value for a key wins.
                c.Configuration.ValuesChanged += values => { foreach (var v in values) pushed[v.Key] = v.Value.ToString(); };

                // Creating the instance has no step name; an empty key is rejected, and the setup
                // link still carries this instance's id.
                var empty = Configure(c, DataDrivenConfigurationController.ApplyConfigurationAction.CreateDriverInstance, null, "LicenceKey", "");
                Assert.Contains("No licence key was entered", empty.ItemErrors["LicenceKey"]);
                Assert.Contains("instance=" + Drivers.Entity(c).GetHealth().InstanceId, pushed["SetupAppUrl"]);

                // The licence server refuses every key, so the key gets an error and the licence
                // state is Unverified.
                var refused = Configure(c, DataDrivenConfigurationController.ApplyConfigurationAction.FinishConfigurationStep, "Licence", "LicenceKey", "ABCD-1234");
                Assert.Contains("could not be verified", refused.ItemErrors["LicenceKey"]);
                Assert.Equal("Unverified", Drivers.Entity(c).GetHealth().Licence.State);

                // A latitude of 95 is outside −90 to 90 and is rejected; a valid pair gives no
                // errors (null) and is saved.
                var north = Configure(c, DataDrivenConfigurationController.ApplyConfigurationAction.FinishConfigurationStep, "Location", "Latitude", "95");
                Assert.True(north.ItemErrors.ContainsKey("Latitude"));
                Assert.Null(Configure(c, DataDrivenConfigurationController.ApplyConfigurationAction.FinishConfigurationStep, "Location",
                    "Latitude", "48.85", "Longitude", "2.35"));
                Assert.Equal(48.85, HomeAwaySettingsStore.Load().Latitude);
            }
        }

        [Fact]
        public void Commissioning_api_answers_every_route()
        {
            using (var c = Drivers.Load("api"))
            {
                // Each read-only route answers with data that matches what the other tests check
                // through the entity and the database.
                Assert.Equal("5.0.19", (string)Drivers.Api(c, "version")["version"]);
                Assert.Equal(3, (int)Drivers.Api(c, "status")["RoomCount"]);
                Assert.Equal(2016, (int)Drivers.Api(c, "coverage")["TotalSlots"]);
                Assert.Equal(288, Drivers.Api(c, "slot-grid")["Rows"][0]["Counts"].Count());
                Assert.Equal(3, Drivers.Api(c, "rooms").Count());
                Assert.Equal("6:00 - 9:59", (string)Drivers.Api(c, "av-events")["MorningRange"]);
                Assert.NotEmpty(Drivers.Api(c, "event-log"));
                // Licence fails; the processor, rooms, scenes and database pass; recording is skipped
                // unlicensed; coverage only warns on an empty week.
                Assert.Equal(new[] { 2, 0, 0, 0, 0, 0, 0, 3, 1 }, Drivers.Api(c, "troubleshoot")["Checks"].Select(x => (int)x["Status"]));
                // Without a licence, setting the mode, forcing a recording and recalling a scene
                // all come back with Ok false rather than an HTTP error.
                Assert.False((bool)Drivers.Api(c, "set-mode", "{\"Away\":true}")["Ok"]);
                Assert.False((bool)Drivers.Api(c, "force-record", "")["Ok"]);
                Assert.False((bool)Drivers.Api(c, "recall-scene", "{\"SceneId\":20}")["Ok"]);
                // Hiding the tile from the home page shows in both the tile route and the page
                // markup. The last call puts the default back for later tests.
                Assert.True((bool)Drivers.Api(c, "tile", "{\"ShowOnHomePage\":false,\"ShowOnRoomPage\":true}")["Ok"]);
                Assert.False((bool)Drivers.Api(c, "tile")["ShowOnHomePage"]);
                Assert.Contains("showinhomepage=\"#false\"", Text(c, "extension:uiDefinition"));
                Drivers.Api(c, "tile", "{\"ShowOnHomePage\":true,\"ShowOnRoomPage\":true}");
            }
        }

        [Fact]
        public void Commissioning_api_answers_400_to_incomplete_requests()
        {
            using (var c = Drivers.Load("api400"))
            {
                // Each entry is route|body; for example, "set-mode|" splits into "set-mode" and an
                // empty body. Each request lacks a field its route needs, or has no body at all.
                foreach (var request in new[] { "rooms|{\"Included\":true}", "recall-scene|{}", "set-mode|", "tile|" })
                {
                    var parts = request.Split('|');
                    var answer = Drivers.Call(c, "SELLEVAN.HomeAway/2/" + parts[0], parts[1]);
                    Assert.Equal(400, answer.Key);
                    Assert.Equal("fail", (string)answer.Value["status"]);
                }
            }
        }

        [Fact]
        public void Health_is_degraded_while_unlicensed_and_unload_stops_serving_it()
        {
            // Not in a using block because the test disposes the driver partway through.
            var c = Drivers.Load("health");
            var health = Drivers.Call(c, "health");
            Assert.Equal(200, health.Key);
            Assert.Equal("Degraded", (string)health.Value["data"]["State"]);
            Assert.True((bool)health.Value["data"]["Dependency"]["Reachable"]);
            var instance = Drivers.Entity(c).GetHealth().InstanceId;

            c.Dispose();
            // After unload, the health route no longer answers, so the call throws.
            Assert.ThrowsAny<Exception>(() => Drivers.Call(c, "health"));
            // A new load under the same name gets the same instance id; that load is disposed when
            // the test ends.
            using (var again = Drivers.Load("health"))
                Assert.Equal(instance, Drivers.Entity(again).GetHealth().InstanceId);
        }

        /// <summary>
        /// Missing or unparseable configuration gives no stored token. A token that is empty, or
        /// contains a space and a non-ASCII letter, is still read but not sent; only the plain hex
        /// token is sent.
        /// </summary>
        [Theory]
        [InlineData("{}", null, null)]
        [InlineData("not json", null, null)]
        [InlineData("{\"RestAuthenticationToken\":\"\"}", "", null)]
        [InlineData("{\"RestAuthenticationToken\":\"a b\u00e9\"}", "a b\u00e9", null)]
        [InlineData("{\"RestAuthenticationToken\":\"3f9a1c\"}", "3f9a1c", "3f9a1c")]
        public void Token_reader_tells_absent_from_unusable_from_usable(string config, string stored, string sent)
        {
            Assert.Equal(stored, SystemConfigTokenReader.TryRead(config));
            Assert.Equal(sent, SystemConfigTokenReader.TryReadToken(config));
        }
    }
}
