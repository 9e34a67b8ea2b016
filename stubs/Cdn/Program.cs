// Stand-in for the channels' download server: serves a folder as static files (Range requests,
// 404 for a missing file, any file type). Usage: dotnet run --project stubs/Cdn -- --urls http://localhost:8080 --root stubs/Cdn/www
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

namespace AlraTec
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(app.Configuration["root"])),
                ServeUnknownFileTypes = true,
            });
            app.Run();
        }
    }
}
