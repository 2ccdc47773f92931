/*
 * Tests two HTTP paths. The workflow controller API client posts the workflow and inputs to
 * instantiate a session's workflow, then sends a delete to clear it after an interruption. The
 * REST notification publisher posts each event as a multipart form. Server is a loopback
 * HttpListener that records every request and answers with a function of the body. WaitForAsync
 * polls those records until the expected path arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core.DataModel;
using Melmedex.Workflows.Core.Descriptions;
using Melmedex.Workflows.Core.Runtime;
using Newtonsoft.Json;
using Xunit;

namespace Melmedex.Application.Core.Tests
{
    // An HTTP listener on loopback in the place of the maker's servers; it answers from what it received.
    public sealed class Server : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        readonly Func<string, string> _answer;

        public Server(Func<string, string> answer)
        {
            // Binding a TcpListener to port 0 makes the system pick a free port. It is stopped at
            // once so the HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Uri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _answer = answer;
            _listener.Prefixes.Add(Uri);
            _listener.Start();
            // The serve loop runs in the background for the server's lifetime, and its task is
            // discarded.
            _ = Task.Run(ServeAsync);
        }

        public string Uri { get; }
        /// <summary>
        /// The serve loop appends to this list under a lock, and WaitForAsync reads it through
        /// ToArray copies.
        /// </summary>
        public List<(string Method, string PathAndQuery, string Authorization, string Body)> Requests { get; } = new List<(string, string, string, string)>();

        /// <summary>
        /// Handles requests one at a time while the listener is listening.
        /// </summary>
        async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (Requests)
                {
                    Requests.Add((context.Request.HttpMethod, context.Request.Url.PathAndQuery, context.Request.Headers["Authorization"], body));
                }
                // The answer function gets the raw body, and its result is sent back as UTF-8
                // before the response is closed.
                context.Response.Close(Encoding.UTF8.GetBytes(_answer(body)), false);
            }
        }

        public async Task<(string Method, string PathAndQuery, string Authorization, string Body)> WaitForAsync(string pathAndQuery)
        {
            // Polls every 50 ms up to 100 times, about five seconds. Single then throws if the
            // request never came or came more than once.
            for (int i = 0; i < 100 && !Requests.ToArray().Any(r => r.PathAndQuery == pathAndQuery); i++)
                await Task.Delay(50);
            return Requests.ToArray().Single(r => r.PathAndQuery == pathAndQuery);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class RestTests
    {
        /// <summary>
        /// Auto type names let polymorphic members, such as workflow blocks and event data,
        /// round-trip with their concrete types.
        /// </summary>
        static readonly JsonSerializerSettings Typed = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.Auto };

        [Fact]
        public async Task TheWorkflowControllerApiStartsAndClearsTheSessionsWorkflow()
        {
            // Answers an instantiate request with a state id made of the workflow name and session
            // id, plus the version "api-2.0". A body that deserialises to null gets an empty
            // answer.
            using var server = new Server(body =>
            {
                var request = JsonConvert.DeserializeObject<InstantiateRequestData>(body);
                if (request == null)
                    return "";
                var workflow = JsonConvert.DeserializeObject<WorkflowDescription>(request.WorkflowDescription, Typed);
                return JsonConvert.SerializeObject(new InstantiateResponseData() { StateId = $"{workflow.Name}:{request.SessionId}", Version = "api-2.0" });
            });
            // With the endpoint and token set, the session's workflow id and engine version come
            // from the server's answer.
            using var host = await Host.StartAsync(s =>
            {
                var settings = s.OfType<ApplicationsServiceSettings>().Single();
                settings.WorkflowControllerApiEndpoint = server.Uri;
                settings.WorkflowApiToken = "api-token";
            });

            var session = await Host.RunSampleAsync(Host.StoreSample());

            var instantiate = await server.WaitForAsync("/instantiate");
            var sent = JsonConvert.DeserializeObject<InstantiateRequestData>(instantiate.Body);
            // Inputs travel as a JSON string with full type names.
            var inputs = JsonConvert.DeserializeObject<Dictionary<string, object>>(sent.Inputs, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.All });
            Assert.Equal(("POST", "Bearer api-token", session.GetId(), "coarse"), (instantiate.Method, instantiate.Authorization, sent.SessionId, inputs["Mesh"]));
            // The first block must come back as an ActionDescription, so the workflow is sent with
            // type names.
            Assert.IsType<ActionDescription>(JsonConvert.DeserializeObject<WorkflowDescription>(sent.WorkflowDescription, Typed).Blocks[0]);
            var stored = Host.Get<SessionManager>().GetSessionById(session.GetId());
            // The session stores the server's state id and version, and keeps the inputs string
            // exactly as sent.
            Assert.Equal(($"Solve:{session.GetId()}", "api-2.0", sent.Inputs), (stored.RunningWorkflowId, stored.WorkflowEngineVersion, stored.InputsAsJson));
            Assert.Equal("api-2.0", SessionSummary.Get(session.GetId()).WorkflowEngineVersion);

            // An Interrupted state of the top workflow makes the service ask the server to clear
            // the session.
            await Host.Get<ApplicationsService>().NotificationManager.PublishTopicEventAsync(session, new WorkflowStateChangeEventData() { State = BlockState.Interrupted });

            var clear = await server.WaitForAsync($"/clear?session={session.GetId()}");
            Assert.Equal(("DELETE", "Bearer api-token"), (clear.Method, clear.Authorization));
        }

        [Fact]
        public async Task RestPublisherPostsEachEventAsAForm()
        {
            using var server = new Server(body => "");
            // Starts a service collection holding only the publisher, in place of whatever was
            // started before.
            await ServiceCollection.StartAsync(new[] { new RestPublisherNotificationManagerSettings() { Uri = server.Uri, Token = "publisher-token" } });
            var publisher = ServiceCollection.Instance.GetService<Melmedex.Workflows.Core.NotificationManager>();
            var session = new Session();

            await publisher.PublishTopicEventAsync(session, new AlertEventData() { ShortMessage = "Mesh refined", AlertLevel = AlertLevel.Information });

            var post = await server.WaitForAsync("/NotificationPublisher/PublishEvent");
            // Pulls each multipart field name and value out of the body; for example, the part
            // named token gives "publisher-token".
            var form = Regex.Matches(post.Body, "name=\"?(\\w+)\"?\r\n\r\n(.*?)\r\n--", RegexOptions.Singleline).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            Assert.Equal(("POST", "publisher-token", session.GetId()), (post.Method, form["token"], form["context"]));
            // The event data is sent with type names, so it reads back as AlertEventData, and its
            // ContextId is the session id.
            var alert = Assert.IsType<AlertEventData>(JsonConvert.DeserializeObject<TopicEventData>(form["eventData"], Typed));
            Assert.Equal(("Mesh refined", AlertLevel.Information, session.GetId()), (alert.ShortMessage, alert.AlertLevel, alert.ContextId));
            // The publisher only sends; subscribing throws NotSupportedException.
            Assert.Throws<NotSupportedException>(() => publisher.SubscribeToTopic("AlertEvent", d => Task.CompletedTask));
        }
    }
}
