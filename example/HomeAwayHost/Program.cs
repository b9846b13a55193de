// The host's part, for running the driver here: Crestron Home, which loads the driver on a processor, is
// not available, so this example creates the driver through its entry point, applies its configuration,
// prints all it raises, serves the processor's web root (/html) beside the CWS stand-in, and runs typed lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Sellevan.Crestron.Cws;
using Sellevan.Selvilin.HomeAway;

namespace HomeAwayHost
{
    internal static class Program
    {
        private const string Help =
            "Type: get <propertyId> | do <commandId> [name=value ...] | config create|update|<stepId> [name=value ...] | quit\n" +
            "  e.g. do extension:doCommand command=startAwayMode | do extension:setPropertyValue key=roomState3 value=false";

        /// <summary>
        /// Main creates the driver with driver id "host" and a data folder under the temp
        /// directory, subscribes to everything it can raise, serves the web root, applies the
        /// create step, then runs typed lines until "quit" or end of input, and returns 0.
        /// </summary>
        private static int Main(string[] args)
        {
            var controller = new HomeAwayEntryPoint().CreateDriverControllerInstance(
                new DriverControllerCreationArgs("host", Path.Combine(Path.GetTempPath(), "homeaway-host")));
            var entity = controller.Entity;

            // The handlers are attached before the create step, so values and definition changes
            // raised while the instance is being created are printed too.
            entity.PropertyChanged += (id, value) => Print("property", id + " = " + Show(value));
            entity.DefinitionChanged += (s, e) => Print("definition", "changed");
            controller.Configuration.ValuesChanged += values =>
            {
                foreach (var value in values) Print("config", value.Key + " = " + Show(value.Value));
            };
            // Each handler captures its own event id, so every event prints the name it was
            // subscribed under.
            foreach (var id in entity.EventIds)
            {
                var name = id;
                entity.SubscribeEvent(name, (s, e) => Print("event", name));
            }

            // The prefix uses the port from CwsController.Port, so the setup page and the API sit
            // on the same origin on the loopback address.
            var web = ServeWebRoot("http://127.0.0.1:" + CwsController.Port + "/", "/html");
            // Command-line arguments are read as name=value pairs for the create step.
            Configure(controller, "create", args);
            Console.WriteLine(Help);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A single word shows the help, including a bare "get" or "do".
                if (words.Length < 2)
                {
                    Console.WriteLine(Help);
                }
                else if (words[0] == "get")
                {
                    Print("value", words[1] + " = " + Show(entity.GetPropertyValue(words[1])));
                }
                else if (words[0] == "do")
                {
                    // Argument values are typed by Parse. For example, "key=roomState3
                    // value=false" gives a string "roomState3" and a bool false. A repeated name
                    // makes ToDictionary throw.
                    var arguments = Pairs(words.Skip(2)).ToDictionary(p => p.Key, p => Parse(p.Value));
                    // The result is printed whenever the entity calls back, which need not be
                    // before the next line is read.
                    entity.ExecuteCommand(words[1], arguments, result => Print("result", words[1] + ": " + result));
                }
                else if (words[0] == "config")
                {
                    Configure(controller, words[1], words.Skip(2));
                }
                else
                {
                    Console.WriteLine(Help);
                }
            }

            // The controller is disposed before the web server stops, so its notifications end
            // first.
            controller.Dispose();
            web.Stop();
            return 0;
        }

        /// <summary>Applies a configuration step: "create", "update" or the id of a step being finished.</summary>
        private static void Configure(DriverController controller, string step, IEnumerable<string> pairs)
        {
            // Any word other than "create" or "update" is taken as the id of the step to finish.
            var action = step == "create" ? DataDrivenConfigurationController.ApplyConfigurationAction.CreateDriverInstance
                : step == "update" ? DataDrivenConfigurationController.ApplyConfigurationAction.UpdateConfiguration
                : DataDrivenConfigurationController.ApplyConfigurationAction.FinishConfigurationStep;
            // Configuration values are always passed as strings, unlike command arguments, which
            // go through Parse.
            var values = Pairs(pairs).ToDictionary(p => p.Key, p => (DriverEntityValue?)new DriverEntityValue(p.Value));
            // A step id is passed only when finishing a step, and null otherwise.
            var errors = controller.Configuration.ApplyConfiguration(action, action == DataDrivenConfigurationController.ApplyConfigurationAction.FinishConfigurationStep ? step : null, values);
            // A null result means the values were accepted. Otherwise each rejected item is shown
            // as name: message.
            Print("configure", step + ": " + (errors == null ? "accepted"
                : "rejected - " + string.Join("; ", errors.ItemErrors.Select(e => e.Key + ": " + e.Value))));
        }

        /// <summary>Serves the files under <paramref name="root"/>, as the processor's web server does.</summary>
        private static HttpListener ServeWebRoot(string prefix, string root)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        var path = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
                        if (File.Exists(path))
                        {
                            var body = File.ReadAllBytes(path);
                            // Only names ending in .html are served as HTML, and everything else
                            // as raw bytes.
                            context.Response.ContentType = path.EndsWith(".html") ? "text/html; charset=utf-8" : "application/octet-stream";
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                        // The response is closed in both branches, so a 404 is also completed.
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // A stopped listener ends the loop; a failed request is dropped.
                    }
                }
            }) { IsBackground = true }.Start();
            Print("web", "setup page and API on " + prefix);
            return listener;
        }

        /// <summary>
        /// Each word is split at its first '=' only. "a=b=c" gives a with value "b=c", and "flag"
        /// gives flag with an empty value.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Pairs(IEnumerable<string> words)
        {
            return words.Select(w => w.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(p[0], p.Length > 1 ? p[1] : string.Empty));
        }

        /// <summary>
        /// Bool is tried first, then int, then string. "True" gives a bool, "42" gives an int, and
        /// "4.5" stays a string.
        /// </summary>
        private static DriverEntityValue Parse(string text)
        {
            bool flag;
            int number;
            return bool.TryParse(text, out flag) ? new DriverEntityValue(flag)
                : int.TryParse(text, out number) ? new DriverEntityValue(number)
                : new DriverEntityValue(text);
        }

        private static string Show(DriverEntityValue? value)
        {
            // Line breaks are flattened, so a multi-line value such as a UI definition prints on
            // one line.
            var text = value.HasValue ? value.Value.ToString().Replace("\n", " ").Replace("\r", "") : "(none)";
            // Text over 160 characters is cut to 160 and followed by its full length.
            return text.Length > 160 ? text.Substring(0, 160) + "... (" + text.Length + " chars)" : text;
        }

        private static void Print(string what, string text)
        {
            // The tag is padded to 10 characters, so the texts line up.
            Console.WriteLine("[host] " + what.PadRight(10) + " " + text);
        }
    }
}
