// Backend replacement: the exception paths of the stand-in for CalvaTo's backend (the app's
// configuration with the exception types, the terminals of free exceptions, free exceptions and
// image files), answered from the state and changing it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Backend.Server;

namespace Backend
{
    public partial class State
    {
        /// <summary>
        /// Free exceptions as the app sent them, with the user and the time they came.
        /// </summary>
        public List<JsonObject> SentExceptions { get; set; } = new List<JsonObject>();

        /// <summary>
        /// Uploaded images by their uri ("files/1"): content type and base64 data.
        /// </summary>
        public Dictionary<string, JsonObject> Files { get; set; } = new Dictionary<string, JsonObject>();
    }

    public static class ExceptionsApi
    {
        public static void Map(WebApplication app, State s)
        {
            app.MapGet("/mob/config", () => { lock (s) { return Config(s); } });
            app.MapGet("/mob/exceptions/places", () => { lock (s) { return Reply(new { places = s.Places.Where(p => p.IsTerminal == true) }); } });
            app.MapPost("/mob/exceptions", (JsonObject e, HttpContext c) => { lock (s) { return NewException(s, e, c.Items["user"] as string); } });
            app.MapPost("/mob/files", (JsonObject f) => { lock (s) { return NewFile(s, f); } });
        }

        private static IResult Config(State s)
        {
            return Reply(new
            {
                deliveryMethods = s.DeliveryMethods ?? new JsonArray(),
                deliveryPlacements = s.DeliveryPlacements ?? new JsonArray(),
                exceptionTypes = s.ExceptionTypes ?? new JsonArray()
            });
        }

        private static JsonNode ExceptionType(State s, string code)
        {
            return s.ExceptionTypes?.FirstOrDefault(t => (string)t["code"] == code);
        }

        /// <summary>
        /// Stores a free exception that has codes and a known type, with the terminal when the
        /// type asks for one. The answer tells the type's instruction when the codes have now had
        /// this exception as many times as the type allows ("enoughAfter").
        /// </summary>
        private static IResult NewException(State s, JsonObject e, string user)
        {
            var code = (string)e["code"];
            var type = ExceptionType(s, code);
            if (type == null)
            {
                return Problem(400, "unknown-exception", "Tuntematon poikkeama", $"Poikkeamaa \"{code}\" ei ole");
            }
            var barcodes = (e["barcodes"]?.AsArray() ?? new JsonArray()).Select(b => (string)b).Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
            if (barcodes.Count == 0)
            {
                return Problem(400, "no-barcodes", "Kollikoodi puuttuu", "Poikkeamalle ei annettu kollikoodeja");
            }
            var terminalId = (int?)e["terminalPlaceId"];
            if ((bool?)type["requiresTerminal"] == true && s.Place(terminalId)?.IsTerminal != true)
            {
                return Problem(400, "terminal-missing", "Terminaali puuttuu", $"Poikkeama \"{code}\" vaatii terminaalin");
            }
            foreach (var image in (e["images"]?.AsArray() ?? new JsonArray()).Where(i => i?["imageData"]?["base64"] != null))
            {
                try
                {
                    Convert.FromBase64String((string)image["imageData"]["base64"]);
                }
                catch (FormatException)
                {
                    return Problem(400, "invalid-image", "Virheellinen kuva", "Kuvan base64-data ei kelpaa");
                }
            }
            var stored = (JsonObject)e.DeepClone();
            stored["user"] = user;
            stored["receivedDt"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            s.SentExceptions.Add(stored);
            Console.WriteLine($"  exception {code} stored for {string.Join(", ", barcodes)}" + (terminalId != null ? $", terminal {terminalId}" : "") + $", {e["images"]?.AsArray().Count ?? 0} photos, {e["signatures"]?.AsArray().Count ?? 0} signatures");

            object enough = null;
            var enoughAfter = (int?)type["enoughAfter"];
            if (enoughAfter != null)
            {
                var times = barcodes.Select(b => s.SentExceptions.Count(x => (string)x["code"] == code
                    && (x["barcodes"]?.AsArray() ?? new JsonArray()).Any(xb => (string)xb == b))).Max();
                if (times >= enoughAfter)
                {
                    enough = new { code = code, instruction = (string)type["enoughInstruction"] };
                }
            }
            return Reply(new { enough = enough });
        }

        /// <summary>
        /// Stores an image given as base64 data and answers the uri it is known by.
        /// </summary>
        private static IResult NewFile(State s, JsonObject f)
        {
            var data = (string)f["base64"];
            try
            {
                if (string.IsNullOrEmpty(data) || Convert.FromBase64String(data).Length == 0)
                {
                    return Problem(400, "invalid-image", "Virheellinen kuva", "Kuvassa ei ole dataa");
                }
            }
            catch (FormatException)
            {
                return Problem(400, "invalid-image", "Virheellinen kuva", "Kuvan base64-data ei kelpaa");
            }
            var uri = "files/" + (s.Files.Count + 1);
            s.Files[uri] = new JsonObject
            {
                ["contentType"] = (string)f["h"]?["Content-Type"],
                ["base64"] = data
            };
            return Reply(new { imageUri = uri });
        }
    }
}
