// A stand-in licence server that refuses every licence, so that the bridge's licence check can run here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace LicenseServer
{
    public class LicenseServer
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true) {
                var context = listener.GetContext();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Console.WriteLine("Request: " + body);
                var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new {
                    status = "refused",
                    message = "No valid licence for key " + request["key"] + " on hardware " + request["hw"]
                }));
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
