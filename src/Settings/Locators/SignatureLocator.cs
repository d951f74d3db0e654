using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using CECommon;
using CECommon.Interfaces;
using CECommon.Structures;
using CEActExtraction.Settings.ExtractionTypes;
using Newtonsoft.Json;
using RestSharp;

namespace CEActExtraction.Settings.Locators;

/// <summary>
///     This extraction method sends the media to a signature detection service to
///     locate physical and digital signatures within the media
/// </summary>
[Serializable]
public class SignatureLocator : BaseLocator
{
    /// <summary>
    ///     timeToLive (ttl)
    ///     The maximum length of time (in milliseconds) that we wait for the task to be completed by the API.
    /// </summary>
    public int TimeToLive { get; set; } = 30 * 60 * 1000;

    /// <summary>
    /// Sends each document's single PDF to the signature service and polls until a result arrives.
    /// Each detected area becomes one alternative.
    /// </summary>
    public override LocatorTypes LocatorType => LocatorTypes.Signature;

    /// <summary>
    ///     The address of the host that will process the request
    /// </summary>
    /// <example>
    ///     http://127.0.0.1:5555
    ///     http://localhost:5555
    /// </example>
    public string HostAddress { get; set; }

    /// <summary>
    ///     The maximum length of time (specified in milliseconds) that we will wait for the response from the API.
    /// </summary>
    /// <remarks> See <see href="https://restsharp.dev/advanced/timeouts-and-cancellation.html" /> </remarks>
    public int MaxTimeOut { get; set; }

    /// <summary>
    ///     The confidence level which the model must reach before returning a result.
    /// </summary>
    public double ConfidenceLevel { get; set; }

    public override XmlElement SaveToXml(XmlDocument xml)
    {
        XmlElement xnMain = base.SaveToXml(xml);

        XmlElement xn = xml.CreateElement("HostAddress");
        xn.InnerText = HostAddress;
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("MaxTimeOut");
        xn.InnerText = MaxTimeOut.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("TimeToLive");
        xn.InnerText = TimeToLive.ToString();
        xnMain.AppendChild(xn);

        xn = xml.CreateElement("ConfidenceLevel");
        xn.InnerText = ConfidenceLevel.ToString(CultureInfo.InvariantCulture);
        xnMain.AppendChild(xn);

        return xnMain;
    }

    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        base.LoadFromXml(xnMain, optional);
        HostAddress = SettingsLoader.LoadString(xnMain, "HostAddress", optional);
        MaxTimeOut = SettingsLoader.LoadInteger(xnMain, "MaxTimeOut", optional);
        TimeToLive = SettingsLoader.LoadInteger(xnMain, "TimeToLive", optional);
        ConfidenceLevel = SettingsLoader.LoadDouble(xnMain, "ConfidenceLevel", optional);

        return this;
    }

    public override List<ValidateResult> Validate()
    {
        var lstReturn = base.Validate();

        if (string.IsNullOrWhiteSpace(HostAddress))
            lstReturn.Add(new ValidateResult("Host address cannot be null"));

        return lstReturn;
    }

    /// <summary>
    ///     Locate the media via the signature AI model
    /// </summary>
    /// <param name="targetText">Text of the pattern that is used to perform the location match</param>
    /// <param name="docs">The list of all documents to be performed the location match upon</param>
    /// <param name="processId">A unique process Id, used to track the location</param>
    /// <param name="progress">The progress observable used for logging</param>
    /// <param name="ct">The cancellation token for the setting</param>
    public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId,
        IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false,
        string fileCriteria = ".*", IDocumentProcess docProcess = null,
        bool stopOnFirst = false)
    {
        List<IAlternative> lstReturn = new List<IAlternative>();

        Action<string> logInfo = s => progress.Report(new ProgressMessage(s, processId, ProgressTypes.Info));
        HttpPoller<string>[] pollers = null;

        try
        {
            // Every document is checked before anything is uploaded. One document that fails the
            // checks ends the whole call with an empty list. A document with no media throws here
            // and is handled by the catch below.
            foreach (var document in docs)
            {
                if (document.Media.Count > 1)
                {
                    logInfo.Invoke("Media cannot be larger than one. Skipping file for signature extraction.");
                    return lstReturn;
                }

                if (Path.GetExtension(document.Media.FirstOrDefault().FileName)
                        .Equals(".pdf", StringComparison.OrdinalIgnoreCase) is false)
                {
                    logInfo.Invoke(
                        "Media is not of type pdf, make sure media is of type pdf. Skipping file for signature extraction.");
                    return lstReturn;
                }
            }

            var client = new RestClient(HostAddress);


            // Each document must signal exactly once before Wait returns. With zero documents, the
            // count starts at zero and Wait returns at once.
            CountdownEvent countdown = new CountdownEvent(docs.Count);
            pollers = new HttpPoller<string>[docs.Count];
            List<Document> results = new List<Document>();

            foreach (var document in docs)
            {
                var file = document.Media.FirstOrDefault();
                var request = new RestRequest("predict", Method.Post);
                // Invariant culture keeps the decimal point, so 0.5 is sent as "0.5" and not
                // "0,5".
                var confidence = ConfidenceLevel.ToString(CultureInfo.InvariantCulture);
                request.AddParameter("confidence", confidence, ParameterType.QueryString);
                request.AddFile("file", file.FileName, contentType: "application/pdf");
                var response = client.Execute(request);

                switch (response.StatusCode)
                {
                    // Only 201 Created starts a task. Its body is a JSON string holding the task
                    // id, which must parse as a Guid.
                    case HttpStatusCode.Created:
                    {
                        var taskId = new TaskId
                        {
                            Value = JsonConvert.DeserializeObject<string>(response.Content)
                        };

                        if (Guid.TryParse(taskId.Value, out Guid fileUploadGuid))
                        {
                            var poller = CreatePoller(taskId, countdown, client, results, logInfo);
                            pollers[docs.IndexOf(document)] = poller;
                            logInfo.Invoke($"Starting http poller to brateria-signature-ai");
                            poller.Start();
                        }
                        else
                        {
                            logInfo.Invoke(
                                $"The response returned by the signature api is not of type Guid. The response is: {taskId.Value}");
                            return lstReturn;
                        }

                        break;
                    }
                    case HttpStatusCode.InternalServerError:
                        progress.Report(new ProgressMessage(
                            $"An error occurred on the signature server while trying to create a task.", processId,
                            ProgressTypes.Error));
                        return lstReturn;
                    default:

                        progress.Report(new ProgressMessage(
                            $"Unhandled response code from the server, response code was {response.StatusCode}",
                            processId));
                        return lstReturn;
                }
            }

            // Cancellation ends the wait; TimeToLive ends it through the pollers' last signal.
            countdown.Wait(ct);

            // Flattens Document → Page → Prediction, keeping the page index with each prediction.
            var pagePredictions = results.SelectMany(
                document => document.Pages.SelectMany(
                    page => page.Predictions.Select(
                        prediction => new { page.Index, Prediction = prediction })));

            foreach (var prediction in pagePredictions)
            {
                // Coordinates are read as [x1, y1, x2, y2]. For example, [10, 20, 110, 70] gives
                // left 10, top 20, width 100 and height 50.
                double left = prediction.Prediction.Coordinates[0];
                double top = prediction.Prediction.Coordinates[1];
                double height = prediction.Prediction.Coordinates[3] - prediction.Prediction.Coordinates[1];
                double width = prediction.Prediction.Coordinates[2] - prediction.Prediction.Coordinates[0];
                double probability = prediction.Prediction.Probability;
                int index = prediction.Index;

                // Probability is on a 0–1 scale and confidence on 0–100, so 0.87 becomes 87.0.
                var word = new OcrWord
                {
                    Confidence = probability * 100.0,
                    Height = height,
                    Width = width,
                    Left = left,
                    Top = top,
                    PageIndex = index
                };

                // Each detected area is wrapped as a one-word line so it fits the same alternative
                // shape as OCR results.
                var line = new OcrLine { PageIndex = index };
                line.Words.Add(word);

                var alternative = new Alternative { PageIndex = index, Confidence = probability * 100.0 };
                alternative.line = line;
                lstReturn.Add(alternative);
            }

            return lstReturn;
        }
        catch (Exception ex)
        {
            progress.Report(new ProgressMessage($"Unhandled exception occurred: {ex}", processId,
                ProgressTypes.Error));

            return lstReturn;
        }
        finally
        {
            // Pollers still running when the call ends (an early return, TimeToLive or cancellation) stop.
            foreach (var poller in pollers?.Where(p => p != null) ?? [])
                poller.HasCompleted = true;
        }
    }

    /// <summary>
    /// Polls the "status" endpoint every 500 ms, sending the task id. MaxTimeOut limits each
    /// request and TimeToLive limits the whole task.
    /// </summary>
    private HttpPoller<string> CreatePoller(TaskId taskId, CountdownEvent countdown, RestClient client,
        List<Document> results, Action<string> logInfo)
    {
        //poll every 500ms until signal has been received or elapsed time has been reached
        //TimeOut: The maximum length of time (in milliseconds) that we want to wait for the response from the API.
        //TimeToLive: The maximum length of time (in milliseconds) that we want to wait for the task to be completed from the API.
        var poller = new HttpPoller<string>(client, "status", taskId, 500, MaxTimeOut, TimeToLive);
        poller.OnPollCompleted += response =>
        {
            if (!response.StatusCode.Equals(HttpStatusCode.OK))
                logInfo.Invoke(
                    $"Invalid response code from host, please check the logs received {response.StatusCode}");

            // The content is processed even when the status is not OK. A body that is not valid
            // JSON is treated as an error state.
            HandleResponse(response.Content, taskId, poller, countdown, client, results, logInfo);
        };

        return poller;
    }

    private void HandleResponse(string content, TaskId taskId, HttpPoller<string> poller, CountdownEvent countdown,
        RestClient client, List<Document> results, Action<string> logInfo)
    {
        // Signals only once TimeToLive has passed; before that the task stays outstanding.
        if (string.IsNullOrEmpty(content))
        {
            logInfo.Invoke("Response from host was null or empty");
            if (poller.HasCompleted) countdown.Signal();
            return;
        }

        string state;
        try
        {
            state = JsonConvert.DeserializeObject<string>(content);
        }
        catch (Exception)
        {
            logInfo.Invoke("JSON deserialization exception.");
            state = "ERROR";
        }

        switch (state)
        {
            // The result is added before the countdown is signalled, so it is in the list by the
            // time Execute's Wait returns. A result that cannot be read adds nothing and still
            // signals; pollers of several documents add under a lock.
            case "SUCCESS":

                // create request
                var resultRequest = new RestRequest("result");

                // add params
                resultRequest.AddParameter(taskId.Key, taskId.Value, taskId.ParameterType);

                // execute the task result request passing along the task id as a query string parameter
                var result = client.Execute(resultRequest);
                try
                {
                    var document = JsonConvert.DeserializeObject<Document>(result.Content);
                    if (document == null) logInfo.Invoke("Response from host was null or empty");
                    else lock (results) results.Add(document);
                }
                catch (Exception)
                {
                    logInfo.Invoke("JSON deserialization exception.");
                }
                poller.HasCompleted = true;
                countdown.Signal();

                break;
            case "PENDING":
                if (poller.ElapsedTime >= TimeToLive && poller.HasCompleted)
                {
                    logInfo.Invoke($"Task exceeded runtime of {TimeToLive} milliseconds");
                    countdown.Signal();
                }

                break;
            case "STARTED" or "RETRY":
                if (poller.ElapsedTime >= TimeToLive && poller.HasCompleted)
                {
                    logInfo.Invoke($"Task exceeded runtime of {TimeToLive} milliseconds");
                    countdown.Signal();
                }

                break;
            // Failed tasks and unknown or unparseable states end polling and still signal, so
            // Execute does not wait on them. They add no result.
            case "FAILURE":
                logInfo.Invoke("Task failed to complete please check the logs");
                poller.HasCompleted = true;
                countdown.Signal();

                break;
            default:
                logInfo.Invoke("Host returned an invalid state.");
                poller.HasCompleted = true;
                countdown.Signal();
                break;
        }
    }
}

/// <summary>
///     Represents a parameter that implements the <see cref="IParameter{T}" /> interface with a key of
///     <see langword="task_id" />.
/// </summary>
public class TaskId : IParameter<string>
{
    /// <summary>
    /// Sent as the query-string parameter task_id on both status and result requests. The value can
    /// only be set at creation.
    /// </summary>
    private string _value;

    /// <inheritdoc />
    /// <remarks>
    ///     <see langword="task_id" />
    /// </remarks>
    public string Key => "task_id";

    /// <inheritdoc />
    public string Value
    {
        get => _value;
        init => _value = value;
    }

    /// <inheritdoc />
    public ParameterType ParameterType => ParameterType.QueryString;
}

/// <summary>
/// Shapes for deserialising the "result" response: a document holds pages, and each page holds
/// predictions with its page index.
/// </summary>
internal record Prediction(List<double> Coordinates, double Probability, string Classification);

internal record Page(int Index, List<Prediction> Predictions);

internal record Document(List<Page> Pages);
