// Stand-in for the game's crash report server, which can't be had here: it answers
// POST /uploadCrashReport and stores each report in its own numbered folder under --reports,
// the text fields as name=value lines in fields.txt and every file part under its own file name.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
var app = builder.Build();
string reports = app.Configuration["reports"] ?? "reports";

app.MapPost("/uploadCrashReport", async (HttpRequest request) =>
{
	var form = await request.ReadFormAsync();
	Directory.CreateDirectory(reports);
	string folder = Directory.CreateDirectory(Path.Combine(reports, (Directory.GetDirectories(reports).Length + 1).ToString())).FullName;
	File.WriteAllLines(Path.Combine(folder, "fields.txt"), form.Select(field => field.Key + "=" + field.Value));
	foreach (var file in form.Files)
	{
		using (var output = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName))))
			await file.CopyToAsync(output);
	}
	return "stored " + folder + " with " + form.Files.Count + " files";
});

app.Run();
