// Stand-in for the production server that allocates serial numbers to units. It serves
// POST <base>AllocateNewSerial/<batch>: a body "<number>,<name>" gets the next number of a sequence
// kept from 1 while it runs, as plain text; any other body gets 400 Bad Request.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ProductionServer;

internal static class Program
{
    private static int _lastSerial;

    private static void Main(string[] args)
    {
        var baseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/Production/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Console.WriteLine($"Serving {baseUrl}AllocateNewSerial/<batch>");
        while (true)
        {
            var context = listener.GetContext();
            try
            {
                Serve(context, baseUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    private static void Serve(HttpListenerContext context, string baseUrl)
    {
        var request = context.Request;
        var response = context.Response;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();

        var url = request.Url?.ToString() ?? "";
        if (request.HttpMethod != "POST" || !Regex.IsMatch(url.Substring(Math.Min(url.Length, baseUrl.Length)), @"^AllocateNewSerial/\d+$"))
        {
            response.StatusCode = 404;
        }
        else if (!Regex.IsMatch(body, @"^\d+,.+$"))
        {
            response.StatusCode = 400;
        }
        else
        {
            var serial = Interlocked.Increment(ref _lastSerial);
            Console.WriteLine($"{url}: {body} -> {serial}");
            var text = Encoding.ASCII.GetBytes(serial.ToString());
            response.ContentType = "text/plain";
            response.OutputStream.Write(text, 0, text.Length);
        }
        response.Close();
    }
}
