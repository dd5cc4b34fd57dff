/*
 * Wraps one MQTTnet client for a single broker: construct it with an address and credentials, call
 * Connect, then subscribe, publish and disconnect through the same Client. Subscribe keeps
 * TopicList and Handlers together, so that each tracked topic has one filtering handler on the
 * shared receive event; Unsubscribe removes both, and Disconnect unsubscribes each tracked topic
 * before closing the connection. Publishing goes through SendAsync, which reconnects when needed
 * and makes up to three attempts, while the Send overloads turn results or messages into
 * MQTTMessage JSON and block on it. Most methods block on async calls with Wait or Result, and
 * GetTopicList queries the broker's HTTP API instead of MQTT.
 */
using MQTTnet;
using MQTTnet.Protocol;
using Rhea.Common;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection.Metadata;
using System.Text;
using System.Threading.Tasks;

namespace Tiger.IBusiness.Utility
{
    public class EMQX : IDisposable
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Tag { get; set; } = "ClientMonitor";
        public string Name { get; set; } = "ClientMonitor";
        /// <summary>
        /// Created together with the object, but not connected until Connect runs or Subscribe or
        /// SendAsync reconnects it.
        /// </summary>
        public IMqttClient Client { get; set; } = new MqttClientFactory().CreateMqttClient();
        public int Port { get; set; } = 1883;
        /// <summary>
        /// The machine name is followed by a GUID in N format (32 hex digits with no dashes), so
        /// two instances on one machine get different IDs.
        /// </summary>
        public string ClientId { get; set; } = $"{Environment.MachineName}-ApiClient-{Guid.NewGuid():N}";
        /// <summary>
        /// Used only to build the HTTP URL in GetTopicList, not for MQTT traffic.
        /// </summary>
        public int ApiPort { get; set; } = 18083;

        /// <summary>
        /// With this constructor, Port keeps its default of 1883.
        /// </summary>
        public EMQX(string address, string username, string password)
        {
            Address = address;
            Username = username;
            Password = password;
        }

        public EMQX(string address, int port, string username, string password)
        {
            Address = address;
            Port = port;
            Username = username;
            Password = password;
        }

        public bool IsRunning { get; set; } = false;
        public string Address { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string ApiKey { get; set; }
        public string ApiSecretKey { get; set; }
        /// <summary>
        /// Basic-auth value built from ApiKey and ApiSecretKey joined by a colon, ASCII-encoded and
        /// then Base64-encoded, and recomputed on every read. For example, key "k" and secret "s"
        /// give "k:s", which encodes to "azpz".
        /// </summary>
        public string ApiCredentials { get => Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(this.ApiKey + ":" + this.ApiSecretKey)); }

        public string WillMsgTopic { get; set; }
        public MqttQualityOfServiceLevel WillMsgQos { get; set; }
        public bool WillMsgRetain { get; set; }
        public string WillMsgPayload { get; set; }
        public int? WillMsgDelay { get; set; }
        public int? WillMsgExpiry { get; set; }

        /// <summary>
        /// Topics added through Subscribe; Disconnect walks this list to unsubscribe each one.
        /// </summary>
        List<string> TopicList = new List<string>();
        /// <summary>
        /// The message handler Subscribe attached for each tracked topic; Unsubscribe detaches it.
        /// </summary>
        Dictionary<string, Func<MqttApplicationMessageReceivedEventArgs, Task>> Handlers = new Dictionary<string, Func<MqttApplicationMessageReceivedEventArgs, Task>>();

        /// <summary>
        /// 根据订阅消息服务器配置连接到服务器
        /// </summary>
        /// <returns></returns>
        public Result<IMqttClient> Connect(string clientId = default)
        {
            var result = new Result<IMqttClient>();
            if (Address.IsNullOrEmpty() == false)
            {
                // The value is written back into ClientId, so it is kept for later connections.
                ClientId = clientId.IsNullOrEmpty(ClientId);
                // A clean session is requested, so the broker keeps no session state from one
                // connection to the next.
                var opt = new MqttClientOptionsBuilder().WithTcpServer(Address, Port)
                    .WithCredentials(this.Username, this.Password)
                    .WithClientId(ClientId)
                     .WithCleanSession(true)
                    .Build();

                // Blocks on ConnectAsync; there is no try here, so an exception thrown while
                // connecting leaves Connect as an exception instead of a Failed result.
                var rlt = Client.ConnectAsync(opt).Result;
                if (rlt.ResultCode == MqttClientConnectResultCode.Success)
                {
                    result.Flag = Result.Flags.Success;
                    result.Data = Client;
                    result.Message = "Connect to MQTT server success.";
                }
                else
                {
                    result.Flag = Result.Flags.Failed;
                    result.Data = default;
                    result.Message = ($"Failed to connect to MQTT server: {rlt.ResultCode}");
                }
            }
            else
            {
                // With no address, Connect fails without touching the client.
                result.Flag = Result.Flags.Failed;
                result.Data = default;
                result.Message = ("Failed to connect to MQTT server: no server address.");
            }
            return result;
        }

        /// <summary>
        /// 断开与MQTT服务器的连接
        /// </summary>
        public void Disconnect()
        {
            // TopicList and Handlers keep their entries after this loop; only the broker-side
            // subscriptions are dropped.
            foreach (var topic in TopicList)
            {
                Client.UnsubscribeAsync(topic).Wait();
            }
            Client.DisconnectAsync().Wait();
        }

        /// <summary>
        /// 当使用Dispose方法自动释放连接资源
        /// </summary>
        public void Dispose()
        {
            // Disconnect runs first so that unsubscribing and disconnecting happen on a client
            // that has not been disposed yet.
            this.Disconnect();
            Client.Dispose();
        }

        /// <summary>
        /// 返回真表明订阅成功
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="onReceive"></param>
        /// <returns></returns>
        public bool Subscribe(string topic, Action<MqttApplicationMessageReceivedEventArgs> onReceive, MqttQualityOfServiceLevel QoS = MqttQualityOfServiceLevel.AtMostOnce)
        {
            try
            {
                // Any exception from reconnecting or subscribing is caught below and reported as
                // false.
                if (Client.IsConnected == false)
                    Client.ReconnectAsync().Wait();

                // A topic that is already tracked is subscribed again, since a clean-session
                // reconnect drops it on the broker, but gets no second handler.
                Client.SubscribeAsync(topic, QoS).Wait();
                if (TopicList.Contains(topic))
                {
                    return true;
                }
                // The topic and its handler are added together, so Handlers gains exactly one
                // entry for each topic added here.
                TopicList.Add(topic);
                // The handler is attached to the shared client event, so it passes on only the
                // messages whose topic matches this topic filter.
                Client.ApplicationMessageReceivedAsync += Handlers[topic] = e =>
                {
                    // Matching follows MQTT wildcard rules: a handler for sensor/+ gets sensor/a
                    // but not sensor/a/b.
                    if (MqttTopicFilterComparer.Compare(e.ApplicationMessage.Topic, topic) == MqttTopicFilterCompareResult.IsMatch)
                        onReceive(e);
                    // onReceive runs synchronously inside the event, and the handler then
                    // completes at once.
                    return Task.CompletedTask;
                };
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 取消指定的topic订阅
        /// </summary>
        /// <param name="topic"></param>
        public void Unsubscribe(string topic)
        {
            // The broker-side unsubscribe comes first; if it throws, the topic stays tracked and
            // its handler stays attached.
            Client.UnsubscribeAsync(topic).Wait();
            TopicList.Remove(topic);
            // The stored delegate is needed to detach the handler; for a topic never added by
            // Subscribe, the event is left unchanged.
            if (Handlers.Remove(topic, out var handler))
                Client.ApplicationMessageReceivedAsync -= handler;
        }

        /// <summary>
        /// 发送MQTT消息,最多尝试3次，返回false 代表发送失败
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="msg"></param>
        /// <returns></returns>
        public async Task<bool> SendAsync(string topic, string msg, MqttQualityOfServiceLevel QoS)
        {
            // At most three attempts are made: doTimes is 1, 2 and 3, and after a third failure
            // doTimes < 3 is false, so the method returns false. Exceptions are swallowed on each
            // attempt, and there is no delay between tries.
            var isFinish = false;
            var doTimes = 0;//重试次数
            do
            {
                doTimes++;
                try
                {
                    //当MQTT服务器失去与客户端的连接时，自动重连 
                    if (Client.IsConnected == false)
                        await Client.ReconnectAsync();

                    // Every message is published with the retain flag set, so the broker keeps the
                    // last message on each topic for later subscribers.
                    await Client.PublishAsync(new MqttApplicationMessageBuilder()
                        .WithTopic(topic)
                        .WithPayload(msg)
                        .WithQualityOfServiceLevel(QoS)
                        .WithRetainFlag(true)
                        .Build()
                    );
                    isFinish = true;
                }
                catch (Exception)
                {
                }
            } while (isFinish == false && doTimes < 3);
            return isFinish;
        }

        /// <summary>
        /// 发送日志消息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="action"></param>
        /// <returns></returns>
        public ApiAction<T> Send<T>(ApiAction<T> action, MqttQualityOfServiceLevel QoS = MqttQualityOfServiceLevel.AtLeastOnce)
        {
            var msg = new MQTTMessage();
            // A failure sets IsVoice and a dark red color, while a success gets grey; the action's
            // ID serves as the topic.
            msg.IsVoice = !action.IsSuccessed;
            msg.IsSuccessed = action.IsSuccessed;
            msg.Content = action.Message;
            msg.Color = action.IsSuccessed ? "#878787" : "#880000";
            // The outcome of the publish is discarded, and the action is returned as it came in.
            this.SendAsync(action.ID, Newtonsoft.Json.JsonConvert.SerializeObject(msg), QoS).Wait();
            return action;
        }

        public bool Send<T>(string topic, Result<T> result, string msgTitle, MqttQualityOfServiceLevel QoS = MqttQualityOfServiceLevel.AtLeastOnce)
        {
            try
            {
                var msg = new MQTTMessage();
                msg.IsVoice = !result.IsSuccessed;
                msg.IsSuccessed = result.IsSuccessed;
                // Content is the title and the result message joined by a full-width colon.
                msg.Content = msgTitle + "：" + result.Message;
                msg.Color = result.IsSuccessed ? "#878787" : "#880000";
                // Blocks on SendAsync and returns whether it succeeded; any exception becomes
                // false.
                return this.SendAsync(topic, Newtonsoft.Json.JsonConvert.SerializeObject(msg), QoS).Result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Send(string topic, MQTTMessage msg, MqttQualityOfServiceLevel QoS = MqttQualityOfServiceLevel.AtLeastOnce)
        {
            try
            {
                // Blocks on SendAsync, and any exception from serializing or sending becomes
                // false.
                return this.SendAsync(topic, Newtonsoft.Json.JsonConvert.SerializeObject(msg), QoS).Result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Calls the broker's v5 topics endpoint over plain HTTP on ApiPort, for the given topic
        /// alone when one is given, and blocks until the response arrives.
        /// </summary>
        public HttpResponseMessage GetTopicList(string topic = "")
        {
            // Both keys are overwritten on every call, before ApiCredentials is read for the
            // header.
            ApiKey = "<EMQX_API_KEY>";
            ApiSecretKey = "<EMQX_API_SECRET>";

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", this.ApiCredentials);
            var url = $"http://{Address}:{ApiPort}/api/v5/topics/" + (topic.IsNullOrEmpty() ? "" : "?topic=" + Uri.EscapeDataString(topic));
            // A status code that is not a success is not thrown; the response goes back to the
            // caller, who has to check it.
            var response = client.GetAsync(url).Result;
            return response;
        }

        public bool DeleteTopic(string sessionId)
        {
            var doTimes = 0;//重试次数
            var isFinish = false;
            do
            {
                doTimes++;
                try
                {
                    isFinish = true;
                }
                catch (Exception)
                {
                }
            } while (isFinish == false && doTimes < 3);
            return isFinish;
        }
    }
}
