/*
 * Stand-in for the CyroLin server's kiosk API, which is not part of this project: a small
 * ASP.NET Core minimal API that answers the calls KioskApiClient makes, from its own seed file
 * (KioskStore). Every reply is the envelope { ok, code, message, data } written with
 * KioskJson.Options. The seed file is the setting DataFile, by default data.json beside this file;
 * the images are always media/ beside this file.
 * Start: dotnet run --project stubs/KioskServer --urls http://127.0.0.1:5080
 */
using CyroLin.Stubs.KioskServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton(new KioskStore(
    builder.Configuration["DataFile"] ?? Path.Combine(builder.Environment.ContentRootPath, "data.json"),
    Path.Combine(builder.Environment.ContentRootPath, "media")));
var app = builder.Build();
var api = app.MapGroup("api/kiosk");

api.MapPost("activate", (KioskStore s, ActivateBody b) => s.Activate(b.KioskCode, b.ActivationCode));
api.MapGet("bootstrap", (KioskStore s, HttpRequest r) => s.Serve(r, s.Bootstrap));
api.MapPost("heartbeat", (KioskStore s, HttpRequest r, HeartbeatBody b) => s.Call(r, (k, _) => s.Heartbeat(k, b)));
api.MapGet("search", (KioskStore s, HttpRequest r, string? q, int? objectId) => s.Serve(r, k => s.Search(k, q, objectId)));
api.MapGet("scan", (KioskStore s, HttpRequest r, string? code) => s.Serve(r, _ => s.Scan(code)));
api.MapGet("participants/{id:int}", (KioskStore s, HttpRequest r, int id) => s.Serve(r, _ => s.Participant(id)));
api.MapPost("print/submit", (KioskStore s, HttpRequest r, SubmitBody b) => s.Serve(r, k => s.Submit(k, b)));
api.MapPost("print/{jobId:long}/complete", (KioskStore s, HttpRequest r, long jobId) => s.Call(r, (_, _) => s.Finish(jobId, null)));
api.MapPost("print/{jobId:long}/fail", (KioskStore s, HttpRequest r, long jobId, FailBody b) => s.Call(r, (_, _) => s.Finish(jobId, b)));
api.MapPost("signout", (KioskStore s, HttpRequest r) => s.Call(r, (_, token) => s.SignOut(token)));
api.MapGet("media/{id:int}", (KioskStore s, HttpRequest r, int id) => s.Call(r, (_, _) => s.Media(id)));

app.Run();

/// <summary>The entry point, public so that tests can host the stand-in in-process.</summary>
public partial class Program;
