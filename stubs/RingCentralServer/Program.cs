// Stand-in for the RingCentral REST API (not reachable here): call queue presence from a data file.
// dotnet run --project stubs/RingCentralServer -- PORT DATAFILE
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(args[1]));
var app = WebApplication.Create();
app.MapGet("/restapi/v1.0/account/~/call-queues/{id}/presence", (string id, HttpRequest request) =>
{
	if (request.Headers.Authorization != "Bearer " + (string)data["token"])
	{
		return Results.StatusCode(401);
	}
	var members = data["queues"][id];
	return members == null ? Results.NotFound() : Results.Json(new { records = members });
});
app.Run("http://127.0.0.1:" + args[0]);
