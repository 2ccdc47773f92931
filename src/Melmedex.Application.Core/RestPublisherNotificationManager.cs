/*
 * Sends workflow topic events to a remote REST endpoint and supports no subscriptions. The
 * settings carry the endpoint address and a token. Each publish runs the base publishing first,
 * then posts a multipart form with the token, the context id and the serialized event data.
 */
using Melmedex.DataModel.JsonSerializer;
using Melmedex.Tools.Common;
using Melmedex.Workflows.Core;
using Melmedex.Workflows.Core.Json;
using Melmedex.Workflows.Core.Runtime;
using Melmedex.Workflows.Core.Settings;
using MongoDB.Bson;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Melmedex.Application.Core
{
    public class RestPublisherNotificationManagerSettings: NotificationManagerSettings
    {
        public RestPublisherNotificationManagerSettings()
        {
            // Stores this manager's type and assembly name in the inherited Type setting.
            Type = typeof(RestPublisherNotificationManager).GetTypeAndAssemblyName();
        }

        public string Uri { get; set; }

        public string Token { get; set; }
    }

    public class RestPublisherNotificationManager : NotificationManager
    {
        HttpClient _client = new HttpClient();


        public RestPublisherNotificationManager(RestPublisherNotificationManagerSettings settings) : base(settings)
        {
            // Throws if Uri is null or not absolute; a base address without a trailing slash loses
            // its last path segment when the post path is resolved.
            _client.BaseAddress = new Uri(settings.Uri);
        }

        /// <summary>
        /// This manager only sends events, so subscribing and unsubscribing both throw.
        /// </summary>
        public override void SubscribeToTopic(string topicName, TopicEventDelegate action)
        {
            throw new NotSupportedException();
        }

        public override void UnsubscribeFromTopic(string topicName, TopicEventDelegate action)
        {
            throw new NotSupportedException();
        }

        public async override Task PublishTopicEventAsync(IContext context, TopicEventData data)
        {
            // Base publishing completes before the form is built, so it has already run even if
            // the post fails.
            await base.PublishTopicEventAsync(context, data);

            using (MultipartFormDataContent form = new MultipartFormDataContent())
            {
                form.Add(new StringContent(((RestPublisherNotificationManagerSettings)_settings).Token, Encoding.UTF8), "token");
                form.Add(new StringContent(context.GetId(), Encoding.UTF8), "context");
                form.Add(new StringContent(SerializerTools.Serialize<TopicEventData>(data), Encoding.UTF8), "eventData");

                await _client.PostAsync("NotificationPublisher/PublishEvent", form);
            }
        }
    }
}
