using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Norneto
{
    /// <summary>
    /// Der Draht zum Norneto-Server: ein Formular per POST hin, key=value-Zeilen zurück. Lizenz,
    /// Namen, Heartbeat, Cloud und Updates sprechen alle so.
    /// </summary>
    internal static class ServiceApi
    {
        /// <summary>
        /// NORNETO_SERVER ersetzt die eingebaute Adresse, wenn gesetzt. Ohne Schrägstrich am Ende.
        /// </summary>
        public static string Url(string builtIn)
        {
            string env = Environment.GetEnvironmentVariable("NORNETO_SERVER");
            return (String.IsNullOrEmpty(env) ? builtIn ?? "" : env).TrimEnd('/');
        }

        /// <summary>
        /// form: abwechselnd Name und Wert. Netzfehler, Zeitüberschreitung und HTTP-Fehler kommen
        /// als Exception raus; der Aufrufer macht daraus sein "offline".
        /// </summary>
        public static Dictionary<string, string> Call(string baseUrl, string path, int timeoutMs, params string[] form)
        {
            StringBuilder body = new StringBuilder();
            for (int i = 0; i + 1 < form.Length; i += 2)
            {
                if (body.Length > 0) body.Append('&');
                body.Append(WebUtility.UrlEncode(form[i])).Append('=').Append(WebUtility.UrlEncode(form[i + 1] ?? ""));
            }
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            req.Method = "POST";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                return Parse(r.ReadToEnd());
        }

        /// <summary>key=value je Zeile; nur das erste "=" trennt.</summary>
        public static Dictionary<string, string> Parse(string text)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string line in (text ?? "").Split('\n'))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1).TrimEnd('\r');
            }
            return d;
        }

        /// <summary>Fehlende Schlüssel geben "", nie null.</summary>
        public static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d != null && d.TryGetValue(key, out v) ? v : "";
        }
    }
}
