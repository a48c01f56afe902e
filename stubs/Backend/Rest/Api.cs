// Stand-in for Laravel's HTTP layer: routes under /api, the bearer-token guard, JSON bodies and the
// error envelope {message, code, errors} that LaravelApiException reads.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend;

public class ApiError : Exception
{
    public readonly int Status;
    public readonly string Code;
    public readonly Dictionary<string, string[]> Errors;
    public readonly object Extra;

    public ApiError(int status, string code, string message, Dictionary<string, string[]> errors = null, object extra = null)
        : base(message)
    {
        Status = status;
        Code = code;
        Errors = errors;
        Extra = extra;
    }

    public static ApiError Invalid(string field, string message, string code = "validation_failed") =>
        new(422, code, message, new() { [field] = new[] { message } });

    public static ApiError NotFound(string code = "not_found", string message = "Not found.") => new(404, code, message);
}

/// <summary>One request: its body, query and route values, and the signed-in account.</summary>
public sealed class Call
{
    public HttpContext Http;
    public BackendState State;
    public JsonObject Body;
    Account _me;

    public BackendSettings Settings => State.Settings;

    public Account TryMe
    {
        get
        {
            string header = Http.Request.Headers.Authorization.ToString();
            return _me ??= header.StartsWith("Bearer ") ? State.ByToken(header.Substring(7).Trim()) : null;
        }
    }

    public Account Me => TryMe ?? throw new ApiError(401, "unauthenticated", "Unauthenticated.");

    public string Token => Http.Request.Headers.Authorization.ToString().Replace("Bearer ", "").Trim();

    public string Str(string name)
    {
        JsonNode node = Body?[name];
        if (node is not JsonValue value) return null;
        return value.TryGetValue(out string s) ? s : value.ToJsonString();
    }

    public long? Long(string name) => long.TryParse(Str(name), out long v) ? v : null;
    public int? Int(string name) => int.TryParse(Str(name), out int v) ? v : null;
    public bool Has(string name) => Body != null && Body.ContainsKey(name) && Body[name] != null;

    public string Query(string name)
    {
        string v = Http.Request.Query[name];
        return string.IsNullOrEmpty(v) ? null : v;
    }

    public string Route(string name) => Http.Request.RouteValues[name]?.ToString();

    public string Required(string name, string label = null)
    {
        string v = Str(name)?.Trim();
        if (string.IsNullOrEmpty(v)) throw ApiError.Invalid(name, $"The {label ?? name.Replace('_', ' ')} field is required.");
        return v;
    }

    public void Dev()
    {
        if (!Settings.DevEndpoints) throw ApiError.NotFound();
    }
}

public static class Api
{
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static void Map(this IEndpointRouteBuilder routes, BackendState state, string method, string pattern,
        Func<Call, object> handler)
    {
        routes.MapMethods("/api" + pattern, new[] { method }, async (HttpContext http) =>
        {
            var call = new Call { Http = http, State = state };
            object result;
            int status = 200;
            try
            {
                if (http.Request.ContentLength != 0 && method != "GET")
                {
                    string text = await new StreamReader(http.Request.Body).ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // This stub refuses a malformed body with 400 bad_json. Laravel instead
                        // decodes a bad JSON body to empty input and lets validation give the
                        // answer.
                        try { call.Body = JsonNode.Parse(text) as JsonObject; }
                        catch (JsonException) { throw new ApiError(400, "bad_json", "The request body is not valid JSON."); }
                    }
                }
                lock (state.Sync) result = handler(call);
            }
            catch (ApiError e)
            {
                status = e.Status;
                var body = e.Extra != null ? JsonSerializer.SerializeToNode(e.Extra, Json).AsObject() : new JsonObject();
                body["message"] = e.Message;
                body["code"] = e.Code;
                if (e.Errors != null) body["errors"] = JsonSerializer.SerializeToNode(e.Errors);
                result = body;
            }
            http.Response.StatusCode = status;
            http.Response.ContentType = "application/json";
            await http.Response.WriteAsync(JsonSerializer.Serialize(result ?? new { }, Json));
        });
    }

    public static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
