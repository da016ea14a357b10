/*
 * Sends text corrections and model-list queries over one shared HttpClient to either a
 * Messages-style or a Chat-style endpoint, choosing headers and request body by the provider's
 * interface kind. Pruefen builds the JSON through Logik and sends it through Senden. When a 400 or
 * 422 error names a parameter it sent, it records that parameter in a process-wide blocklist and
 * resends without it. Transient failures are retried with growing waits, a 200 answer goes through
 * Auswerten, and every other outcome ends in a KorrekturFehler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Textkorrektur
{
public static class Dienst
{
    public const string StandardAdresse = "https://api.anthropic.com/v1/messages";
    public const string StandardModell = "claude-haiku-4-5";

    const string ApiVersion = "2023-06-01";

    // Eine gemeinsame Verbindung für alle Aufrufe.
    static readonly HttpClient Http = Erzeugen();

    static HttpClient Erzeugen()
    {
        HttpClient c = new HttpClient();
        // The timeout message in Senden reads this value back, so changing it here also changes
        // the reported seconds.
        c.Timeout = TimeSpan.FromSeconds(180);
        c.DefaultRequestHeaders.ExpectContinue = false;
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Korrektur/" + Logik.Version);
        return c;
    }

    // Wiederholung bei vorübergehendem Aussetzen (HTTP 408, 409, 429, 5xx):
    // das Programm versucht es bis zu zweimal, bevor es sich geschlagen gibt.
    public static int WarteMs = 1000;

    /// <summary>
    /// One lock guards the blocklist, because concurrent Pruefen calls read and add entries.
    /// </summary>
    static readonly object Sperre = new object();
    /// <summary>
    /// Keys have the form "parameter|provider id|model" and compare case-insensitively; the shown
    /// code only adds entries, so a block lasts as long as the process.
    /// </summary>
    static readonly HashSet<string> Abgelehnt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Result of one HTTP exchange: either Status and Inhalt (plus an optional Retry-After delay)
    /// or Netz, set for transport failures, in which case Status stays 0.
    /// </summary>
    sealed class Rueckmeldung
    {
        public int Status;
        public string Inhalt;
        public TimeSpan? Spaeter;
        public Exception Netz;
    }

    /// <summary>
    /// Transport errors are returned rather than thrown, so the caller decides about retries; only
    /// cancellation by the caller's token escapes. Messages providers always get the key and
    /// version headers, others get a Bearer header only when a key is present.
    /// </summary>
    static async Task<Rueckmeldung> Senden(KiAnbieter ki, HttpMethod methode, string adresse, string schluessel, string json, CancellationToken abbruch)
    {
        var rueckmeldung = new Rueckmeldung();
        try
        {
            using (HttpRequestMessage anfrage = new HttpRequestMessage(methode, adresse))
            {
                if (ki.Art == Schnittstelle.Messages)
                {
                    anfrage.Headers.TryAddWithoutValidation("x-api-key", schluessel);
                    anfrage.Headers.TryAddWithoutValidation("anthropic-version", ApiVersion);
                }
                else if (!string.IsNullOrEmpty(schluessel))
                {
                    anfrage.Headers.TryAddWithoutValidation("Authorization", "Bearer " + schluessel);
                }
                if (json != null)
                {
                    anfrage.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                using (HttpResponseMessage antwort = await Http.SendAsync(anfrage, abbruch))
                {
                    rueckmeldung.Status = (int)antwort.StatusCode;
                    byte[] daten = await antwort.Content.ReadAsByteArrayAsync();
                    rueckmeldung.Inhalt = Encoding.UTF8.GetString(daten);
                    // Delta is null when the server sends a date instead of seconds, so only the
                    // seconds form influences the wait.
                    if (antwort.Headers.RetryAfter != null) rueckmeldung.Spaeter = antwort.Headers.RetryAfter.Delta;
                }
            }
        }
        catch (HttpRequestException fehler)
        {
            rueckmeldung.Netz = fehler;
        }
        catch (TaskCanceledException fehler)
        {
            // HttpClient also reports its own timeout as TaskCanceledException; checking the token
            // separates a user cancel from a timeout.
            if (abbruch.IsCancellationRequested)
            {
                throw new OperationCanceledException(abbruch);
            }
            rueckmeldung.Netz = new TimeoutException("Keine Antwort nach " + (int)Http.Timeout.TotalSeconds + " s.", fehler);
        }
        return rueckmeldung;
    }

    /// <summary>
    /// The configured provider name wins; otherwise the URL's authority (host plus any non-default
    /// port) names the service in messages, and an unparsable address gets a generic phrase.
    /// </summary>
    static string Firma(KiAnbieter ki, string adresse)
    {
        if (ki.Firma != null) return ki.Firma;
        Uri uri;
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out uri)) return "dem KI-Dienst";
        return uri.Authority;
    }

    // Meldung zum Zugriff-Fehler.
    static KorrekturFehler NetzFehler(Exception netz, string firma)
    {
        // Other failures show the message of the innermost exception in the chain.
        string text = netz is TimeoutException
            ? "Keine Antwort von " + firma + " (Zeitüberschreitung)."
            : "Keine Verbindung zu " + firma + ": " + Innerste(netz).Message;
        return new KorrekturFehler(text);
    }

    static bool Gesperrt(string was, KiAnbieter ki, string modell)
    {
        lock (Sperre) return Abgelehnt.Contains(was + "|" + ki.Kennung + "|" + modell);
    }

    static void Sperren(string was, KiAnbieter ki, string modell)
    {
        lock (Sperre) Abgelehnt.Add(was + "|" + ki.Kennung + "|" + modell);
    }

    /// <summary>
    /// The counter versuche is shared by network and HTTP retries. Parameter-stripping resends do
    /// not count, but each of the three parameters can be stripped only once, because the next
    /// round sees it blocked and leaves it out.
    /// </summary>
    public static async Task<Korrektur> Pruefen(KiAnbieter ki, string adresse, string schluessel, string modell, string regeln, string kern, CancellationToken abbruch)
    {
        var uhr = Stopwatch.StartNew();
        string firma = Firma(ki, adresse);
        int versuche = 0;
        for (;;)
        {
            abbruch.ThrowIfCancellationRequested();
            bool mitTemp, mitAufwand, mitGrenze;
            string json;
            if (ki.Art == Schnittstelle.Messages)
            {
                // For Messages, temperature and effort exclude each other: a model that allows
                // temperature gets temperature, any other gets effort; the token limit is always
                // sent.
                bool temperaturErlaubt = Logik.MitTemperatur(modell);
                mitTemp = temperaturErlaubt && !Gesperrt("temperature", ki, modell);
                mitAufwand = !temperaturErlaubt && !Gesperrt("aufwand", ki, modell);
                mitGrenze = true;
                json = Logik.AnfrageJson(modell, regeln, kern, mitTemp, mitAufwand);
            }
            else
            {
                // For Chat, each optional field follows the provider settings unless blocked;
                // passing null omits the reasoning level or the token-limit field.
                mitTemp = ki.MitTemperatur && !Gesperrt("temperature", ki, modell);
                mitAufwand = ki.Denkstufe != null && !Gesperrt("aufwand", ki, modell);
                mitGrenze = !Gesperrt("grenze", ki, modell);
                json = Logik.ChatAnfrageJson(modell, regeln, kern, mitTemp, mitAufwand ? ki.Denkstufe : null, mitGrenze ? ki.TokenFeld : null);
            }
            var antwort = await Senden(ki, HttpMethod.Post, adresse, schluessel, json, abbruch);
            if (antwort.Netz != null)
            {
                // A timeout fails at once; other transport errors wait 1× and then 3× WarteMs (1
                // s, then 3 s with the default) before a third failure gives up.
                if (versuche >= 2 || antwort.Netz is TimeoutException) throw NetzFehler(antwort.Netz, firma);
                versuche++;
                await Task.Delay(WarteMs * (versuche == 1 ? 1 : 3), abbruch);
                continue;
            }
            if (antwort.Status == 200) return Auswerten(ki, antwort.Inhalt, uhr, firma);
            string meldung = Logik.FehlerMeldung(antwort.Inhalt);
            // Only one parameter is removed per round, checked in the order temperature, effort,
            // limit, and only if that parameter was actually sent.
            if (antwort.Status == 400 || antwort.Status == 422)
            {
                if (meldung != null)
                {
                    if (mitTemp && Nennt(meldung, "temperature"))
                    {
                        Sperren("temperature", ki, modell);
                        continue;
                    }
                    // Any of the three terms counts, because Nennt is a case-insensitive substring
                    // test.
                    if (mitAufwand && (Nennt(meldung, "effort") || Nennt(meldung, "output_config") || Nennt(meldung, "reasoning")))
                    {
                        Sperren("aufwand", ki, modell);
                        continue;
                    }
                    // The prefix "max_" matches any token-limit field name that begins with it.
                    if (mitGrenze && ki.Art == Schnittstelle.Chat && Nennt(meldung, "max_"))
                    {
                        Sperren("grenze", ki, modell);
                        continue;
                    }
                }
            }
            bool voruebergehend = antwort.Status == 408 || antwort.Status == 409 || antwort.Status == 429 || antwort.Status >= 500;
            // A message that Logik.KeinGuthaben flags is not retried, even when the status would
            // be transient.
            if (voruebergehend && versuche < 2 && !Logik.KeinGuthaben(meldung))
            {
                versuche++;
                TimeSpan warten = TimeSpan.FromMilliseconds(WarteMs * (versuche == 1 ? 1 : 3));
                // Retry-After can only lengthen the wait and is capped at 20 s: on the second
                // retry (3000 ms), 60 s becomes 20 s, while 2 s keeps 3 s.
                if (antwort.Spaeter.HasValue && antwort.Spaeter.Value > warten)
                {
                    warten = antwort.Spaeter.Value > TimeSpan.FromSeconds(20) ? TimeSpan.FromSeconds(20) : antwort.Spaeter.Value;
                }
                await Task.Delay(warten, abbruch);
                continue;
            }
            throw new KorrekturFehler(Logik.FehlerText(firma, antwort.Status, meldung, modell));
        }
    }

    static bool Nennt(string meldung, string wort)
    {
        return meldung.IndexOf(wort, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The elapsed time comes from the stopwatch started in Pruefen, so it includes every attempt
    /// and wait.
    /// </summary>
    static Korrektur Auswerten(KiAnbieter ki, string inhalt, Stopwatch uhr, string firma)
    {
        ModellAntwort antwort;
        // The three exception types the parsers may throw all map to one unreadable-answer error.
        try
        {
            if (ki.Art == Schnittstelle.Messages) antwort = Logik.AntwortLesen(inhalt);
            else antwort = Logik.ChatAntwortLesen(inhalt);
        }
        catch (ArgumentException)
        {
            throw new KorrekturFehler("Unlesbare Antwort von " + firma + ".");
        }
        catch (FormatException)
        {
            throw new KorrekturFehler("Unlesbare Antwort von " + firma + ".");
        }
        catch (InvalidOperationException)
        {
            throw new KorrekturFehler("Unlesbare Antwort von " + firma + ".");
        }
        // Stop reasons are checked before the text is extracted, so a cut-off answer is never
        // returned as a correction.
        if (antwort.StopGrund == "refusal")
            throw new KorrekturFehler("Das Modell hat die Bearbeitung dieses Textes abgelehnt.");
        if (antwort.StopGrund == "max_tokens")
            throw new KorrekturFehler("Die Antwort wurde abgeschnitten. Bitte weniger Text auf einmal markieren.");
        bool mitRahmen;
        string ergebnis = Logik.ErgebnisAusAntwort(antwort.Text, out mitRahmen);
        if (ergebnis.Length == 0) throw new KorrekturFehler("Das Modell hat keinen Text zurückgegeben.");
        return new Korrektur {
            Kern = ergebnis,
            MitRahmen = mitRahmen,
            EingabeTokens = antwort.EingabeTokens,
            AusgabeTokens = antwort.AusgabeTokens,
            Millisekunden = uhr.ElapsedMilliseconds,
        };
    }

    // Die Modell-Liste: die Modelle lesen, die der Dienst anbietet.
    public static async Task<List<string>> Modelle(KiAnbieter ki, string adresse, string schluessel, CancellationToken abbruch)
    {
        string firma = Firma(ki, adresse);
        // The model list gets a single attempt, with no retries or parameter blocking.
        var antwort = await Senden(ki, HttpMethod.Get, ModellAdresse(ki, adresse), schluessel, null, abbruch);
        if (antwort.Netz != null) throw NetzFehler(antwort.Netz, firma);
        if (antwort.Status != 200) throw new KorrekturFehler(Logik.FehlerText(firma, antwort.Status, Logik.FehlerMeldung(antwort.Inhalt), null));
        try
        {
            return Logik.ModelleLesen(antwort.Inhalt);
        }
        catch (ArgumentException)
        {
            throw new KorrekturFehler("Unlesbare Modell-Liste von " + firma + ".");
        }
        catch (FormatException)
        {
            throw new KorrekturFehler("Unlesbare Modell-Liste von " + firma + ".");
        }
        catch (InvalidOperationException)
        {
            throw new KorrekturFehler("Unlesbare Modell-Liste von " + firma + ".");
        }
    }

    // Aus der Dienstadresse die Adresse mit „/models" machen.
    public static string ModellAdresse(KiAnbieter ki, string adresse)
    {
        string endung = ki.Art == Schnittstelle.Messages ? "/messages" : "/chat/completions";
        string basis = adresse.Trim().TrimEnd('/');
        if (basis.EndsWith(endung, StringComparison.OrdinalIgnoreCase))
            basis = basis.Substring(0, basis.Length - endung.Length);
        return basis + "/models" + (ki.Art == Schnittstelle.Messages ? "?limit=1000" : "");
    }

    /// <summary>
    /// Follows the InnerException chain to its last element; returns e itself when there is none.
    /// </summary>
    static Exception Innerste(Exception e)
    {
        while (e.InnerException != null) e = e.InnerException;
        return e;
    }
}
}
