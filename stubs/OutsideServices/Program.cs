// Stand-in web program for the outside services the portal calls (see README, "Stand-ins").
// Every route file in this folder is a static class with a method `Map(WebApplication app, string dataDirectory)`;
// this start finds them all, so each service's routes live in a file of their own.
// Start: dotnet run --project stubs/OutsideServices -- --urls http://127.0.0.1:5090 --data <folder>
using System.Reflection;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "stub-data"));
Directory.CreateDirectory(data);
foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
{
    var map = type.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, [typeof(WebApplication), typeof(string)]);
    map?.Invoke(null, [app, data]);
}
app.Run();

public partial class Program;
