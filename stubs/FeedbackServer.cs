/*
 * Stand-in for the suite's feedback server, so Send feedback can be tried on this machine. Run it
 * as FeedbackServer <port> <folder>: it listens on 127.0.0.1 at that port and takes POST
 * /api/feedback with the JSON that FeedbackSubmission.Payload sends, {id, app, kind, name,
 * message}. A body that is not such JSON, whose kind is not issue or recommendation, or whose
 * message is blank gets 400. An accepted report is kept as <id>.json in the folder, a line is
 * printed, and the answer is 201 with {"ok":true,"id":<its id>}.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class FeedbackServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("Feedback stand-in listening on http://127.0.0.1:" + args[0] + "/api/feedback, keeping reports in " + folder);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            using (HttpListenerResponse response = context.Response)
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/api/feedback")
                {
                    response.StatusCode = 404;
                    continue;
                }
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                Dictionary<string, object> report = Report(body);
                if (report == null)
                {
                    response.StatusCode = 400;
                    continue;
                }
                string id = (string)report["id"];
                File.WriteAllText(Path.Combine(folder, id + ".json"), body);
                Console.WriteLine("Received " + report["kind"] + " " + id + " from " + report["app"]);
                byte[] answer = Encoding.UTF8.GetBytes(Json.Serialize(new { ok = true, id = id }));
                response.StatusCode = 201;
                response.ContentType = "application/json; charset=utf-8";
                response.OutputStream.Write(answer, 0, answer.Length);
            }
        }
    }

    // The report, or null when the body is not one. The id must be a GUID, since it names the file.
    static Dictionary<string, object> Report(string body)
    {
        Dictionary<string, object> report;
        try { report = Json.DeserializeObject(body) as Dictionary<string, object>; }
        catch (ArgumentException) { return null; }
        Guid id;
        if (report == null || !new[] { "id", "app", "kind", "name", "message" }.All(key => report.ContainsKey(key) && report[key] is string)
            || !Guid.TryParseExact((string)report["id"], "D", out id)
            || ((string)report["kind"] != "issue" && (string)report["kind"] != "recommendation")
            || string.IsNullOrWhiteSpace((string)report["message"]))
            return null;
        return report;
    }
}
