/*
 * Describes one outgoing REST call: the topic, the id of the related object, the target API, the
 * HTTP method, the serialized body and an optional token. Instances come only from the
 * CreateMessage overloads, which all end in the private one that turns the body into JSON and
 * defaults the method to PUT. After creation only Persist can change, through ResetPersistence.
 */
using WelveRio.Misc;
using Microsoft.AppCenter.Crashes;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;

namespace WelveRio.MessageQueue
{
    public class RestMessage
    {
        private static readonly JsonSerializerSettings _jsonSerializerSettings;

        /// <summary>
        /// JsonIgnore keeps FromStored, JsonBody and AuthToken out of Newtonsoft serialization of
        /// the message itself.
        /// </summary>
        [JsonIgnore]
        public bool FromStored { get; private init; }

        public string Topic { get; private init; }

        public bool Persist { get; private set; }                       // Whether the message is persisted or not

        public long ObjectId { get; private init; }                     // The id of the object that caused the Topic message

        public bool SendToErpApi { get; private init; }

        public HttpMethod HttpMethod { get; private init; }

        [JsonIgnore]
        public string JsonBody { get; private init; }                   // The body JSON - Used as a lightweight data transfer object when sending the object over the Network

        [JsonIgnore]
        public string AuthToken { get; private init; }
        /// <summary>
        /// A whitespace-only token counts as no token.
        /// </summary>
        public bool HasAuthToken => !string.IsNullOrWhiteSpace(AuthToken);

        static RestMessage()
        {
            // Ignore makes the serializer skip reference loops in bodies instead of throwing.
            _jsonSerializerSettings = new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        }

        /// <summary>
        /// Private, so messages can only be built through the factories.
        /// </summary>
        private RestMessage() { }

        /// <summary>
        /// Never marks the message as loaded from the store.
        /// </summary>
        public static RestMessage CreateMessage(string topic, long objectId, object body, bool persist, bool isInternal, HttpMethod method, string authToken)
        {
            return CreateMessage(topic, objectId, body, persist, false, isInternal, method, authToken);
        }

        // isInternal: send to the ERP API; isTrackingPing is not used.
        public static RestMessage CreateMessage(string topic, long objectId, string authToken, object body, bool persist, bool isInternal, bool isTrackingPing)
        {
            // Passes a null method, so the message is sent with PUT.
            return CreateMessage(topic, objectId, body, persist, fromStored: false, sendToErpApi: isInternal, httpMethod: null, authToken);
        }

        /// <summary>
        /// Parses a method name such as "POST". A blank name leaves the method null, and so does a
        /// name the HttpMethod constructor rejects, which is also reported; in both cases PUT is
        /// used.
        /// </summary>
        public static RestMessage CreateMessage(string topic, long objectId, string authToken, object body = null, bool persist = true, bool fromStored = false, bool sendToErpApi = false, string httpMethodName = null)
        {
            HttpMethod httpMethod = null;
            if (!string.IsNullOrWhiteSpace(httpMethodName)) {
                try {
                    httpMethod = new HttpMethod(httpMethodName);
                }
                catch (Exception ex)
                {
                    var dict = HelperFunctions.CrashesExtra("RestMessage.CreateMessage.ParseHttpMethod");
                    dict.Add("HttpMethodName", httpMethodName);
                    Crashes.TrackError(ex, dict);
                }
            }     

            return CreateMessage(topic, objectId, body, persist, fromStored, sendToErpApi, httpMethod, authToken);
        }

        /// <summary>
        /// A string body is taken as ready JSON and stored unchanged, any other non-null body is
        /// serialized, and a null body gives an empty body. If serialization throws, the error is
        /// reported and the message is still built with an empty body.
        /// </summary>
        private static RestMessage CreateMessage(string topic, long objectId, object body, bool persist, bool fromStored, bool sendToErpApi, HttpMethod httpMethod, string authToken)
        {
            var jsonBody = "";

            try
            {
                if (body is String)
                {
                    jsonBody = (String)body;
                } 
                else if (body != null)
                {
                    jsonBody = JsonConvert.SerializeObject(body, _jsonSerializerSettings);
                }
            }
            catch (Exception ex)
            {
                var dict = HelperFunctions.CrashesExtra("RestMessage.CreateMessage.SerialiseObject");
                // body is not null here, because only the branches with a non-null body can throw.
                dict.Add("body", body.GetType().Name);
                Crashes.TrackError(ex, dict);
            }


            return new RestMessage
            {
                AuthToken = authToken,
                Topic = topic,
                ObjectId = objectId,
                JsonBody = jsonBody,
                Persist = persist,
                FromStored = fromStored,
                SendToErpApi = sendToErpApi,
                HttpMethod = httpMethod ?? HttpMethod.Put,
            };
        }

        /// <summary>
        /// Used when the store is full, so the message is still sent but its confirmation raises no
        /// HttpMessageSent.
        /// </summary>
        public void ResetPersistence()
        {
            Persist = false;
        }
    }
}
