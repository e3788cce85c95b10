// Stand-in for the licence server. It holds no keys, grants no trial and refuses every request:
// POST api/v1/activate and api/v1/trial on http://127.0.0.1:PORT/ (PORT from the command line)
// answer {"success":false,"error":CODE,"message":TEXT} with CODE bad_request when product, machine
// or (for an activation) key is missing, key_not_found for an activation, trial_used for a trial.
using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace LicenseServer
{
    public static class StubServer
    {
        static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("Licence server stand-in on http://127.0.0.1:" + args[0] + "/ (refuses every request)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves on 127.0.0.1:port until the returned listener is closed.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                    try { Answer(listener.GetContext()); }
                    catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext ctx)
        {
            Request r = null;
            try { r = (Request)new DataContractJsonSerializer(typeof(Request)).ReadObject(ctx.Request.InputStream); }
            catch (Exception) { }
            bool activate = ctx.Request.Url.AbsolutePath.EndsWith("/activate");
            string error = r == null || Empty(r.Product) || Empty(r.Machine) || activate && Empty(r.Key) ? "bad_request"
                : activate ? "key_not_found" : "trial_used";
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + error);
            ctx.Response.StatusCode = error == "bad_request" ? 400 : 403;
            ctx.Response.ContentType = "application/json";
            new DataContractJsonSerializer(typeof(Reply)).WriteObject(ctx.Response.OutputStream,
                new Reply { Error = error, Message = "Refused by the licence server stand-in: " + error });
            ctx.Response.Close();
        }

        static bool Empty(string s) { return string.IsNullOrWhiteSpace(s); }

        [DataContract]
        sealed class Request
        {
            [DataMember(Name = "product")] public string Product { get; set; }
            [DataMember(Name = "key")] public string Key { get; set; }
            [DataMember(Name = "machine")] public string Machine { get; set; }
        }

        [DataContract]
        sealed class Reply
        {
            [DataMember(Name = "success")] public bool Success { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
            [DataMember(Name = "message")] public string Message { get; set; }
        }
    }
}
