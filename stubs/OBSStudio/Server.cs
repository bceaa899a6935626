// Stand-in for OBS Studio: its websocket server (obs-websocket, protocol 4.x) holding OBS's state,
// read from a JSON file; typed lines play the person working OBS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OBSStudio
{
    /// <summary>
    /// OBS Studio's websocket server, answering from the state it holds and sending its events to
    /// every logged-in client, in order.
    /// </summary>
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string password;
        private readonly JObject state;
        private readonly List<Client> clients = new List<Client>();
        private Timer streamTimer;
        private DateTime streamStart;

        private class Client
        {
            public WebSocket Socket;
            public string Salt = Random(), Challenge = Random();
            public bool LoggedIn;
        }

        /// <summary>
        /// Usage: OBSStudio PORT PASSWORD STATEFILE (an empty PASSWORD: no login).
        /// </summary>
        public static void Main(string[] args)
        {
            var obs = new Server(int.Parse(args[0]), args[1], args[2]);
            obs.Start();
            Console.WriteLine("OBS Studio stand-in ready on ws://localhost:" + args[0] + "/");
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!obs.Type(line)) Console.WriteLine("unknown: " + line);
            obs.Stop();
        }

        public Server(int port, string password, string stateFile)
        {
            this.password = password;
            state = JObject.Parse(File.ReadAllText(stateFile));
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Accept);
        }

        /// <summary>
        /// Stops listening and drops every connection.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                streamTimer?.Dispose();
                listener.Stop();
                foreach (var client in clients) client.Socket.Abort();
            }
        }

        /// <summary>
        /// Plays one typed line: an event name and its value. False when the line is not known.
        /// </summary>
        public bool Type(string line)
        {
            int space = line.IndexOf(' ');
            return space < 0 ? Event(line, null) : Event(line.Substring(0, space), line.Substring(space + 1));
        }

        private async Task Accept()
        {
            try
            {
                while (true) _ = Serve(await listener.GetContextAsync());
            }
            catch (Exception)
            {
                // Stopped.
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var client = new Client { Socket = (await context.AcceptWebSocketAsync(null)).WebSocket, LoggedIn = password == "" };
            lock (this) clients.Add(client);
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await client.Socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var request = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    lock (this)
                    {
                        var answer = Answer(client, request);
                        answer["message-id"] = request["message-id"];
                        answer["status"] = answer["error"] == null ? "ok" : "error";
                        Send(client, answer);
                    }
                }
                await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The connection broke or the server stopped.
            }
            lock (this) clients.Remove(client);
        }

        private JObject Answer(Client client, JObject request)
        {
            string type = (string)request["request-type"];
            if (type == "GetAuthRequired")
                return new JObject { { "authRequired", password != "" }, { "salt", client.Salt }, { "challenge", client.Challenge } };
            if (type == "Authenticate")
            {
                client.LoggedIn |= (string)request["auth"] == Hash(Hash(password + client.Salt) + client.Challenge);
                return client.LoggedIn ? new JObject() : Error("Authentication Failed.");
            }
            if (!client.LoggedIn) return Error("Not Authenticated");
            var scene = Scene((string)request["scene-name"] ?? (string)state["current-scene"]);
            switch (type)
            {
                // Answers only these two versions; OBS's own GetVersion also lists the available
                // requests and image formats.
                case "GetVersion": return Fields("obs-studio-version", "obs-websocket-version");
                case "GetCurrentScene": return (JObject)scene.DeepClone();
                case "SetCurrentScene": return Event("SwitchScenes", (string)request["scene-name"]) ? new JObject() : Error("requested scene does not exist");
                case "GetSceneList": return Fields("current-scene", "scenes");
                // Only the two flags; OBS's own answer also carries timecodes and the preview
                // state.
                case "GetStreamingStatus": return Fields("streaming", "recording");
                case "GetVirtualCamStatus": return Fields("isVirtualCam");
                case "GetCurrentSceneCollection": return Fields("sc-name");
                case "GetCurrentProfile": return Fields("profile-name");
                case "SetSceneItemRender":
                    var item = scene?["sources"].FirstOrDefault(i => (string)i["name"] == (string)request["source"]);
                    if (item == null) return Error("specified scene item doesn't exist");
                    item["render"] = request["render"];
                    return new JObject();
            }
            return Error("invalid request type");
        }

        /// <summary>
        /// Changes the state as the event says and sends the event. False when it is not known.
        /// </summary>
        private bool Event(string type, string value)
        {
            lock (this)
            {
                var message = new JObject { { "update-type", type } };
                switch (type)
                {
                    case "SwitchScenes":
                        var scene = Scene(value);
                        if (scene == null) return false;
                        state["current-scene"] = message["scene-name"] = value;
                        message["sources"] = scene["sources"];
                        break;
                    case "SceneCollectionChanged": state["sc-name"] = message["sceneCollection"] = value; break;
                    case "ProfileChanged": state["profile-name"] = message["profile"] = value; break;
                    case "SwitchTransition": state["transition-name"] = message["transition-name"] = value; break;
                    case "TransitionDurationChanged":
                        if (!int.TryParse(value, out int duration)) return false;
                        message["old-duration"] = state["transition-duration"];
                        state["transition-duration"] = message["new-duration"] = duration;
                        break;
                    case "StreamStarted":
                        state["streaming"] = true;
                        streamStart = DateTime.Now;
                        streamTimer?.Dispose();
                        streamTimer = new Timer(t => Event("StreamStatus", null), null, 0, 2000);
                        break;
                    case "StreamStopping": streamTimer?.Dispose(); break;
                    case "StreamStopped": state["streaming"] = false; break;
                    case "RecordingStarted": state["recording"] = true; break;
                    case "RecordingStopped": state["recording"] = false; break;
                    case "VirtualCamStarted": state["isVirtualCam"] = true; break;
                    case "VirtualCamStopped": state["isVirtualCam"] = false; break;
                    case "StreamStarting": case "RecordingStarting": case "RecordingStopping": break;
                    // Unlike OBS, bytes-per-sec, fps and dropped frames are fixed values from the
                    // state file, not measured. Time is whole seconds since StreamStarted and
                    // total frames are time times fps, so 2 s at 30 fps gives 60.
                    case "StreamStatus":
                        int time = (bool)state["streaming"] ? (int)(DateTime.Now - streamStart).TotalSeconds : 0;
                        message.Merge(Fields("bytes-per-sec", "fps", "num-dropped-frames"));
                        message["total-stream-time"] = time;
                        message["num-total-frames"] = time * (int)state["fps"];
                        break;
                    default: return false;
                }
                foreach (var client in clients.Where(c => c.LoggedIn)) Send(client, message);
                return true;
            }
        }

        private JObject Scene(string name)
        {
            return (JObject)state["scenes"].FirstOrDefault(s => (string)s["name"] == name);
        }

        private JObject Fields(params string[] names)
        {
            return new JObject(names.Select(n => new JProperty(n, state[n])));
        }

        private static JObject Error(string text)
        {
            return new JObject { { "error", text } };
        }

        private static void Send(Client client, JObject message)
        {
            try
            {
                client.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString()), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // A client that went away is dropped by its own loop.
            }
        }

        private static string Random()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        }

        private static string Hash(string text)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
