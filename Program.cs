/*
 * Creates the database if it does not exist, then serves the attribute-routed controllers.
 */
using LibraryAPI.Data;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();

var app = builder.Build();

using (var db = new LibraryDbContext())
{
    db.Database.EnsureCreated();
}

app.MapControllers();
app.Run();
