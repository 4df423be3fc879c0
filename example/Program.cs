// The example host: does the CMS site's part around the service. It registers the in-memory CMS
// stand-in and the header sign-in from stubs/, calls the service's registration, maps the
// controllers, seeds a small site and listens where --urls says.
using Dalnonix.Cms.Service.V1;
using Example;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddInMemoryCms();
builder.Services.AddHeaderSignIn();
builder.Services.AddCmsService();

var app = builder.Build();
SeededSite.Seed(app.Services);
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program;
