/*
 * Runs the Help menu's jobs: Poppy Help's page beside the program, and the feedback window's send,
 * save and copy, with the send going to the stand-in server from stubs/ that the test starts
 * itself on a free loopback port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Productivity;
using Xunit;

public class FeedbackTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder because xUnit builds a new instance of the class for each
    /// test, so saved reports from one test never show up in another.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "easyscan-feedback-" + Guid.NewGuid().ToString("N"));

    public FeedbackTests()
    {
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        // Clears the feedback URL so later tests do not pick up the port of a stub that is already
        // gone.
        Environment.SetEnvironmentVariable("SUITE_FEEDBACK_URL", null);
        // Copies the open forms to a list first, because disposing a form takes it out of
        // Application.OpenForms while the loop would still be walking it.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        Directory.Delete(root, true);
    }

    static FeedbackWindow Open(FeedbackWindow window)
    {
        window.Show();
        // Handles the messages waiting after Show so the window is fully set up before the test
        // reads or types into its controls.
        Application.DoEvents();
        return window;
    }

    // Pumps the window's messages until the send has finished.
    static void Send(FeedbackWindow window)
    {
        Task sending = window.SendReport();
        // Allows up to 3000 rounds of 10 ms, about 30 seconds, handling window messages between
        // checks. The assert below fails if the send is still running after that.
        for (int i = 0; i < 3000 && !sending.IsCompleted; i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(sending.IsCompleted);
    }

    static void Click(Control parent, string label)
    {
        // Searches depth first and clicks every button whose text matches. Only non-buttons are
        // searched inside, so a button nested in another button would be missed.
        foreach (Control child in parent.Controls)
        {
            if (child is Button && child.Text == label) ((Button)child).PerformClick();
            else Click(child, label);
        }
    }

    /// <summary>
    /// Reads the window's private status label and draft box through ScanWindowTests.Member by
    /// field name.
    /// </summary>
    static string Status(FeedbackWindow window) { return ((Label)ScanWindowTests.Member(window, "status")).Text; }
    static TextBox Draft(FeedbackWindow window) { return (TextBox)ScanWindowTests.Member(window, "draft"); }

    [Fact]
    public void PoppyHelpFindsThePageShippedBesideTheProgram()
    {
        ProcessStartInfo page = FeedbackWindow.PoppyPage();
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Poppy Help.html"), page.FileName);
        Assert.Contains("Easy Scan", File.ReadAllText(page.FileName));
    }

    [Fact]
    public void SendFeedbackIsReceivedByTheServerAndUnconfirmedWhenNothingAnswers()
    {
        // Binding to port 0 lets the system pick a free port. Stopping the listener frees that
        // port for the stub to take.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string inbox = Path.Combine(root, "inbox");
        string server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FeedbackServer.exe");
        // The executable path and the inbox path are quoted so folders with spaces survive as
        // single arguments. The stub creates the inbox itself.
        Process stub = Process.Start(new ProcessStartInfo("mono", "\"" + server + "\" " + port + " \"" + inbox + "\"") { UseShellExecute = false });
        try
        {
            Environment.SetEnvironmentVariable("SUITE_FEEDBACK_URL", "http://127.0.0.1:" + port + "/api/feedback");
            FeedbackWindow window = Open(new FeedbackWindow("Easy Scan", root));
            // The blank draft is sent before the stub is known to be listening. The expected
            // answer is only the request to write something first.
            Send(window);
            Assert.Equal("Write your feedback first.", Status(window));
            // Polls for up to about 10 seconds (100 tries, 100 ms apart) until the stub accepts a
            // connection.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            Draft(window).Text = "The scanner button sticks.";
            Send(window);
            Assert.Equal("Feedback received. Thank you.", Status(window));
            // Single also proves the blank attempt left no file in the inbox.
            Assert.Contains("The scanner button sticks.", File.ReadAllText(Directory.GetFiles(inbox, "*.json").Single()));
            stub.Kill();
            // Waits for the exit so the port is closed before the next send, which must then
            // report unconfirmed delivery.
            stub.WaitForExit();
            Draft(window).Text = "Again.";
            Send(window);
            Assert.Equal("Delivery unconfirmed. Try sending again or save on this device.", Status(window));
        }
        finally
        {
            // Kills the stub when an assert failed before the planned kill ran.
            if (!stub.HasExited) stub.Kill();
        }
    }

    [Fact]
    public void ReceivedNeedsASuccessStatusOkTrueAndTheSameId()
    {
        FeedbackSubmission report = new FeedbackSubmission("Easy Scan", "issue", "", "Jams.");
        string echo = "{\"ok\":true,\"id\":\"" + report.Id + "\"}";
        // Received needs all three: a success status (201 passes, 302 does not), ok as the JSON
        // boolean true rather than the string "true", and this report's own id.
        Assert.True(report.Received(HttpStatusCode.Created, echo));
        Assert.False(report.Received(HttpStatusCode.Found, echo));
        Assert.False(report.Received(HttpStatusCode.OK, "{\"ok\":\"true\",\"id\":\"" + report.Id + "\"}"));
        Assert.False(report.Received(HttpStatusCode.OK, "{\"ok\":true,\"id\":\"" + Guid.NewGuid() + "\"}"));
    }

    [Fact]
    public void SavedFeedbackIsListedNewestFirstAndCopiedToShare()
    {
        // Gives the window a delegate that completes with false in place of a network send. This
        // test only saves and copies.
        FeedbackWindow window = Open(new FeedbackWindow("Easy Scan", root, report => Task.FromResult(false)));
        Draft(window).Text = "First.";
        Click(window, "Save on device");
        // A short pause so the second save is clearly newer for the newest-first order checked
        // below.
        Thread.Sleep(20);
        ((ComboBox)ScanWindowTests.Member(window, "kind")).SelectedIndex = 1;
        Draft(window).Text = "Second.";
        Click(window, "Save on device");
        ComboBox saved = (ComboBox)ScanWindowTests.Member(window, "saved");
        Assert.Equal(new[] { "Second.", "First." }, saved.Items.Cast<SuiteFeedback.Report>().Select(r => r.message));
        Click(window, "Copy saved report");
        Assert.Equal("Copied. Paste it into a message to share.", Status(window));
        // The copied text is the app name and the kind's display name, joined by " · ", then CRLF
        // and the message. Index 1 of the kind box shows as Recommendation.
        Assert.Equal("Easy Scan · Recommendation\r\nSecond.", Clipboard.GetText());
    }

    [Fact]
    public void ReadFailsOnAForeignOrBrokenReport()
    {
        SuiteFeedback store = new SuiteFeedback(root, "Easy Scan");
        // The kind is case-sensitive: "Issue" is refused while "issue" is accepted.
        Assert.Throws<InvalidDataException>(() => store.Save("Issue", "", "Jams."));
        store.Save("issue", "", "Jams.");
        new SuiteFeedback(root, "Other App").Save("issue", "", "Not ours.");
        // A report saved by another app under the same root makes Read fail for this app.
        Assert.Throws<InvalidDataException>(() => store.Read());
        string broken = Path.Combine(root, "broken");
        Directory.CreateDirectory(Path.Combine(broken, "FeedbackReports"));
        // A lone "{" is cut-off JSON. Only some exception is required, not a particular type.
        File.WriteAllText(Path.Combine(broken, "FeedbackReports", Guid.NewGuid() + ".json"), "{");
        Assert.ThrowsAny<Exception>(() => new SuiteFeedback(broken, "Easy Scan").Read());
    }
}
