/*
 * Backend stand-in: a small working replacement for the server the agent polls, which these
 * machines can't have. The last argument names a folder that holds queue.json, the queue in the
 * form getprintqueue.mp answers ({"printq":[{"id":..,"status":..}, ...]}), and each job's PDF as
 * <id>.pdf. setPrintStatus.mp writes the new status into that job's entry in queue.json.
 *   dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 FOLDER
 */
using System.Text.Json.Nodes;

var folder = Path.GetFullPath(args[^1]);
var queueFile = Path.Combine(folder, "queue.json");
var app = WebApplication.CreateBuilder(args[..^1]).Build();

app.MapGet("/getprintqueue.mp", () => Results.Text(File.ReadAllText(queueFile), "application/json"));

app.MapGet("/webfiles/{id}.pdf", (string id) =>
{
    var pdf = Path.Combine(folder, id + ".pdf");
    return File.Exists(pdf) ? Results.File(pdf, "application/pdf") : Results.NotFound();
});

app.MapGet("/setPrintStatus.mp", (string id, string status) =>
{
    var queue = JsonNode.Parse(File.ReadAllText(queueFile))!;
    var job = queue["printq"]!.AsArray().FirstOrDefault(j => (string?)j?["id"] == id);
    if (job == null) return Results.NotFound();
    job["status"] = status;
    File.WriteAllText(queueFile, queue.ToJsonString(new() { WriteIndented = true }));
    return Results.Ok();
});

app.Run();
