// Stand-in for the ElbeZo server: one HttpListener on 127.0.0.1 serving the SOAP web service, the SignalR hub,
// files, rendered reports and uploads from its own SQLite data.
// Usage: ElbeZoServer.exe <port> [dataFolder]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ElbeZoServer
{
    internal static class Program
    {
        private static string _dataFolder;
        private static string _filesFolder;
        private static Store _store;
        private static MobileService _service;
        private static readonly Hub Hub = new Hub();

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var home = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            _dataFolder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ElbeZoServer-" + port);
            _filesFolder = Path.Combine(home, "files");
            Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads"));
            _store = new Store(Path.Combine(_dataFolder, "ElbeZoServer.db"), Path.Combine(home, "seed.json"));
            _service = new MobileService(_store);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("ElbeZo server on http://127.0.0.1:" + port + "/, data in " + _dataFolder);
            while (listener.IsListening)
            {
                var ctx = listener.GetContext();
                Task.Run(() => Serve(ctx));
            }
        }

        private static async Task Serve(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath.TrimStart('/');
            var query = ctx.Request.QueryString;
            try
            {
                if (path == "ping")
                    Reply(ctx, "ok");
                else if (path.Equals("MobileService.asmx", StringComparison.OrdinalIgnoreCase))
                    _service.Handle(ctx);
                else if (path.StartsWith("signalr/"))
                {
                    var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    var answer = await Hub.Handle(path.Substring(8), ctx.Request, body);
                    Reply(ctx, answer.ToString(Newtonsoft.Json.Formatting.None), "application/json; charset=UTF-8");
                }
                else if (path.StartsWith("files/"))
                    Reply(ctx, File.ReadAllBytes(Path.Combine(_filesFolder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(6))))), "application/octet-stream");
                else if (path == "report")
                    Reply(ctx, new Report(_store).Render(_filesFolder, query["jobId"], query["scenarioId"], query["reportTemplateId"]), "application/json");
                else if (path == "upload" && ctx.Request.HttpMethod == "POST")
                    Upload(ctx);
                else
                    Reply(ctx, "Not found: " + path, status: 404);
            }
            catch (Exception ex)
            {
                Console.WriteLine(path + ": " + ex.Message);
                Reply(ctx, ex.Message, status: ex is FileNotFoundException ? 404 : 500);
            }
        }

        // Keeps the saved report as uploads/<jobId>/<reportTemplateId>_<scenarioId>_<fileName> in the data folder.
        private static void Upload(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            var ids = new[] { q["jobId"], q["reportTemplateId"], q["scenarioId"] };
            if (ids.Any(p => string.IsNullOrEmpty(p) || !p.All(char.IsDigit)) || string.IsNullOrEmpty(q["fileName"]))
                throw new ArgumentException("upload needs jobId, reportTemplateId, scenarioId and fileName");
            var folder = Directory.CreateDirectory(Path.Combine(_dataFolder, "uploads", ids[0])).FullName;
            using (var file = File.Create(Path.Combine(folder, ids[1] + "_" + ids[2] + "_" + Path.GetFileName(q["fileName"]))))
                ctx.Request.InputStream.CopyTo(file);
            Reply(ctx, "ok");
        }

        public static void Reply(HttpListenerContext ctx, string text, string contentType = "text/plain", int status = 200)
        {
            ctx.Response.StatusCode = status;
            Reply(ctx, Encoding.UTF8.GetBytes(text), contentType);
        }

        public static void Reply(HttpListenerContext ctx, byte[] body, string contentType)
        {
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
