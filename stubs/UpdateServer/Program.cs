// Stand-in for the game's update server, used by the tests and for trying the launcher by hand.
// It serves one folder as it is on disk over https://localhost:<port>/, the way the launcher
// expects of its CDN, and signs manifests with the key in manifest-private.pem, whose public half
// is src/Assets/Security/manifest-public.pem. It is not the real server.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DraveLix.Stubs;

public static class UpdateServer
{
    public static async Task Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[1], out var port))
        {
            Console.Error.WriteLine("usage: UpdateServer <folder> <port>");
            Environment.ExitCode = 2;
            return;
        }
        await using var app = Start(args[0], port);
        Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at https://localhost:{port}/");
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts serving <paramref name="folder"/> and returns the running host.</summary>
    public static WebApplication Start(string folder, int port)
    {
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var here = AppContext.BaseDirectory;
        var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(here, "localhost.crt"), Path.Combine(here, "localhost.key"));
        using var signingKey = RSA.Create();
        signingKey.ImportFromPem(File.ReadAllText(Path.Combine(here, "manifest-private.pem")));
        var signingKeyBytes = signingKey.ExportPkcs8PrivateKey();

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.Run(async context =>
        {
            var path = Path.GetFullPath(Path.Combine(root, context.Request.Path.Value!.TrimStart('/')));
            if (!path.StartsWith(root, StringComparison.Ordinal))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
            else if (File.Exists(path))
            {
                // Content-Length, 206 with Content-Range for a byte range, and 416 for a range that
                // starts past the end, as a CDN answers.
                await Results.File(path, "application/octet-stream", enableRangeProcessing: true).ExecuteAsync(context);
            }
            else if (path.EndsWith(".sig", StringComparison.Ordinal) && File.Exists(path[..^4]))
            {
                // The publisher's detached signature of the file beside it: RSA-SHA256, PKCS#1.
                using var rsa = RSA.Create();
                rsa.ImportPkcs8PrivateKey(signingKeyBytes, out _);
                var signature = rsa.SignData(await File.ReadAllBytesAsync(path[..^4]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                context.Response.ContentLength = signature.Length;
                await context.Response.Body.WriteAsync(signature);
            }
            else
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
            }
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
