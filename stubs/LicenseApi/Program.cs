// Stand-in for the maker's licensing API, which cannot be had here. It answers the two calls of
// DetailedMelrerexWindow.CheckApiAsync and refuses every device registration: a licence server's
// stand-in never grants anything. Start it with --urls on a loopback address.
var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/health", () => Results.Ok());
app.MapPost("/api/devices/register", () => Results.StatusCode(StatusCodes.Status403Forbidden));

app.Run();
