// The full start (options, SQLite, Identity, policies, localization, hosted services) is in
// /work/notes until the data layer compiles; this keeps the build clean meanwhile.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorPages();
var app = builder.Build();
app.MapRazorPages();
app.Run();

public partial class Program;
