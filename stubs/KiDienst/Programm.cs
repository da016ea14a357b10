// Ersatz für die KI-Dienste (Messages-API und OpenAI-kompatible Chat-API), unter Linux zum
// Ausprobieren des Programms und in Tests benutzt. Ein kleiner Server auf 127.0.0.1, der Schlüssel
// und Modell prüft wie die Dienste und den Text zwischen <text> und </text> Wort für Wort
// berichtigt (Woerter.txt: falsch=richtig) oder übersetzt (Uebersetzung.txt: Deutsch=English).
//
// Aufruf: mono KiDienst.exe PORT SCHLUESSEL [MODELL,MODELL,…]   (SCHLUESSEL "" prüft keinen Schlüssel)

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace KiDienst
{
    public static class Programm
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static string Schluessel;
        static string[] Modelle = { "claude-haiku-4-5", "claude-sonnet-5-5", "gpt-5-mini", "gpt-5", "wortliste:latest" };
        static Dictionary<string, string> Berichtigung, DeEn, EnDe;
        static int Zaehler;

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Aufruf: mono KiDienst.exe PORT SCHLUESSEL [MODELL,MODELL,…]");
                return 2;
            }
            Schluessel = args[1];
            if (args.Length > 2)
            {
                Modelle = args[2].Split(',').Select(m => m.Trim()).Where(m => m.Length > 0).ToArray();
            }
            string ordner = AppDomain.CurrentDomain.BaseDirectory;
            Berichtigung = Liste(Path.Combine(ordner, "Woerter.txt"), false);
            DeEn = Liste(Path.Combine(ordner, "Uebersetzung.txt"), false);
            EnDe = Liste(Path.Combine(ordner, "Uebersetzung.txt"), true);

            HttpListener hoerer = new HttpListener();
            hoerer.Prefixes.Add("http://127.0.0.1:" + port + "/");
            hoerer.Start();
            Console.WriteLine("KiDienst auf http://127.0.0.1:" + port + "/, Modelle: " + string.Join(", ", Modelle));
            for (;;)
            {
                HttpListenerContext k = hoerer.GetContext();
                int status;
                object koerper;
                try
                {
                    koerper = Beantworten(k.Request, out status);
                }
                catch (Exception e)
                {
                    koerper = Fehler(500, "api_error", e.Message, out status);
                }
                byte[] daten = Encoding.UTF8.GetBytes(Json.Serialize(koerper));
                k.Response.StatusCode = status;
                k.Response.ContentType = "application/json; charset=utf-8";
                k.Response.ContentLength64 = daten.Length;
                k.Response.OutputStream.Write(daten, 0, daten.Length);
                k.Response.Close();
                Console.WriteLine(k.Request.HttpMethod + " " + k.Request.Url.PathAndQuery + " -> " + status);
            }
        }

        static object Beantworten(HttpListenerRequest a, out int status)
        {
            string pfad = a.Url.AbsolutePath.TrimEnd('/');
            bool messages = pfad.EndsWith("/messages", StringComparison.Ordinal);
            bool chat = pfad.EndsWith("/chat/completions", StringComparison.Ordinal);
            bool liste = pfad.EndsWith("/models", StringComparison.Ordinal);
            if (!(a.HttpMethod == "POST" && (messages || chat)) && !(a.HttpMethod == "GET" && liste))
                return Fehler(404, "not_found_error", "Not found: " + a.HttpMethod + " " + pfad, out status);

            // Messages: x-api-key; Chat: Authorization: Bearer; die Modellliste nimmt beides.
            bool perKopf = Schluessel.Length == 0 || a.Headers["x-api-key"] == Schluessel;
            bool perBearer = Schluessel.Length == 0 || a.Headers["Authorization"] == "Bearer " + Schluessel;
            if (!(messages ? perKopf : chat ? perBearer : perKopf || perBearer))
                return Fehler(401, "authentication_error", "Invalid API key.", out status);

            status = 200;
            if (liste)
            {
                int grenze;
                if (!int.TryParse(a.QueryString["limit"], out grenze)) grenze = Modelle.Length;
                object[] daten = Modelle.Take(grenze)
                    .Select(m => (object)new Dictionary<string, object> { { "id", m }, { "type", "model" }, { "object", "model" } })
                    .ToArray();
                return new Dictionary<string, object> { { "object", "list" }, { "data", daten }, { "has_more", grenze < Modelle.Length } };
            }

            Dictionary<string, object> anfrage;
            using (StreamReader leser = new StreamReader(a.InputStream, Encoding.UTF8))
            {
                try
                {
                    anfrage = Json.DeserializeObject(leser.ReadToEnd()) as Dictionary<string, object>;
                }
                catch (ArgumentException)
                {
                    anfrage = null;
                }
            }
            if (anfrage == null) return Fehler(400, "invalid_request_error", "The request body is not a JSON object.", out status);
            string modell = Feld(anfrage, "model") as string ?? "";
            if (!Modelle.Contains(modell))
                return Fehler(404, "not_found_error", "The model '" + modell + "' does not exist.", out status);

            // Die Systemanweisung steht bei Messages in system, bei Chat in einer Nachricht der Rolle system.
            string system = Inhalt(Feld(anfrage, "system"));
            string nutzer = "";
            int eingabe = system.Length;
            foreach (object n in Liste(Feld(anfrage, "messages")))
            {
                Dictionary<string, object> nachricht = n as Dictionary<string, object>;
                string text = Inhalt(Feld(nachricht, "content"));
                eingabe += text.Length;
                string rolle = Feld(nachricht, "role") as string;
                if (rolle == "system") system += text;
                if (rolle == "user") nutzer = text;
            }
            int auf = nutzer.IndexOf("<text>", StringComparison.Ordinal);
            int zu = nutzer.LastIndexOf("</text>", StringComparison.Ordinal);
            if (auf >= 0 && zu > auf)
            {
                nutzer = nutzer.Substring(auf + 6, zu - auf - 6);
                if (nutzer.StartsWith("\n")) nutzer = nutzer.Substring(1);
                if (nutzer.EndsWith("\n")) nutzer = nutzer.Substring(0, nutzer.Length - 1);
            }
            string ausgabe = "<korrektur>" + Bearbeiten(system, nutzer) + "</korrektur>";

            // Stoppsequenzen wie bei den Diensten: die Antwort endet vor der ersten, die vorkommt.
            object stopp = Feld(anfrage, messages ? "stop_sequences" : "stop");
            string gestoppt = null;
            int stelle = -1;
            foreach (object s in stopp is string ? new[] { stopp } : Liste(stopp))
            {
                int i = string.IsNullOrEmpty(s as string) ? -1 : ausgabe.IndexOf((string)s, StringComparison.Ordinal);
                if (i >= 0 && (stelle < 0 || i < stelle))
                {
                    stelle = i;
                    gestoppt = (string)s;
                }
            }
            if (gestoppt != null) ausgabe = ausgabe.Substring(0, stelle);
            string grund = messages ? (gestoppt != null ? "stop_sequence" : "end_turn") : "stop";
            // The Messages service rejects a request that has no max_tokens. This stub instead
            // reads a missing value as 0, and 0 means no limit.
            int hoechstens = Convert.ToInt32(Feld(anfrage, "max_tokens") ?? Feld(anfrage, "max_completion_tokens") ?? 0);
            if (hoechstens > 0 && Tokens(ausgabe) > hoechstens)
            {
                ausgabe = ausgabe.Substring(0, hoechstens * 4);
                grund = messages ? "max_tokens" : "length";
                gestoppt = null;
            }

            Zaehler++;
            if (messages)
            {
                return new Dictionary<string, object>
                {
                    { "id", "msg_" + Zaehler }, { "type", "message" }, { "role", "assistant" }, { "model", modell },
                    { "content", new object[] { new Dictionary<string, object> { { "type", "text" }, { "text", ausgabe } } } },
                    { "stop_reason", grund }, { "stop_sequence", gestoppt },
                    { "usage", new Dictionary<string, object> { { "input_tokens", Tokens(eingabe) }, { "output_tokens", Tokens(ausgabe.Length) } } },
                };
            }
            return new Dictionary<string, object>
            {
                { "id", "chatcmpl-" + Zaehler }, { "object", "chat.completion" }, { "model", modell },
                { "created", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds },
                { "choices", new object[] { new Dictionary<string, object>
                {
                    { "index", 0 }, { "finish_reason", grund },
                    { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", ausgabe } } },
                } } },
                { "usage", new Dictionary<string, object>
                {
                    { "prompt_tokens", Tokens(eingabe) }, { "completion_tokens", Tokens(ausgabe.Length) },
                    { "total_tokens", Tokens(eingabe) + Tokens(ausgabe.Length) },
                } },
            };
        }

        /// <summary>
        /// Berichtigt den Text, oder übersetzt ihn, wenn die Systemanweisung das verlangt: in die
        /// genannte Sprache, ohne Angabe Deutsch ins Englische, sonst ins Deutsche.
        /// </summary>
        static string Bearbeiten(string system, string text)
        {
            int i = system.IndexOf("Übersetze den Text", StringComparison.Ordinal);
            if (i < 0) return Ersetzen(text, Berichtigung, false);
            const string Vorspann = "in diese Sprache:";
            int j = system.IndexOf(Vorspann, i, StringComparison.Ordinal);
            bool insEnglische;
            if (j < 0)
            {
                insEnglische = Treffer(text, DeEn) > Treffer(text, EnDe);
            }
            else
            {
                int ende = system.IndexOf('\n', j);
                string ziel = system.Substring(j + Vorspann.Length, (ende < 0 ? system.Length : ende) - j - Vorspann.Length).Trim();
                if (ziel.StartsWith("Engl", StringComparison.OrdinalIgnoreCase)) insEnglische = true;
                else if (ziel.StartsWith("Deutsch", StringComparison.OrdinalIgnoreCase) || ziel.StartsWith("German", StringComparison.OrdinalIgnoreCase)) insEnglische = false;
                // Für andere Sprachen gibt es keine Liste: der Text bleibt, wie er ist.
                else return text;
            }
            return Ersetzen(text, insEnglische ? DeEn : EnDe, true);
        }

        /// <summary>
        /// Ersetzt die Wörter der Liste; alles andere bleibt Zeichen für Zeichen. Großbuchstaben
        /// bleiben groß; beim Übersetzen wird nur am Satzanfang großgeschrieben, sonst gilt die Liste.
        /// </summary>
        static string Ersetzen(string text, Dictionary<string, string> liste, bool uebersetzen)
        {
            StringBuilder erg = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                if (!char.IsLetter(text[i]))
                {
                    erg.Append(text[i++]);
                    continue;
                }
                int anfang = i;
                while (i < text.Length && char.IsLetter(text[i])) i++;
                string wort = text.Substring(anfang, i - anfang);
                string neu;
                if (!liste.TryGetValue(wort.ToLowerInvariant(), out neu)) neu = wort;
                else if (wort.Length > 1 && wort == wort.ToUpperInvariant()) neu = neu.ToUpperInvariant();
                else if (char.IsUpper(wort[0]) && (!uebersetzen || Satzanfang(text, anfang))) neu = char.ToUpperInvariant(neu[0]) + neu.Substring(1);
                erg.Append(neu);
            }
            return erg.ToString();
        }

        static bool Satzanfang(string text, int stelle)
        {
            int i = stelle - 1;
            while (i >= 0 && (text[i] == ' ' || text[i] == '\t')) i--;
            return i < 0 || ".!?\n".IndexOf(text[i]) >= 0;
        }

        // Wie viele Wörter des Textes in der Liste stehen.
        static int Treffer(string text, Dictionary<string, string> liste)
        {
            return text.Split(text.Where(c => !char.IsLetter(c)).Distinct().ToArray())
                .Count(w => w.Length > 0 && liste.ContainsKey(w.ToLowerInvariant()));
        }

        static Dictionary<string, string> Liste(string datei, bool umgekehrt)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string roh in File.ReadAllLines(datei, Encoding.UTF8))
            {
                string zeile = roh.Trim();
                int gleich = zeile.IndexOf('=');
                if (zeile.StartsWith("#") || gleich <= 0) continue;
                string links = zeile.Substring(0, gleich).Trim(), rechts = zeile.Substring(gleich + 1).Trim();
                if (umgekehrt)
                {
                    string t = links;
                    links = rechts;
                    rechts = t;
                }
                // Das erste Paar gewinnt.
                if (rechts.Length > 0 && !d.ContainsKey(links.ToLowerInvariant())) d.Add(links.ToLowerInvariant(), rechts);
            }
            return d;
        }

        static object Fehler(int code, string art, string meldung, out int status)
        {
            status = code;
            return new Dictionary<string, object>
            {
                { "type", "error" },
                { "error", new Dictionary<string, object> { { "type", art }, { "message", meldung } } },
            };
        }

        // Tokens grob nach der Länge: vier Zeichen je Token.
        static int Tokens(int zeichen)
        {
            return Math.Max(1, (zeichen + 3) / 4);
        }

        static int Tokens(string s)
        {
            return Tokens(s.Length);
        }

        static object Feld(Dictionary<string, object> d, string name)
        {
            object o;
            return d != null && d.TryGetValue(name, out o) ? o : null;
        }

        // Ein Inhalt als Zeichenkette oder als Liste von Blöcken mit type "text".
        static string Inhalt(object o)
        {
            if (o is string) return (string)o;
            return string.Concat(Liste(o).OfType<Dictionary<string, object>>()
                .Where(b => (Feld(b, "type") as string) == "text").Select(b => Feld(b, "text") as string));
        }

        static IEnumerable<object> Liste(object o)
        {
            return o is string || o is IDictionary ? new object[0] : (o as IEnumerable)?.Cast<object>() ?? new object[0];
        }
    }
}
