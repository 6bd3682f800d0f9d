// Steht für das Community-Backend des HUD (ASH_BACKEND, BfClient): beantwortet /v1/…, /v2/… und die rohen Pfade
// (/auth/…, /public/status, /overlay/…) aus einer JSON-Datei. Schlüssel "METHODE /pfad?query" (erst genau, dann
// ohne Query), Wert = Antwort-Body oder {"status": N, "body": …, "headers": {…}}. Die Datei wird bei jeder Anfrage
// neu gelesen. Schreiben ohne Eintrag → {"ok":true}; Lesen ohne Eintrag → 404 {"error":{"message":…}}.
// "_einmal": ["feld", …] in einem Antwort-Objekt: diese Felder nur in der ersten Antwort auf den Eintrag (etwa Toasts).
// Jede Anfrage ergibt eine Zeile auf stdout: Methode, Pfad mit Query, Body.
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --daten stubs/Backend/daten.json
using System.Text.Json;
using System.Text.Json.Nodes;

Backend.Stellvertreter.Bauen(args, Console.WriteLine).Run();

namespace Backend
{
    public static class Stellvertreter
    {
        static readonly JsonDocumentOptions Lesen = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        /// <summary>Baut den Server; <c>--daten</c> nennt die Datei, <paramref name="log"/> bekommt eine Zeile je Anfrage.</summary>
        public static WebApplication Bauen(string[] args, Action<string> log)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var datei = app.Configuration["daten"] ?? Path.Combine(AppContext.BaseDirectory, "daten.json");
            var beantwortet = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
            app.Run(async ctx =>
            {
                var req = ctx.Request;
                var body = await new StreamReader(req.Body).ReadToEndAsync();
                var pfad = req.Path + req.QueryString;
                log($"{req.Method} {pfad} {body}".TrimEnd());

                var daten = JsonNode.Parse(await File.ReadAllTextAsync(datei), documentOptions: Lesen)!.AsObject();
                var schluessel = new[] { $"{req.Method} {pfad}", $"{req.Method} {req.Path}" }.FirstOrDefault(daten.ContainsKey);
                var antwort = schluessel is null ? null : daten[schluessel];
                int status = 200;
                if (schluessel is null && (HttpMethods.IsGet(req.Method) || HttpMethods.IsHead(req.Method)))
                {
                    status = 404;
                    antwort = new JsonObject { ["error"] = new JsonObject { ["message"] = $"Kein Eintrag für {req.Method} {pfad}" } };
                }
                else if (schluessel is null)
                    antwort = new JsonObject { ["ok"] = true };
                else if (antwort is JsonObject o && o["status"] is JsonValue s && s.TryGetValue(out int n)
                         && o.All(kv => kv.Key is "status" or "body" or "headers"))
                {
                    status = n;
                    antwort = o["body"];
                    if (o["headers"] is JsonObject h)
                        foreach (var (k, v) in h) ctx.Response.Headers[k] = v?.ToString();
                    if (!o.ContainsKey("body")) { ctx.Response.StatusCode = status; return; }
                }
                if (antwort is JsonObject e && e["_einmal"] is JsonArray einmal && e.Remove("_einmal") && !beantwortet.TryAdd(schluessel!, true))
                    foreach (var f in einmal) e.Remove(f!.GetValue<string>());
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync(antwort?.ToJsonString() ?? "null");
            });
            return app;
        }
    }
}
