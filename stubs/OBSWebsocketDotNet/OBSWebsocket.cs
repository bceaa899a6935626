// Replacement for the obs-websocket-dotnet client: the members that src/OBS.cs calls, as a
// protocol 4.x client over ClientWebSocket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OBSWebsocketDotNet.Types;

namespace OBSWebsocketDotNet
{
    public delegate void SceneChangeCallback(OBSWebsocket sender, string newSceneName);
    public delegate void TransitionChangeCallback(OBSWebsocket sender, string newTransitionName);
    public delegate void TransitionDurationChangeCallback(OBSWebsocket sender, int newDuration);
    public delegate void OutputStateCallback(OBSWebsocket sender, OutputState type);
    public delegate void StreamStatusCallback(OBSWebsocket sender, Types.StreamStatus status);

    /// <summary>
    /// Thrown by Connect when OBS refuses the password.
    /// </summary>
    public class AuthFailureException : Exception { }

    /// <summary>
    /// Thrown when OBS answers a request with an error; the message is OBS's text.
    /// </summary>
    public class ErrorResponseException : Exception
    {
        public ErrorResponseException(string message) : base(message) { }
    }

    /// <summary>
    /// A client of OBS's websocket server. Requests wait for their answer; events are raised one
    /// after another in arrival order, off the receiving loop, so handlers may send requests.
    /// </summary>
    public class OBSWebsocket
    {
        private ClientWebSocket socket;
        private readonly Dictionary<string, TaskCompletionSource<JObject>> waiting = new Dictionary<string, TaskCompletionSource<JObject>>();
        private int lastId;
        private Task receiving, events = Task.CompletedTask;

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event SceneChangeCallback SceneChanged;
        public event EventHandler SceneCollectionChanged;
        public event EventHandler ProfileChanged;
        public event TransitionChangeCallback TransitionChanged;
        public event TransitionDurationChangeCallback TransitionDurationChanged;
        public event OutputStateCallback StreamingStateChanged;
        public event OutputStateCallback RecordingStateChanged;
        public event EventHandler VirtualCameraStarted;
        public event EventHandler VirtualCameraStopped;
        public event StreamStatusCallback StreamStatus;

        public bool IsConnected { get => socket != null && socket.State == WebSocketState.Open; }

        /// <summary>
        /// Connects to url and logs in with password; then raises Connected.
        /// </summary>
        public void Connect(string url, string password)
        {
            socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri(url), CancellationToken.None).GetAwaiter().GetResult();
            receiving = Task.Run(Receive);
            JObject auth = SendRequest("GetAuthRequired");
            if ((bool)auth["authRequired"])
            {
                string secret = Hash(password + auth["salt"]);
                try
                {
                    SendRequest("Authenticate", new JObject { { "auth", Hash(secret + auth["challenge"]) } });
                }
                catch (ErrorResponseException)
                {
                    Disconnect();
                    throw new AuthFailureException();
                }
            }
            Connected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the connection and waits until it has ended; Disconnected follows.
        /// </summary>
        public void Disconnect()
        {
            if (!IsConnected) return;
            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
            receiving.Wait();
        }

        public void SetSourceRender(string itemName, bool visible, string sceneName = null)
        {
            var fields = new JObject { { "source", itemName }, { "render", visible } };
            if (sceneName != null) fields["scene-name"] = sceneName;
            SendRequest("SetSceneItemRender", fields);
        }

        public OBSScene GetCurrentScene() { return SendRequest("GetCurrentScene").ToObject<OBSScene>(); }

        public void SetCurrentScene(string sceneName) { SendRequest("SetCurrentScene", new JObject { { "scene-name", sceneName } }); }

        public List<OBSScene> ListScenes() { return SendRequest("GetSceneList")["scenes"].ToObject<List<OBSScene>>(); }

        public VirtualCamStatus GetVirtualCamStatus() { return SendRequest("GetVirtualCamStatus").ToObject<VirtualCamStatus>(); }

        public OBSVersion GetVersion() { return SendRequest("GetVersion").ToObject<OBSVersion>(); }

        public OutputStatus GetStreamingStatus() { return SendRequest("GetStreamingStatus").ToObject<OutputStatus>(); }

        public string GetCurrentSceneCollection() { return (string)SendRequest("GetCurrentSceneCollection")["sc-name"]; }

        public string GetCurrentProfile() { return (string)SendRequest("GetCurrentProfile")["profile-name"]; }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Sends a request and waits for its answer; an error answer throws ErrorResponseException.
        /// </summary>
        private JObject SendRequest(string requestType, JObject fields = null)
        {
            var request = fields ?? new JObject();
            string id = Interlocked.Increment(ref lastId).ToString();
            request["request-type"] = requestType;
            request["message-id"] = id;
            var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (waiting)
            {
                if (!IsConnected) throw new WebSocketException("The connection is closed.");
                waiting[id] = answer;
            }
            var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(request.ToString()));
            lock (socket) socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            JObject response = answer.Task.GetAwaiter().GetResult();
            if ((string)response["status"] == "error") throw new ErrorResponseException((string)response["error"]);
            return response;
        }

        private async Task Receive()
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    var id = (string)json["message-id"];
                    TaskCompletionSource<JObject> answer = null;
                    lock (waiting)
                        if (id != null && waiting.TryGetValue(id, out answer)) waiting.Remove(id);
                    if (answer != null) answer.SetResult(json);
                    else if (json["update-type"] != null) events = events.ContinueWith(t => Raise(json));
                }
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception)
            {
                socket.Abort();
            }
            lock (waiting)
            {
                foreach (var answer in waiting.Values) answer.SetException(new WebSocketException("The connection is closed."));
                waiting.Clear();
            }
            events = events.ContinueWith(t => Disconnected?.Invoke(this, EventArgs.Empty));
        }

        private void Raise(JObject json)
        {
            // Only the update types below reach an event and any other is dropped, while the
            // library raises events for many more kinds.
            string type = (string)json["update-type"];
            OutputState state;
            if (type.StartsWith("Stream") && Enum.TryParse(type.Substring(6), out state))
                StreamingStateChanged?.Invoke(this, state);
            else if (type.StartsWith("Recording") && Enum.TryParse(type.Substring(9), out state))
                RecordingStateChanged?.Invoke(this, state);
            else if (type == "SwitchScenes") SceneChanged?.Invoke(this, (string)json["scene-name"]);
            else if (type == "SceneCollectionChanged") SceneCollectionChanged?.Invoke(this, EventArgs.Empty);
            else if (type == "ProfileChanged") ProfileChanged?.Invoke(this, EventArgs.Empty);
            else if (type == "SwitchTransition") TransitionChanged?.Invoke(this, (string)json["transition-name"]);
            else if (type == "TransitionDurationChanged") TransitionDurationChanged?.Invoke(this, (int)json["new-duration"]);
            else if (type == "VirtualCamStarted") VirtualCameraStarted?.Invoke(this, EventArgs.Empty);
            else if (type == "VirtualCamStopped") VirtualCameraStopped?.Invoke(this, EventArgs.Empty);
            else if (type == "StreamStatus") StreamStatus?.Invoke(this, json.ToObject<Types.StreamStatus>());
        }
    }
}
