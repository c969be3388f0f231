// Stand-in for the update and driver server at Constant.otaDomain: `OtaServer PORT DATADIR`.
// It answers the two requests the programs send from DATADIR/agents.json and DATADIR/drivers.json:
// /api/agent/list (vercheck) and /api/machine_driver/list (Library.Driver).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace OtaServer
{
    public class Program
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataDir;

        public Program(int port, string dataDir)
        {
            this.dataDir = dataDir;
            // The wildcard host also takes proxy-form requests for the server's own name.
            listener.Prefixes.Add(string.Format("http://*:{0}/", port));
        }

        static void Main(string[] args)
        {
            new Program(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("OtaServer listening on port {0}, data from {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string path = context.Request.Url.AbsolutePath;
            Dictionary<string, object> entry = null;
            HttpStatusCode notFound = HttpStatusCode.NotFound;
            if (path == "/api/agent/list")
            {
                entry = Find("agents.json", query["os"], query["os_type"], null);
            }
            else if (path == "/api/machine_driver/list")
            {
                // The programs read 400 as "this model is not supported".
                entry = Find("drivers.json", query["os"], query["os_type"], query["model"]);
                notFound = HttpStatusCode.BadRequest;
            }
            byte[] body = Encoding.UTF8.GetBytes(entry == null ? "{}" : new JavaScriptSerializer().Serialize(entry));
            context.Response.StatusCode = (int)(entry == null ? notFound : HttpStatusCode.OK);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private Dictionary<string, object> Find(string file, string os, string osType, string model)
        {
            var entries = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(Path.Combine(dataDir, file)));
            return entries.FirstOrDefault(x => Equals(x["os"], os) && Equals(x["os_type"], osType) && (model == null || Equals(x["model"], model)));
        }
    }
}
