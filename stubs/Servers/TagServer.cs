// Stand-in for the tag server: serves the tag combinations of a file (one combination a line)
// at /api/tagcombinations, with the file's content hash as ETag, and 304 for a matching
// If-None-Match.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public class TagServer : IDisposable
    {
        private readonly HttpServer _server;
        private readonly string _combinationsFile;

        public TagServer(int port, string combinationsFile)
        {
            _combinationsFile = combinationsFile;
            _server = new HttpServer(port, Handle);
        }

        public string Url { get { return _server.Url; } }

        private void Handle(HttpListenerContext context)
        {
            if (context.Request.Url.AbsolutePath != "/api/tagcombinations")
            {
                HttpServer.Respond(context, 404, "Not found");
                return;
            }

            var text = File.ReadAllText(_combinationsFile);
            string eTag;
            using (var sha = SHA1.Create())
                eTag = "\"" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "") + "\"";
            context.Response.AddHeader("ETag", eTag);
            if (context.Request.Headers["If-None-Match"] == eTag)
            {
                context.Response.StatusCode = 304;
                context.Response.Close();
                return;
            }

            var combinations = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            HttpServer.Respond(context, 200, new JObject(new JProperty("tagCombinations", new JArray(combinations.Cast<object>().ToArray()))).ToString(), "application/json");
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
