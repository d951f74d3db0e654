/*
 * Tests the signature locator end to end and on its own. Each test points the locator's
 * HostAddress at the signature service, then either runs the whole extraction profile over sample
 * files or calls the locator's Execute directly. Every progress message goes into a shared list
 * under a lock, so tests can count messages by text. An optional hook lets a test act the moment a
 * given message appears, such as stopping the service or cancelling once polling starts. Some
 * tests replace the service with a small local web app on /predict, /status and /result to force
 * pending, empty or failing tasks. xUnit builds a new instance per test, and Dispose shuts the
 * service down afterwards.
 */
using CEActExtraction.Settings;
using CEActExtraction.Settings.Locators;
using CECommon.Interfaces;
using CECommon.Structures;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using RunExtraction;
using Xunit;

namespace CEActExtraction.Tests
{
    /// <summary>The signature jobs of the example host and the locator's rules, against the stand-in service on a free loopback port.</summary>
    public class SignatureLocatorTests : IDisposable
    {
        private readonly WebApplication service = SignatureService.Start(0);
        private readonly ExtractionSettings profile = ExtractionHost.LoadProject("signature.xml");
        /// <summary>
        /// Single throws unless exactly one signature locator is registered, and the cast expects
        /// that one to be a SignatureLocator.
        /// </summary>
        private readonly SignatureLocator locator = (SignatureLocator)LocatorsCollection.SignatureLocators.Single();
        private readonly List<ProgressMessage> messages = new List<ProgressMessage>();
        /// <summary>
        /// Runs after each message is recorded; the default does nothing, and tests replace it to
        /// react to one message.
        /// </summary>
        private Action<ProgressMessage> onMessage = m => { };

        public SignatureLocatorTests() => locator.HostAddress = service.Urls.Single();

        public void Dispose() => service.DisposeAsync().AsTask().Wait();

        /// <summary>
        /// The lock guards the list because reports may come from the locator's polling rather than
        /// the test thread.
        /// </summary>
        private IProgress<ProgressMessage> Progress => new ProgressMessage.ConsoleProgress<ProgressMessage>(m =>
        {
            lock (messages) messages.Add(m);
            onMessage(m);
        });

        /// <summary>
        /// Single fails if the Signature field is missing or repeated; alternatives without a Line
        /// carry no box and are dropped.
        /// </summary>
        private List<IAlternative> Signatures(WorkflowDocument doc) =>
            doc.ExtractionResults.Results.Single(r => r.ExtractionField.Name == "Signature").Alternatives.Where(a => a.Line != null).ToList();

        private List<WorkflowDocument> Run(params string[] files)
        {
            var batch = new BatchProcess(files, false);
            ExtractionHost.Run(profile, batch, Progress);
            return batch.AllExportDocuments;
        }

        /// <summary>
        /// Skips the profile and hands one file's documents straight to the locator, so a test can
        /// set TimeToLive or a CancellationToken.
        /// </summary>
        private List<IAlternative> Execute(string file, CancellationToken ct = default) =>
            locator.Execute(null, new BatchProcess(new[] { file }, false).AllExportDocuments, 1, Progress, ct);

        /// <summary>
        /// Locked for the same reason as the recording, since a poller may still be reporting while
        /// a test counts.
        /// </summary>
        private int Count(string message) { lock (messages) return messages.Count(m => m.Message.Contains(message)); }

        [Fact]
        public void DrawnSignatureOnPageTwoIsFoundWithItsBoxAndATextOnlyPdfHasNone()
        {
            var docs = Run("signed.pdf", "invoice-1.pdf");

            var signature = Assert.Single(Signatures(docs[0]));
            // PageIndex is zero-based, so 1 is the second page.
            Assert.Equal(1, signature.PageIndex);
            Assert.InRange(signature.Confidence, 50, 100);
            // The strokes span x 80..250 and y 458..412 (PDF points, from the bottom) of an A4 page.
            Assert.Equal(80 / 595.0, signature.Line.Left, 2);
            Assert.Equal(1 - 458 / 842.0, signature.Line.Top, 2);
            Assert.Equal(250 / 595.0, signature.Line.Right, 2);
            Assert.Equal(1 - 412 / 842.0, signature.Line.Bottom, 2);
            Assert.Empty(Signatures(docs[1]));
        }

        [Fact]
        public void ServiceNotRunningLeavesTheFieldEmpty()
        {
            // With the service stopped before the run, the upload gets no usable response, and
            // exactly one such message is expected.
            service.StopAsync().Wait();

            var doc = Run("signed.pdf")[0];

            Assert.Empty(Signatures(doc));
            Assert.Equal(1, Count("Unhandled response code from the server"));
        }

        [Fact]
        public void DocumentThatIsNotAPdfIsNotSent()
        {
            // The profile's own XML serves as a document that is not a PDF.
            var doc = Run("signature.xml")[0];

            Assert.Empty(Signatures(doc));
            Assert.Equal(1, Count("Media is not of type pdf"));
        }

        [Fact]
        public void ErrorOfTheServiceOnUploadReturnsNothing()
        {
            // A GUID in the name keeps parallel runs from sharing the file; its text content makes
            // the service fail on upload.
            var file = Path.Combine(Path.GetTempPath(), "ceact-" + Guid.NewGuid() + ".pdf");
            File.WriteAllText(file, "not a PDF");

            Assert.Empty(Execute(file));
            Assert.Contains(messages, m => m.ProgressType == ProgressTypes.Error && m.Message.StartsWith("An error occurred on the signature server"));
        }

        [Fact]
        public void TaskStillPendingAtTimeToLiveEndsWithoutResult()
        {
            // A service whose task never leaves its queue, so the outcome does not hang on the machine's speed.
            using var queue = WebApplication.CreateBuilder().Build();
            queue.Urls.Add("http://127.0.0.1:0");
            // Every upload gets a fresh task id with status 201, and status stays PENDING, so only
            // TimeToLive can end the polling.
            queue.MapPost("/predict", () => Results.Json(Guid.NewGuid().ToString(), statusCode: 201)).DisableAntiforgery();
            queue.MapGet("/status", () => Results.Json("PENDING"));
            queue.Start();
            locator.HostAddress = queue.Urls.Single();
            locator.TimeToLive = 300;

            Assert.Empty(Execute("signed.pdf"));
            Assert.Equal(1, Count("Task exceeded runtime of 300 milliseconds"));
        }

        [Fact]
        public void ResultThatFailsOrIsEmptyEndsThatDocumentAndKeepsTheOthers()
        {
            // Three tasks: the first result holds a signature, the second is empty, the third fails.
            var tasks = new List<string>();
            using var results = WebApplication.CreateBuilder().Build();
            results.Urls.Add("http://127.0.0.1:0");
            // Ids are kept in upload order, so the first document uploaded receives result 0
            // below.
            results.MapPost("/predict", () => { lock (tasks) tasks.Add(Guid.NewGuid().ToString()); return Results.Json(tasks[^1], statusCode: 201); }).DisableAntiforgery();
            results.MapGet("/status", () => Results.Json("SUCCESS"));
            // An id not in the list gives −1 and falls to the 500 branch, like the third task.
            results.MapGet("/result", (string task_id) => tasks.IndexOf(task_id) switch
            {
                0 => Results.Text("{\"Pages\":[{\"Index\":1,\"Predictions\":[{\"Coordinates\":[0.1,0.4,0.4,0.5],\"Probability\":0.9}]}]}", "application/json"),
                1 => Results.Text(""),
                _ => Results.Text("Internal error", statusCode: 500),
            });
            results.Start();
            locator.HostAddress = results.Urls.Single();

            // Running on another task with a bounded Wait turns a hang into a failed assertion
            // instead of a stuck test run.
            var call = Task.Run(() => locator.Execute(null, new BatchProcess(new[] { "signed.pdf", "signed.pdf", "signed.pdf" }, false).AllExportDocuments, 1, Progress, default));

            Assert.True(call.Wait(TimeSpan.FromSeconds(20)));
            // Only the first task's prediction survives; the empty and failing results drop their
            // own documents without stopping the rest.
            Assert.Equal(1, Assert.Single(call.Result).PageIndex);
        }

        [Fact]
        public void ServiceGoneWhileTaskIsPolledEndsAtTimeToLive()
        {
            locator.TimeToLive = 1500;
            // The service stops as soon as polling begins, so every status request fails until the
            // 1500 ms TimeToLive runs out.
            onMessage = m => { if (m.Message.StartsWith("Starting http poller")) service.StopAsync().Wait(); };

            var call = Task.Run(() => Execute("signed.pdf"));

            Assert.True(call.Wait(TimeSpan.FromSeconds(20)));
            Assert.Empty(call.Result);
        }

        [Fact]
        public void CancellationEndsTheCallAndItsPolling()
        {
            var cts = new CancellationTokenSource();
            // Cancelling at the start of polling exercises cancellation during the wait, not
            // during the upload.
            onMessage = m => { if (m.Message.StartsWith("Starting http poller")) cts.Cancel(); };

            Assert.Empty(Execute("signed.pdf", cts.Token));

            // A poller still running would report every empty answer of the stopped service.
            service.StopAsync().Wait();
            Thread.Sleep(1500);
            // One empty-answer report is tolerated because a request may already be in flight when
            // the cancel lands.
            Assert.InRange(Count("Response from host was null or empty"), 0, 1);
        }
    }
}
