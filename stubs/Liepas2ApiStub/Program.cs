// Stand-in for the Liepas2 API server, which can't be had here. It recognises no speech and
// synthesizes no voice: it checks what the client sends and answers from it, keeping calls and
// tokens in memory. Settings: User, Password, TokenMinutes, PickupAfterMinutes.
using System.Collections.Concurrent;
using System.Text;
using System.Web;
using Liepas2ApiService;
using Newtonsoft.Json;

// Runs a minimal-API host that keeps all state in memory. `/token` issues access and refresh
// tokens, stored in a dictionary keyed by access token. A filter on the `/api` group admits only
// an unexpired bearer token from that dictionary and passes its user to the handlers. The call
// handlers record each call's latest status by id, so later uploads, status changes and unknown
// ids are answered from that record.
Liepas2ApiStub.StubServer.Create(args).Run();

namespace Liepas2ApiStub
{
    public static class StubServer
    {
        private record Session(string User, string AccessToken, string RefreshToken, DateTime ExpiresAt);

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            string user = app.Configuration["User"] ?? "demo";
            string password = app.Configuration["Password"] ?? "demo";
            double tokenMinutes = app.Configuration.GetValue("TokenMinutes", 60.0);
            int pickupAfterMinutes = app.Configuration.GetValue("PickupAfterMinutes", 5);

            var sessions = new ConcurrentDictionary<string, Session>();
            var calls = new ConcurrentDictionary<int, TaxiCallStatusEnum>();
            int lastCallId = 0;

            app.MapPost("/token", async (HttpRequest request) =>
            {
                // The client sends the form as text/plain, so the raw body is parsed here.
                var form = HttpUtility.ParseQueryString(await ReadText(request));
                Session old = null;
                bool granted = form["client_id"] == "Liepas2" && form["grant_type"] switch
                {
                    "password" => form["username"] == user && form["password"] == password,
                    "refresh_token" => (old = sessions.Values.FirstOrDefault(s => s.RefreshToken == form["refresh_token"])) != null
                                       && sessions.TryRemove(old.AccessToken, out _),
                    _ => false
                };
                if (!granted)
                {
                    return Json(new { error = "invalid_grant", error_description = "Neteisingi prisijungimo duomenys." }, 400);
                }

                var session = new Session(old?.User ?? user, NewToken(), NewToken(), DateTime.UtcNow.AddMinutes(tokenMinutes));
                sessions[session.AccessToken] = session;
                return Json(new Dictionary<string, string>
                {
                    ["access_token"] = session.AccessToken,
                    ["refresh_token"] = session.RefreshToken,
                    [".expires"] = session.ExpiresAt.ToString("r")
                });
            });

            var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            {
                string header = context.HttpContext.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ") || !sessions.TryGetValue(header[7..], out var session) || session.ExpiresAt <= DateTime.UtcNow)
                {
                    return Results.Unauthorized();
                }
                context.HttpContext.Items["user"] = session.User;
                return await next(context);
            });

            api.MapGet("/app/ping", (HttpContext context) => Json($"Prisijungęs {context.Items["user"]}, serverio laikas {DateTime.UtcNow:u}"));

            api.MapPost("/TaxiCallProcessor", async (HttpRequest request) =>
            {
                if (!request.HasFormContentType)
                {
                    return Results.Text("Laukiama multipart užklausos.", statusCode: 400);
                }
                var form = await request.ReadFormAsync();
                var file = form.Files["fileToUpload"];
                if (string.IsNullOrEmpty(form["json"]) || file == null)
                {
                    return Results.Text("Trūksta dalies json arba fileToUpload.", statusCode: 400);
                }
                var audio = new MemoryStream();
                await file.CopyToAsync(audio);
                double? seconds = WaveSeconds(audio.ToArray());
                if (seconds == null)
                {
                    return Results.Text("Failas nėra WAV įrašas.", statusCode: 400);
                }

                var call = JsonConvert.DeserializeObject<TaxiCallRequest>(form["json"]);
                var reply = new TaxiCallResponse { Id = call.Id, IsProcessingSuccessful = true, IsResponseFromClientNeeded = true };
                if (call.Id == null)
                {
                    reply.Id = Interlocked.Increment(ref lastCallId);
                    reply.Status = TaxiCallStatusEnum.Registered;
                    reply.TextToSpeak = $"Gavome {seconds:0.#} s įrašą iš numerio {call.PhoneNumber}. Kur važiuosite?";
                }
                else if (!calls.TryGetValue(call.Id.Value, out var status))
                {
                    reply.IsProcessingSuccessful = false;
                    reply.IsResponseFromClientNeeded = false;
                    reply.IsRedirectionToOperatorNeeded = true;
                    reply.Status = TaxiCallStatusEnum.TransferedToOperator;
                    return Json(reply);
                }
                else if (call.IsNewCallForExistingOrder)
                {
                    reply.Status = TaxiCallStatusEnum.BeingRevoked;
                    reply.IsTaxiRevokingNeeded = true;
                    reply.TextToSpeak = "Ar norite atšaukti užsakymą?";
                }
                else if (status == TaxiCallStatusEnum.BeingRevoked)
                {
                    reply.IsResponseFromClientNeeded = false;
                    reply.IsRedirectionToOperatorNeeded = call.IsTaxiRevokingSuccessful != true;
                    reply.Status = call.IsTaxiRevokingSuccessful == true ? TaxiCallStatusEnum.Revoked : TaxiCallStatusEnum.TransferedToOperator;
                }
                else if (call.IsCarFound == true)
                {
                    reply.IsResponseFromClientNeeded = false;
                    reply.Status = TaxiCallStatusEnum.Active;
                    reply.TextToSpeak = $"Atvyks {call.CarType}, numeris {call.CarNumber}, {call.CarArrivalDateTime:HH:mm}.";
                }
                else
                {
                    reply.Status = TaxiCallStatusEnum.Formed;
                    reply.IsOrderFormationComplete = true;
                    reply.OrderData = new OrderData { PickupAfterMinutes = pickupAfterMinutes, PickupTime = DateTime.Now.AddMinutes(pickupAfterMinutes) };
                    reply.TextToSpeak = $"Užsakymas priimtas, ieškome automobilio per {pickupAfterMinutes} min.";
                }
                calls[reply.Id.Value] = reply.Status.Value;
                return Json(reply);
            });

            api.MapPost("/SynthesizerServiceExecution/{serviceCode}", async (string serviceCode, HttpRequest request) =>
            {
                var synthesize = JsonConvert.DeserializeObject<SynthesizeRequest>(await ReadText(request));
                if (string.IsNullOrEmpty(synthesize?.Text) || synthesize.Speed <= 0)
                {
                    return Results.Text("Tekstas tuščias arba greitis ne didesnis už 0.", statusCode: 400);
                }
                return Results.Bytes(SilentMp3(synthesize.Text.Length * 300 / synthesize.Speed), "audio/mpeg");
            });

            api.MapPut("/TaxiCallProcessor/Status", async (HttpRequest request) =>
            {
                var change = JsonConvert.DeserializeObject<StatusChangeRequest>(await ReadText(request));
                if (!calls.ContainsKey(change.CallId))
                {
                    return Results.Text($"Skambutis {change.CallId} nerastas.", statusCode: 404);
                }
                calls[change.CallId] = change.Status;
                return Results.Text($"Skambučio {change.CallId} būsena: {change.Status}");
            });

            return app;
        }

        private static IResult Json(object value, int statusCode = 200) =>
            Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, statusCode);

        private static Task<string> ReadText(HttpRequest request) => new StreamReader(request.Body).ReadToEndAsync();

        private static string NewToken() => Guid.NewGuid().ToString("N");

        // Length of a RIFF/WAVE recording in seconds, from its fmt and data chunks; null when the
        // bytes are not such a file.
        private static double? WaveSeconds(byte[] wave)
        {
            if (wave.Length < 12 || Encoding.ASCII.GetString(wave, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wave, 8, 4) != "WAVE")
            {
                return null;
            }
            uint byteRate = 0;
            for (long chunk = 12; chunk + 8 <= wave.Length;)
            {
                string id = Encoding.ASCII.GetString(wave, (int)chunk, 4);
                uint size = BitConverter.ToUInt32(wave, (int)chunk + 4);
                if (id == "fmt " && chunk + 20 <= wave.Length)
                {
                    byteRate = BitConverter.ToUInt32(wave, (int)chunk + 16);
                }
                else if (id == "data" && byteRate > 0)
                {
                    return (double)size / byteRate;
                }
                chunk += 8 + size + (size & 1);
            }
            return null;
        }

        // Silent MPEG-1 Layer III frames, 128 kbit/s, 48 kHz, mono: a 4-byte header and zeros,
        // 384 bytes and 24 ms each.
        private static byte[] SilentMp3(int frames)
        {
            var mp3 = new byte[Math.Max(1, frames) * 384];
            for (int frame = 0; frame < mp3.Length; frame += 384)
            {
                mp3[frame] = 0xFF;
                mp3[frame + 1] = 0xFB;
                mp3[frame + 2] = 0x94;
                mp3[frame + 3] = 0xC0;
            }
            return mp3;
        }
    }
}
