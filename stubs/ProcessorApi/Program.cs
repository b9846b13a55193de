// Stands in for the processor's own REST API (https://localhost/cws/api): token sign-in, rooms,
// scenes and scene recall, with rooms and scenes from house.json kept in memory.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

public static class Program
{
    private const string ConfigPath = "/user/Data/Configuration/SystemConfig.cfg";
    private static readonly object Gate = new object();
    private static string _authKey;

    /// <summary>Usage: ProcessorApi [house.json]. Port from PROCESSOR_API_PORT (default 443).</summary>
    public static void Main(string[] args)
    {
        string dataPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "house.json");
        JsonNode house = JsonNode.Parse(File.ReadAllText(dataPath));
        string portText = Environment.GetEnvironmentVariable("PROCESSOR_API_PORT");
        int port = string.IsNullOrEmpty(portText) ? 443 : int.Parse(portText);

        // The processor keeps its API token in its system configuration; the driver reads it from there.
        string token = NewSecret();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, new JsonObject { ["RestAuthenticationToken"] = token }.ToJsonString());

        X509Certificate2 certificate = CreateCertificate();
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.WebHost.ConfigureKestrel(o => o.ListenLocalhost(port, l => l.UseHttps(certificate)));
        WebApplication app = builder.Build();

        // Every route but login needs the last issued auth key.
        app.Use(async (context, next) =>
        {
            string key = context.Request.Headers["Crestron-RestAPI-AuthKey"];
            bool login = context.Request.Path.Equals("/cws/api/login", StringComparison.OrdinalIgnoreCase);

            if (!login && (key == null || key != _authKey))
            {
                context.Response.StatusCode = 401;
                return;
            }

            await next();
        });

        app.MapGet("/cws/api/login", (HttpContext context) =>
        {
            if (context.Request.Headers["Crestron-RestAPI-AuthToken"] != token)
            {
                return Results.StatusCode(401);
            }

            _authKey = NewSecret();
            return Json(new JsonObject { ["version"] = "2.0", ["AuthKey"] = _authKey });
        });

        app.MapGet("/cws/api/rooms", () => Snapshot(house, "rooms"));
        app.MapGet("/cws/api/scenes", () => Snapshot(house, "scenes"));

        app.MapPost("/cws/api/scenes/recall/{id:int}", (int id) =>
        {
            lock (Gate)
            {
                JsonArray scenes = house["scenes"].AsArray();
                JsonNode scene = scenes.FirstOrDefault(s => (int)s["id"] == id);

                if (scene == null)
                {
                    return Results.NotFound();
                }

                // Recalling a scene makes it the room's one active scene.
                foreach (JsonNode other in scenes.Where(s => (int)s["roomId"] == (int)scene["roomId"]))
                {
                    other["status"] = other == scene;
                }
            }

            return Json(new JsonObject { ["status"] = "ok", ["id"] = id });
        });

        app.Start();
        Console.WriteLine("Processor API on https://localhost:" + port + "/cws/api/ - ready");
        app.WaitForShutdown();
    }

    private static IResult Snapshot(JsonNode house, string name)
    {
        lock (Gate)
        {
            return Json(new JsonObject { [name] = house[name].DeepClone() });
        }
    }

    private static IResult Json(JsonObject body)
    {
        return Results.Text(body.ToJsonString(), "application/json");
    }

    private static string NewSecret()
    {
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    }

    /// <summary>Self-signed CN=localhost, re-imported from PFX so Kestrel gets a usable private key.</summary>
    private static X509Certificate2 CreateCertificate()
    {
        using (RSA rsa = RSA.Create(2048))
        {
            CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
            {
                return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            }
        }
    }
}
