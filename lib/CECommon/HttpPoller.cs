/*
 * Polls one resource on a background task, building a fresh request with the single parameter each
 * round and handing every response to OnPollCompleted subscribers. Setting HasCompleted stops the
 * loop. The time-to-live check also sets it, just before the last event, so a handler can tell the
 * final response by reading HasCompleted.
 */
using System.Diagnostics;
using RestSharp;

namespace CECommon
{
    public interface IParameter<T>
    {
        string Key { get; }
        T Value { get; }
        ParameterType ParameterType { get; }
    }

    /// <summary>
    /// Polls <c>resource</c> every <c>intervalMs</c> with the parameter added, each request limited
    /// to <c>timeoutMs</c>, and raises OnPollCompleted for each response until HasCompleted is set.
    /// Once <c>timeToLiveMs</c> has passed it sets HasCompleted and raises the event a last time.
    /// </summary>
    public class HttpPoller<T>
    {
        private readonly RestClient client;
        private readonly string resource;
        private readonly IParameter<T> parameter;
        private readonly int intervalMs, timeoutMs, timeToLiveMs;
        private readonly Stopwatch watch = new Stopwatch();

        public HttpPoller(RestClient client, string resource, IParameter<T> parameter, int intervalMs, int timeoutMs, int timeToLiveMs)
        {
            this.client = client;
            this.resource = resource;
            this.parameter = parameter;
            this.intervalMs = intervalMs;
            this.timeoutMs = timeoutMs;
            this.timeToLiveMs = timeToLiveMs;
        }

        public event Action<RestResponse> OnPollCompleted;

        public bool HasCompleted { get; set; }

        public long ElapsedTime => watch.ElapsedMilliseconds;

        public void Start()
        {
            watch.Start();
            // Start returns at once, and handlers run on a thread-pool thread.
            Task.Run(async () =>
            {
                while (!HasCompleted)
                {
                    var request = new RestRequest(resource);
                    request.AddParameter(parameter.Key, parameter.Value?.ToString(), parameter.ParameterType);
                    // A zero or negative timeoutMs leaves the client's own timeout in force.
                    if (timeoutMs > 0) request.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                    var response = await client.ExecuteAsync(request);
                    // The check comes after the response, so with timeToLiveMs 10000, a request
                    // ending at 10200 ms is still delivered, flagged as last.
                    if (ElapsedTime >= timeToLiveMs) HasCompleted = true;
                    OnPollCompleted?.Invoke(response);
                    // Rounds are spaced by intervalMs plus the request and handler time.
                    if (!HasCompleted) await Task.Delay(intervalMs);
                }
            });
        }
    }
}
