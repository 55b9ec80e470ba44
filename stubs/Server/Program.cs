// Stands in for the product's backend (not available): an ASP.NET Core minimal API that answers every call the app
// makes, mounted under a configurable prefix (setting Server:Prefix, default /api), from the in-memory Store.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--Server:Seed=path] [--Server:Uploads=dir]
//        [--Server:SessionMinutes=600] [--Server:Prefix=/api]
using System.Globalization;
using LanriVia.Server;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
// Videos are big: no request-size limit for bodies and multipart sections.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(o =>
{
    o.MultipartBodyLengthLimit = long.MaxValue;
    o.ValueLengthLimit = int.MaxValue;
});
var config = builder.Configuration;
string prefix = (config["Server:Prefix"] ?? "/api").TrimEnd('/');
string seedPath = config["Server:Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
string uploads = config["Server:Uploads"] ?? Path.Combine(Path.GetTempPath(), "lanrivia-server", Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(uploads);
var ttl = TimeSpan.FromMinutes(double.Parse(config["Server:SessionMinutes"] ?? "600", CultureInfo.InvariantCulture));
var store = new Store(seedPath, ttl);

var app = builder.Build();

// Every answer is JSON, errors included.
app.UseStatusCodePages(async context =>
{
    context.HttpContext.Response.ContentType = "application/json";
    await context.HttpContext.Response.WriteAsync(JsonConvert.SerializeObject(new
    {
        success = false,
        errors = "HTTP " + context.HttpContext.Response.StatusCode,
    }));
});
app.Use(async (ctx, next) =>
{
    try
    {
        await next();
    }
    catch (Exception ex) when (!ctx.Response.HasStarted)
    {
        ctx.Response.Clear();
        ctx.Response.StatusCode = ex is BadHttpRequestException bad ? bad.StatusCode : 500;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(JsonConvert.SerializeObject(new { success = false, errors = ex.Message }));
    }
});

// A call under the prefix without a valid session cookie gets 302 to the login route (the app checks for 302 only).
string[] open = { prefix + "/auth/login", prefix + "/auth/password_reset" };
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path != "/" && path.StartsWith(prefix + "/", StringComparison.Ordinal) && !open.Contains(path.TrimEnd('/')))
    {
        var user = store.SessionUser(ctx.Request.Cookies["sessionid"]);
        if (user == null)
        {
            ctx.Response.StatusCode = StatusCodes.Status302Found;
            ctx.Response.Headers.Location = prefix + "/auth/login/?next=" + Uri.EscapeDataString(path);
            return;
        }
        ctx.Items["user"] = user;
    }
    await next();
});

static IResult Json(object body, int status = 200) =>
    Results.Content(JsonConvert.SerializeObject(body), "application/json", null, status);
static IResult Send(Answer answer) => Json(answer.Body, answer.Status);
static User Me(HttpContext ctx) => (User)ctx.Items["user"];
static string Q(HttpContext ctx, string key) => ctx.Request.Query.TryGetValue(key, out var v) ? v.ToString() : null;
static string F(IFormCollection form, string key) => form.TryGetValue(key, out var v) ? v.ToString() : null;
static async Task<IFormCollection> Form(HttpContext ctx) =>
    ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : FormCollection.Empty;
static Dictionary<string, string> Position(IFormCollection form) =>
    new[] { "longitude", "latitude", "altitude", "angle" }.Where(form.ContainsKey).ToDictionary(k => k, k => F(form, k));

// Stores the "file" part under a server-made name; null when it is missing or empty.
async Task<(string Path, long Size, string Name)> SaveFile(IFormCollection form)
{
    var file = form.Files.GetFile("file");
    if (file == null || file.Length == 0)
    {
        return (null, 0, null);
    }
    var path = Path.Combine(uploads, Guid.NewGuid().ToString("N"));
    using (var stream = File.Create(path))
    {
        await file.CopyToAsync(stream);
    }
    return (path, file.Length, file.FileName);
}

IResult Uploaded(Answer answer, string path)
{
    if (answer.Failed && path != null)
    {
        File.Delete(path);
    }
    return Send(answer);
}

// Reachability probe of the app (UrlAPI itself, outside the prefix).
app.MapMethods("/", new[] { "GET", "HEAD" }, () => Json(new { success = true }));

var api = app.MapGroup(prefix == "" ? "/" : prefix);

api.MapPost("/auth/login/", async (HttpContext ctx) =>
{
    string username, password;
    if (ctx.Request.HasFormContentType)
    {
        var form = await ctx.Request.ReadFormAsync();
        username = F(form, "username");
        password = F(form, "password");
    }
    else
    {
        JObject body;
        try
        {
            body = JObject.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
        }
        catch (JsonException)
        {
            body = new JObject();
        }
        username = (string)body["username"];
        password = (string)body["password"];
    }
    var user = store.CheckLogin(username, password);
    if (user == null)
    {
        return Send(Answer.Fail("Email or password incorrect", 400));
    }
    ctx.Response.Cookies.Append("sessionid", store.NewSession(user), new CookieOptions
    {
        Path = "/",
        HttpOnly = true,
        SameSite = SameSiteMode.Unspecified,
    });
    return Json(store.UserInfo(user));
});
api.MapPost("/auth/password_reset/", async Task<IResult> (HttpContext ctx) => Send(store.PasswordReset(F(await Form(ctx), "email"))));

api.MapGet("/info/user/", (HttpContext ctx) => Json(store.UserInfo(Me(ctx))));
api.MapGet("/info/trials/", (HttpContext ctx) => Send(store.Trials(Me(ctx), Q(ctx, "trial"))));
api.MapGet("/info/assessments/", (HttpContext ctx) => Send(store.Assessments(Me(ctx), Q(ctx, "trial_id"))));
api.MapGet("/info/predefined_evaluations/", (HttpContext ctx) => Send(store.PredefinedEvaluations(Q(ctx, "indication"))));
api.MapGet("/info/organism_types_by_indication/", (HttpContext ctx) => Send(store.OrganismTypesByIndication(Q(ctx, "indication"))));
api.MapGet("/info/organism_codes/", (HttpContext ctx) => Send(store.OrganismCodes(Me(ctx), Q(ctx, "indication"), Q(ctx, "crop"))));
api.MapGet("/info/organism_indications/", () => Send(store.OrganismIndications()));
api.MapGet("/info/organism_types/", (HttpContext ctx) => Send(store.OrganismTypes(Q(ctx, "organism_code"))));
api.MapGet("/info/rating_types/", (HttpContext ctx) => Send(store.RatingTypes(Q(ctx, "organism_code"))));
api.MapGet("/info/eval_method_types/", (HttpContext ctx) => Send(store.EvalMethodTypes(Q(ctx, "organism_code"), Q(ctx, "rating_type"))));
api.MapGet("/info/class/", (HttpContext ctx) => Send(store.Classes(Q(ctx, "organism_code"), Q(ctx, "rating_type"))));
api.MapGet("/info/photo_types/", () => Send(store.PhotoTypes()));
api.MapGet("/info/part_rated_codes/", (HttpContext ctx) => Send(store.PartRatedCodes(Q(ctx, "photo_type"))));

api.MapPost("/edit/assessment/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    return Send(store.EditAssessment(Me(ctx), F(form, "assessment"), F(form, "ev_number"), F(form, "ev_date"), F(form, "comment")));
});
api.MapPost("/edit/evaluation/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    return Send(store.EditEvaluation(Me(ctx), F(form, "assessment"), F(form, "plot"), F(form, "part_rated"), F(form, "combinations")));
});
api.MapPost("/edit/assessment_subsamples/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    return Send(store.EditSubsamples(Me(ctx), F(form, "assessment"), F(form, "part_rated"), F(form, "value")));
});
api.MapPost("/edit/crop_gs/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    return Send(store.EditCropGs(Me(ctx), F(form, "crop"), F(form, "gs_from"), F(form, "gs_to")));
});
api.MapPost("/edit/organism_gs/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    return Send(store.EditOrganismGs(Me(ctx), F(form, "organism"), F(form, "gs_from"), F(form, "gs_to")));
});

api.MapPost("/import/image/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    var file = await SaveFile(form);
    return Uploaded(store.ImportImage(Me(ctx), F(form, "assessment"), F(form, "plot"), F(form, "part_rated"),
        F(form, "combinations"), file.Path, file.Name, Position(form)), file.Path);
});
api.MapPost("/import/general_image/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    var file = await SaveFile(form);
    return Uploaded(store.ImportGeneral(Me(ctx), F(form, "assessment"), false, file.Path, file.Size, file.Name, Position(form)), file.Path);
});
api.MapPost("/import/general_video/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    var file = await SaveFile(form);
    return Uploaded(store.ImportGeneral(Me(ctx), F(form, "assessment"), true, file.Path, file.Size, file.Name, Position(form)), file.Path);
});

api.MapPost("/add/combination/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    return Send(store.AddCombination(Me(ctx), form.ToDictionary(p => p.Key, p => p.Value.ToString())));
});
api.MapPost("/add/assessment_copy/", async (HttpContext ctx) =>
{
    var form = await Form(ctx);
    return Send(store.CopyAssessment(Me(ctx), F(form, "assessment_id"), F(form, "eval_number") ?? F(form, "ev_number"), F(form, "ev_date")));
});
api.MapPost("/act/launch_algorithms_calls/", async Task<IResult> (HttpContext ctx) =>
    Send(store.LaunchAlgorithms(Me(ctx), F(await Form(ctx), "assessment"))));

app.Run();
