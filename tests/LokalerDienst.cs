using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Textkorrektur.Tests
{
    /// <summary>Ein HTTP-Dienst auf 127.0.0.1, der vorgegebene Antworten der Reihe nach gibt und die Anfragen mitschreibt.</summary>
    public sealed class LokalerDienst : IDisposable
    {
        private readonly HttpListener hoerer = new HttpListener();
        private readonly Queue<Func<string, Tuple<int, string>>> antworten = new Queue<Func<string, Tuple<int, string>>>();
        public readonly List<string> Anfragen = new List<string>();
        public readonly List<string> Pfade = new List<string>();
        public readonly List<WebHeaderCollection> Koepfe = new List<WebHeaderCollection>();
        public readonly string Basis;

        public LokalerDienst()
        {
            TcpListener frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            Basis = "http://127.0.0.1:" + port + "/";
            hoerer.Prefixes.Add(Basis);
            hoerer.Start();
            Task.Run(Bedienen);
        }

        public void Antwort(int status, string json) { Antwort(anfrage => Tuple.Create(status, json)); }

        public void Antwort(Func<string, Tuple<int, string>> rechnen) { lock (antworten) antworten.Enqueue(rechnen); }

        private async Task Bedienen()
        {
            while (hoerer.IsListening)
            {
                HttpListenerContext k;
                try { k = await hoerer.GetContextAsync(); }
                catch (Exception) { return; }
                string rumpf = new StreamReader(k.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Func<string, Tuple<int, string>> rechnen;
                lock (antworten)
                {
                    Anfragen.Add(rumpf);
                    Pfade.Add(k.Request.Url.PathAndQuery);
                    Koepfe.Add(new WebHeaderCollection { k.Request.Headers });
                    rechnen = antworten.Count > 0 ? antworten.Dequeue() : a => Tuple.Create(500, "{}");
                }
                Tuple<int, string> a = rechnen(rumpf);
                byte[] daten = Encoding.UTF8.GetBytes(a.Item2);
                k.Response.StatusCode = a.Item1;
                k.Response.ContentType = "application/json";
                k.Response.OutputStream.Write(daten, 0, daten.Length);
                k.Response.Close();
            }
        }

        public static string Messages(string text, string stop = "end_turn")
        {
            return "{\"content\":[{\"type\":\"text\",\"text\":" + Zeichen(text) + "}],\"stop_reason\":\"" + stop
                + "\",\"usage\":{\"input_tokens\":12,\"output_tokens\":7}}";
        }

        public static string Chat(string text, string grund = "stop")
        {
            return "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":" + Zeichen(text) + "},\"finish_reason\":\""
                + grund + "\"}],\"usage\":{\"prompt_tokens\":12,\"completion_tokens\":7}}";
        }

        private static string Zeichen(string s) { return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s); }

        public void Dispose() { hoerer.Close(); }
    }
}
