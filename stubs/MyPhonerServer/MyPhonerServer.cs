// Stand-in for MyPhoner's web API v2, which can't be had here: it serves the lists of a JSON data
// file as api/v2/lists, api/v2/lists/{id}/columns and api/v2/lists/{id}/leads?page=N (pages of 50
// leads), to clients that send the header "Authorization: Token <key>".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace MyPhonerServer
{
    public class TMyPhonerServer
    {
        private const int _pageSize = 50;
        private readonly HttpListener _listener = new HttpListener();
        private readonly String _apiKey;
        private readonly JArray _lists;

        public TMyPhonerServer(String aPrefix, String aApiKey, JArray aLists)
        {
            _listener.Prefixes.Add(aPrefix);
            _apiKey = aApiKey;
            _lists = aLists;
        }

        public static void Main(String[] aArgs)
        {
            new TMyPhonerServer(aArgs[0], aArgs[1], JArray.Parse(File.ReadAllText(aArgs[2]))).Start();
            Console.WriteLine("MyPhoner stand-in listening on " + aArgs[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext aContext)
        {
            String path = aContext.Request.Url.AbsolutePath.Trim('/');
            String[] parts = path.Split('/');
            JToken list = parts.Length == 5 && path.StartsWith("api/v2/lists/") ? _lists.FirstOrDefault(aList => (string)aList["id"] == parts[3]) : null;
            int status = 200;
            JToken body;
            if (aContext.Request.Headers["Authorization"] != "Token " + _apiKey)
            {
                status = 401;
                body = new JObject(new JProperty("detail", "Invalid token."));
            }
            else if (path == "api/v2/lists")
            {
                body = new JArray(_lists.Select(aList => new JObject(new JProperty("id", aList["id"]), new JProperty("name", aList["name"]), new JProperty("leads_count", aList["leads"].Count()))));
            }
            else if (list != null && parts[4] == "columns")
            {
                body = list["columns"];
            }
            else if (list != null && parts[4] == "leads")
            {
                int page = int.Parse(aContext.Request.QueryString["page"] ?? "1");
                body = new JArray(list["leads"].Skip((page - 1) * _pageSize).Take(_pageSize));
            }
            else
            {
                status = 404;
                body = new JObject(new JProperty("detail", "Not found."));
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            aContext.Response.StatusCode = status;
            aContext.Response.ContentType = "application/json";
            aContext.Response.OutputStream.Write(bytes, 0, bytes.Length);
            aContext.Response.Close();
        }
    }
}
