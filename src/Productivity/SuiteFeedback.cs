/*
 * Stores feedback reports as one JSON file each, named by the report's GUID, and posts single
 * submissions to a web service. SuiteFeedback.Save writes a temporary name and then renames it to
 * .json, so Read, which lists only .json files, never sees a partial report. Read validates every
 * file and sorts newest first by timestamp text. FeedbackSubmission carries a GUID fixed per
 * instance, and SendAsync counts a send as delivered only when the service echoes that GUID with
 * ok set to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Productivity
{
    /// <summary>Per-suite local feedback. Each submission is a JSON file; the visible timestamp is UTC.</summary>
    internal sealed class SuiteFeedback
    {
        readonly string folder;
        readonly string app;

        /// <summary>
        /// Report's public fields are serialized by name, so those field names are the JSON keys in
        /// every saved file.
        /// </summary>
        internal readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal SuiteFeedback(string root, string product)
        {
            folder = Path.Combine(root, "FeedbackReports");
            app = product;
        }

        internal Report Save(string kind, string name, string message)
        {
            // Only the two exact lowercase kinds are accepted, and a blank message is refused
            // before anything touches the disk.
            if ((kind != "issue" && kind != "recommendation") || string.IsNullOrWhiteSpace(message))
                throw new InvalidDataException("Write your feedback first.");
            Directory.CreateDirectory(folder);
            // The timestamp is fixed-width UTC text, so ordinal string order matches time order,
            // which Read relies on for sorting.
            Report report = new Report
            {
                id = Guid.NewGuid().ToString("D"),
                app = app,
                kind = kind,
                name = (name ?? "").Trim(),
                message = message.Trim(),
                at = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            };
            string path = Path.Combine(folder, report.id);
            // CreateNew on a fresh GUID name never overwrites. The default StreamWriter encoding
            // is UTF-8 without a byte order mark.
            using (StreamWriter writer = new StreamWriter(new FileStream(path + ".tmp", FileMode.CreateNew, FileAccess.Write, FileShare.None)))
                writer.Write(Json.Serialize(report));
            // The file gets its .json name only after the writer is closed, so Read sees the whole
            // report at once.
            File.Move(path + ".tmp", path + ".json");
            return report;
        }

        internal List<Report> Read()
        {
            List<Report> saved = new List<Report>();
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.EnumerateFiles(folder, "*.json"))
            {
                Guid id;
                // Files not named by a hyphenated GUID, and reparse points such as symbolic links,
                // are skipped silently.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out id)
                    || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    continue;
                Report item = Json.Deserialize<Report>(File.ReadAllText(file));
                // Any other bad file stops the whole read with an exception instead of being
                // skipped. This covers a file from another app and a file whose id differs from
                // its name.
                if (item == null || item.app != app || item.message == null || id.ToString("D") != item.id)
                    throw new InvalidDataException("A saved report is unreadable.");
                saved.Add(item);
            }
            // The arguments are swapped so the newest timestamp comes first.
            saved.Sort((x, y) => string.CompareOrdinal(y.at, x.at));
            return saved;
        }

        internal sealed class Report
        {
            public string id;
            public string app;
            public string kind;
            public string name;
            public string message;
            public string at;
            public override string ToString()
            {
                // Any kind other than recommendation displays as Issue, and an empty name drops
                // its separator, giving Issue · followed by the timestamp.
                return (kind == "recommendation" ? "Recommendation" : "Issue")
                    + (string.IsNullOrEmpty(name) ? "" : " · " + name) + " · " + at;
            }
        }
    }

    /// <summary>A single feedback submission sent to the feedback service.</summary>
    internal sealed class FeedbackSubmission
    {
        readonly string app;
        readonly string kind;
        readonly string name;
        readonly string message;
        /// <summary>
        /// The id is fixed once per instance, so resending the same object carries the same id for
        /// Received to match.
        /// </summary>
        internal readonly string Id = Guid.NewGuid().ToString("D");

        internal FeedbackSubmission(string app, string kind, string name, string message)
        {
            this.app = app;
            this.kind = kind;
            this.name = name;
            this.message = message;
        }

        internal bool Matches(string type, string author, string text)
        {
            // This is an exact, case-sensitive comparison of kind, name and message; app and Id
            // are not compared.
            return kind == type && name == author && message == text;
        }

        internal byte[] Payload()
        {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // The anonymous object's property names become the JSON keys, and GetBytes adds no
            // byte order mark.
            return Encoding.UTF8.GetBytes(json.Serialize(new {
                id = Id,
                app = app,
                kind = kind,
                name = name,
                message = message
            }));
        }

        internal static HttpWebRequest CreateRequest()
        {
            // SUITE_FEEDBACK_URL, when set, replaces the service's address.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                Environment.GetEnvironmentVariable("SUITE_FEEDBACK_URL") ?? "https://feedback.example/api/feedback");
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            // Redirects are not followed, so a 3xx status reaches Received, which accepts only 200
            // and 201.
            request.AllowAutoRedirect = false;
            request.UseDefaultCredentials = false;
            // Timeout does not govern the asynchronous calls, so SendAsync reuses this 15000
            // millisecond value for its own cancellation timer.
            request.Timeout = request.ReadWriteTimeout = 15000;
            return request;
        }

        internal bool Received(HttpStatusCode status, string body)
        {
            if (status != HttpStatusCode.OK && status != HttpStatusCode.Created) return false;
            Dictionary<string, object> result = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
            object ok, id;
            // true.Equals(ok) holds only for a JSON boolean true, not for the string "true" or the
            // number 1. The echoed id must be a string equal to this Id.
            return result != null && result.TryGetValue("ok", out ok) && true.Equals(ok)
                && result.TryGetValue("id", out id) && Id.Equals(id);
        }

        // Use one bounded operation for connection, upload, response wait, and body download.
        internal async Task<bool> SendAsync()
        {
            HttpWebRequest request = CreateRequest();
            byte[] data = Payload();
            // ContentLength must be set before the request stream is opened.
            request.ContentLength = data.Length;
            // After request.Timeout milliseconds the token fires, and Abort cancels whichever step
            // is pending. That step then fails with a WebException caught below.
            using (CancellationTokenSource timeout = new CancellationTokenSource(request.Timeout))
            using (timeout.Token.Register(request.Abort))
            {
                try
                {
                    using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                        await stream.WriteAsync(data, 0, data.Length, timeout.Token).ConfigureAwait(false);
                    using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string body = await reader.ReadToEndAsync().ConfigureAwait(false);
                        // A response that finished just as the timer fired still counts as a
                        // failure.
                        return !timeout.IsCancellationRequested && Received(response.StatusCode, body);
                    }
                }
                catch (WebException error)
                {
                    // Statuses of 400 and above arrive as a WebException carrying the response,
                    // which is closed to release the connection.
                    if (error.Response != null) error.Response.Close();
                    return false;
                }
            }
        }
    }
}
