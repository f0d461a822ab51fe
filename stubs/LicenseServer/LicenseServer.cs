// Stand-in for the licence server: it listens on a loopback address and port and refuses every
// activation and trial request. No key, date or setting makes it grant a licence.
using System.Net;
using System.Text;

public static class LicenseServer
{
    public const string Refusal = "Сервер лицензий отказал: это заменитель сервера, лицензии он не выдаёт.";

    // Usage: LicenseServer <loopback address> <port>
    public static void Main(string[] args)
    {
        using var listener = Start(args[0], int.Parse(args[1]));
        Console.WriteLine($"Licence server stand-in on http://{args[0]}:{args[1]}/ (always refuses); Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string host, int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{host}:{port}/");
        listener.Start();
        _ = Serve(listener);
        return listener;
    }

    private static async Task Serve(HttpListener listener)
    {
        // Ends when the listener is closed; a request the listener has already answered itself
        // (such as a POST without a length) only skips to the next one.
        while (listener.IsListening)
        {
            try
            {
                var c = await listener.GetContextAsync();
                var path = c.Request.Url!.AbsolutePath.Trim('/');
                var known = c.Request.HttpMethod == "POST" && path is "api/v1/activate" or "api/v1/trial";
                // The LicenseResponse format the plug-in reads.
                var body = Encoding.UTF8.GetBytes(known ? "{\"granted\":false,\"message\":\"" + Refusal + "\"}" : "");
                c.Response.StatusCode = known ? 200 : 404;
                c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.OutputStream.Write(body);
                c.Response.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
