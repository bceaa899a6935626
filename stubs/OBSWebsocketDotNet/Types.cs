// Replacement for obs-websocket-dotnet's types: only the members that src/OBS.cs reads, filled
// from the protocol 4.x field names.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace OBSWebsocketDotNet.Types
{
    public class OBSScene
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("sources")] public List<SceneItem> Items { get; set; }
    }

    public class SceneItem
    {
        [JsonProperty("name")] public string SourceName { get; set; }
        [JsonProperty("type")] public string InternalType { get; set; }
        [JsonProperty("volume")] public float AudioVolume { get; set; }
        [JsonProperty("x")] public float XPos { get; set; }
        [JsonProperty("y")] public float YPos { get; set; }
        [JsonProperty("source_cx")] public int SourceWidth { get; set; }
        [JsonProperty("source_cy")] public int SourceHeight { get; set; }
        [JsonProperty("cx")] public float Width { get; set; }
        [JsonProperty("cy")] public float Height { get; set; }
        [JsonProperty("locked")] public bool Locked { get; set; }
        [JsonProperty("render")] public bool Render { get; set; }
        [JsonProperty("id")] public int ID { get; set; }
        [JsonProperty("parentGroupName")] public string ParentGroupName { get; set; }
    }

    public enum OutputState { Starting, Started, Stopping, Stopped }

    /// <summary>
    /// Keeps five fields; the library's StreamStatus also carries others, such as strain and the
    /// streaming and recording flags.
    /// </summary>
    public class StreamStatus
    {
        [JsonProperty("total-stream-time")] public int TotalStreamTime { get; set; }
        [JsonProperty("bytes-per-sec")] public int BytesPerSec { get; set; }
        [JsonProperty("fps")] public float FPS { get; set; }
        [JsonProperty("num-dropped-frames")] public int DroppedFrames { get; set; }
        [JsonProperty("num-total-frames")] public int TotalFrames { get; set; }
    }

    public class OutputStatus
    {
        [JsonProperty("streaming")] public bool IsStreaming { get; set; }
        [JsonProperty("recording")] public bool IsRecording { get; set; }
    }

    public class VirtualCamStatus
    {
        [JsonProperty("isVirtualCam")] public bool IsActive { get; set; }
    }

    public class OBSVersion
    {
        [JsonProperty("obs-studio-version")] public string OBSStudioVersion { get; set; }
    }
}
