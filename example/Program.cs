using MiriMex.Authenticator.TokenValidation.Configurations.DependencyInjection;
using MiriMex.Authenticator.TokenValidation.Configurations.Middleware;
using MiriMex.Authenticator.TokenValidation.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddDependency(builder.Configuration);
builder.Services.AddControllers();

var app = builder.Build();

// Stands in for the authenticator program that owns this database: it creates the schema.
using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>().Instance.Database.EnsureCreated();
}

app.UseMiddleware<TokenValidationMiddleware>();
app.MapControllers();
app.Run();
