/*
 * Wraps one OBSWebsocketDotNet client as a Produire class so scripts can connect to OBS, switch
 * scenes, show or hide sources and react to OBS events. The constructor attaches private handlers
 * to the library's events. Each handler updates a cached field where needed and then raises a
 * parameterless event with a Japanese name. Some properties return those cached fields (profile,
 * collection, transition, output states, stream statistics). Others query the server on every read
 * (scene, scene list, virtual camera, version). The two wrapper classes at the end expose OBSScene
 * and SceneItem data under Japanese member names.
 */
using Produire;
using System;

namespace lanleNia
{
    public class OBSWebSocketクライアント : IProduireClass
    {
        /// <summary>
        /// The single client instance used by every member. Handlers are attached to it once, in
        /// the constructor, so a later reconnect on the same object reuses them.
        /// </summary>
        private OBSWebsocketDotNet.OBSWebsocket OBS = new OBSWebsocketDotNet.OBSWebsocket();

        //オブジェクト変数(状態記録用)
        private int TransitionDuration = 0; //トランジションの時間
        /// <summary>
        /// These five statistics are written together by OBS_StreamData. They hold the last
        /// StreamStatus received, and nothing here resets them on disconnect.
        /// </summary>
        private int TotalStreamTime = 0; //配信時間
        private int BytesPerSec = 0; //ビットレート
        private float FPS = 0; //フレームレート
        private int DroppedFrames = 0; //ドロップフレーム
        private int TotalFrames = 0; //配信中の合計フレーム数
        /// <summary>
        /// These strings start as 「不明」 and keep their last value after disconnect; only the connect
        /// and state handlers overwrite them.
        /// </summary>
        private string StreamingState = "不明"; //配信状態
        private string RecordingState = "不明"; //録画状態
        private string SceneCollectionName = "不明"; //シーンコレクション名
        private string ProfileName = "不明"; //プロファイル名
        /// <summary>
        /// Unlike the profile and collection names, the connect handler does not query this name,
        /// so it stays 「不明」 until the first transition change event arrives.
        /// </summary>
        private string TransitionName = "不明"; //トランジション名

        /// <summary>
        /// OBS WebSocketに接続するクライアントのクラス
        /// </summary>
        public OBSWebSocketクライアント()
        {
            // The handlers are attached before any Connect call, so the Connected event raised
            // while connecting already reaches OBS_Connected.
            OBS.Connected += new EventHandler(OBS_Connected);
            OBS.Disconnected += new EventHandler(OBS_Disconnected);

            OBS.SceneChanged += new OBSWebsocketDotNet.SceneChangeCallback(OBS_SceneChanged);
            OBS.SceneCollectionChanged += new EventHandler(OBS_SceneCollectionChanged);
            OBS.ProfileChanged += new EventHandler(OBS_ProfileChanged);

            OBS.TransitionChanged += new OBSWebsocketDotNet.TransitionChangeCallback(OBS_TransitionChanged);
            OBS.TransitionDurationChanged += new OBSWebsocketDotNet.TransitionDurationChangeCallback(OBS_TransitionDurationChanged);

            OBS.StreamingStateChanged += new OBSWebsocketDotNet.OutputStateCallback(OBS_StreamingStateChanged);
            OBS.RecordingStateChanged += new OBSWebsocketDotNet.OutputStateCallback(OBS_RecordingStateChanged);

            OBS.VirtualCameraStarted += new EventHandler(OBS_VirtualCameraStarted);
            OBS.VirtualCameraStopped += new EventHandler(OBS_VirtualCameraStopped);

            OBS.StreamStatus += new OBSWebsocketDotNet.StreamStatusCallback(OBS_StreamData);
        }

        /// <summary>
        /// OBSに接続します。
        /// </summary>
        /// <param name="ホスト">接続先を表すURIまたはホスト名</param>
        /// <param name="パスワード">WebSocket接続に使用されるパスワード</param>
        [自分("を")]
        public void 接続する([へ]string ホスト, [として]string パスワード)
        {
            if (!ホスト.Contains("://")) ホスト = "ws://" + ホスト;
            // Library exceptions are rethrown as ProduireException so the script sees a Produire
            // error. The specific types are caught before the general Exception. The
            // authentication case drops the inner exception and keeps only a fixed message.
            try
            {
                OBS.Connect(ホスト, パスワード);
            }
            catch (OBSWebsocketDotNet.AuthFailureException)
            {
                throw new ProduireException("認証に失敗しました。");
            }
            catch (OBSWebsocketDotNet.ErrorResponseException ex)
            {
                throw new ProduireException("接続に失敗しました: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new ProduireException("問題が発生しました: " + ex.Message, ex);
            }
            return;
        }

        /// <summary>
        /// OBSから切断します。
        /// </summary>
        [自分("を")]
        public void 切断する()
        {
            OBS.Disconnect();
        }

        /// <summary>
        /// OBSのシーンにあるソースを表示または非表示にします。
        /// </summary>
        /// <param name="シーン名">ソースが属するシーンの名前</param>
        /// <param name="ソース名">表示/非表示にするソース名</param>
        [自分("として"), 動詞("表示")]
        public void 表示([省略, から]string シーン名, [を]string ソース名)
        {
            // 表示 and 隠す differ only in the boolean passed. The argument order is source name,
            // visibility, scene name.
            OBS.SetSourceRender(ソース名, true, シーン名);
        }
        /// <summary>
        /// OBSのシーンにあるソースを表示または非表示にします。
        /// </summary>
        /// <param name="シーン名">ソースが属するシーンの名前</param>
        /// <param name="ソース名">表示/非表示にするソース名</param>
        [自分("として"), 動詞("隠す")]
        public void 隠す([省略, から]string シーン名, [を]string ソース名)
        {
            OBS.SetSourceRender(ソース名, false, シーン名);
        }

        /// <summary>
        /// 接続済みかどうかを取得します。
        /// </summary>
        public bool 接続中 { get => OBS.IsConnected; }
        /// <summary>
        /// 現在のシーンを取得します。
        /// </summary>
        public OBSWebsocketDotNet.Types.OBSScene シーン { get => OBS.GetCurrentScene(); }
        /// <summary>
        /// 現在のシーンの名前を取得または設定します。
        /// </summary>
        public string シーン名 { get => OBS.GetCurrentScene().Name; set => OBS.SetCurrentScene(value); }
        /// <summary>
        /// 現在のシーンコレクションの名前を取得します。
        /// </summary>
        public string シーンコレクション名 { get => SceneCollectionName; }
        /// <summary>
        /// シーンコレクションにあるシーンの配列を取得します。
        /// </summary>
        public OBSWebsocketDotNet.Types.OBSScene[] シーン一覧 { get => OBS.ListScenes().ToArray(); }
        /// <summary>
        /// 現在のプロファイルの名前を取得します。
        /// </summary>
        public string プロファイル名 { get => ProfileName; }
        /// <summary>
        /// 現在のトランジションの名前を取得します。
        /// </summary>
        public string トランジション名 { get => TransitionName; }
        /// <summary>
        /// 現在のトランジションの時間を取得します。
        /// </summary>
        public int トランジション時間 { get => TransitionDuration; }
        /// <summary>
        /// 配信状態を取得します。OBSのWebSocketが古い場合は「不明」と表示されます。
        /// </summary>
        public string 配信状態 { get => StreamingState; }
        /// <summary>
        /// 録画状態を取得します。OBSのWebSocketが古い場合は「不明」と表示されます。
        /// </summary>
        public string 録画状態 { get => RecordingState; }
        /// <summary>
        /// 仮想カメラが動作中かどうかを取得します。
        /// </summary>
        public bool 仮想カメラ動作中
        {
            get
            {
                // Unlike the cached streaming and recording states, this queries the server on
                // each read.
                if (OBS.GetVirtualCamStatus().IsActive) return true;
                return false;
            }
        }
        /// <summary>
        /// OBSのバージョンを表す文字列を取得します。
        /// </summary>
        public string OBSバージョン { get => OBS.GetVersion().OBSStudioVersion; }
        /// <summary>
        /// OBSでストリーミングまたは記録が始まってからの合計秒数を取得します。 ストリーミング/記録が停止すると0になります。
        /// </summary>
        public int 合計配信時間 { get => TotalStreamTime; }
        /// <summary>
        /// 配信の秒数ビットレートを取得します。
        /// </summary>
        public int 配信ビットレート { get => BytesPerSec; }
        /// <summary>
        /// 現在のフレームレートを取得します。
        /// </summary>
        public float フレームレート { get => FPS; }
        /// <summary>
        /// 現在ドロップしているフレーム数を取得します。
        /// </summary>
        public int ドロップフレーム { get => DroppedFrames; }
        /// <summary>
        /// 配信中の合計フレーム数を取得します。
        /// </summary>
        public int 合計フレーム { get => TotalFrames; }

        /// <summary>
        /// OBSに接続した際に発生します。
        /// </summary>
        public event EventHandler 接続した;

        private void OBS_Connected(object sender, EventArgs e)
        {
            // On connect the stored states are still "不明" because OBS only pushes changes, so the
            // current streaming, recording and virtual-camera states are read once and replayed
            // through the same handlers; scripts therefore receive the change events immediately
            // after connecting. The scene collection and profile names are read as well.
            SceneCollectionName = OBS.GetCurrentSceneCollection();
            ProfileName = OBS.GetCurrentProfile();
            // One status request supplies both the streaming and the recording flags.
            var outputStatus = OBS.GetStreamingStatus();
            if (outputStatus.IsStreaming)
            {
                // The handler is called directly with the client as sender. Started or Stopped is
                // chosen from the boolean, so the intermediate Starting and Stopping states are
                // never produced here.
                OBS_StreamingStateChanged(OBS, OBSWebsocketDotNet.Types.OutputState.Started);
            }
            else
            {
                OBS_StreamingStateChanged(OBS, OBSWebsocketDotNet.Types.OutputState.Stopped);
            }
            if (outputStatus.IsRecording)
            {
                OBS_RecordingStateChanged(OBS, OBSWebsocketDotNet.Types.OutputState.Started);
            }
            else
            {
                OBS_RecordingStateChanged(OBS, OBSWebsocketDotNet.Types.OutputState.Stopped);
            }
            if (OBS.GetVirtualCamStatus().IsActive)
            {
                // Here the sender passed to the replayed event is this wrapper, while the
                // streaming and recording replays above pass the client.
                OBS_VirtualCameraStarted(this, EventArgs.Empty);
            }
            else
            {
                OBS_VirtualCameraStopped(this, EventArgs.Empty);
            }
            // This is raised only after the replayed state events, so a 接続した handler already sees
            // the states filled in.
            接続した?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// OBSから切断した際に発生します。
        /// </summary>
        public event EventHandler 切断した;

        private void OBS_Disconnected(object sender, EventArgs e)
        {
            // The cached states and statistics are left as they were, so after disconnect the
            // properties report the last known values.
            切断した?.Invoke(sender, EventArgs.Empty);
            return;
        }

        //オペレーション制御

        /// <summary>
        /// 現在のシーンが変更した際に発生します。
        /// </summary>
        public event EventHandler シーンが変更された;

        private void OBS_SceneChanged(OBSWebsocketDotNet.OBSWebsocket sender, string newSceneName)
        {
            // The new scene name from the event is discarded. A handler that needs it reads シーン名,
            // which queries the server again.
            シーンが変更された?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// シーンコレクションが変更した際に発生します。
        /// </summary>
        public event EventHandler シーンコレクションが変更された;

        private void OBS_SceneCollectionChanged(object sender, EventArgs e)
        {
            // The event carries no name, so the current collection is queried.
            SceneCollectionName = OBS.GetCurrentSceneCollection();
            シーンコレクションが変更された?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// プロファイルが変更した際に発生します。
        /// </summary>
        public event EventHandler プロファイルが変更された;

        private void OBS_ProfileChanged(object sender, EventArgs e)
        {
            // Same as the scene collection: the current profile is queried.
            ProfileName = OBS.GetCurrentProfile();
            プロファイルが変更された?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// トランジションが変更した際に発生します。
        /// </summary>
        public event EventHandler トランジションが変更された;

        private void OBS_TransitionChanged(OBSWebsocketDotNet.OBSWebsocket sender, string newTransitionName)
        {
            // The name is taken straight from the event argument and stored before the event is
            // raised.
            TransitionName = newTransitionName;
            トランジションが変更された?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// トランジション時間が変更した際に発生します。
        /// </summary>
        public event EventHandler トランジション時間が変更された;

        private void OBS_TransitionDurationChanged(OBSWebsocketDotNet.OBSWebsocket sender, int newDuration)
        {
            TransitionDuration = newDuration;
            トランジション時間が変更された?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// 配信状態が変化した際に発生します。
        /// </summary>
        public event EventHandler 配信状態が変化した;

        private void OBS_StreamingStateChanged(OBSWebsocketDotNet.OBSWebsocket sender, OBSWebsocketDotNet.Types.OutputState newState)
        {
            // Each OutputState maps to a fixed label. Any other value falls to the default branch
            // and sets the state back to 「不明」.
            switch (newState)
            {
                case OBSWebsocketDotNet.Types.OutputState.Starting:
                    StreamingState = "配信開始中";
                    break;
                case OBSWebsocketDotNet.Types.OutputState.Started:
                    StreamingState = "配信中";
                    break;
                case OBSWebsocketDotNet.Types.OutputState.Stopping:
                    StreamingState = "配信停止中";
                    break;
                case OBSWebsocketDotNet.Types.OutputState.Stopped:
                    StreamingState = "配信停止";
                    break;
                default:
                    StreamingState = "不明";
                    break;
            }

            // This is raised after the field is written, so a handler reading 配信状態 sees the new
            // label. It is also raised when the state has not changed, as in the replay on
            // connect.
            配信状態が変化した?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// 録画状態が変化した際に発生します。
        /// </summary>
        public event EventHandler 録画状態が変化した;

        private void OBS_RecordingStateChanged(OBSWebsocketDotNet.OBSWebsocket sender, OBSWebsocketDotNet.Types.OutputState newState)
        {
            // Uses the same mapping as the streaming handler, with recording labels.
            switch (newState)
            {
                case OBSWebsocketDotNet.Types.OutputState.Starting:
                    RecordingState = "録画開始中";
                    break;
                case OBSWebsocketDotNet.Types.OutputState.Started:
                    RecordingState = "録画中";
                    break;
                case OBSWebsocketDotNet.Types.OutputState.Stopping:
                    RecordingState = "録画停止中";
                    break;
                case OBSWebsocketDotNet.Types.OutputState.Stopped:
                    RecordingState = "録画停止";
                    break;
                default:
                    RecordingState = "不明";
                    break;
            }

            録画状態が変化した?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// 仮想カメラが開始した際に発生します。
        /// </summary>
        public event EventHandler 仮想カメラが開始した;

        private void OBS_VirtualCameraStarted(object sender, EventArgs e)
        {
            // No virtual-camera state is cached. The event is only forwarded, and 仮想カメラ動作中 asks
            // the server instead.
            仮想カメラが開始した?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// 仮想カメラが停止した際に発生します。
        /// </summary>
        public event EventHandler 仮想カメラが停止した;

        private void OBS_VirtualCameraStopped(object sender, EventArgs e)
        {
            仮想カメラが停止した?.Invoke(sender, EventArgs.Empty);
            return;
        }

        /// <summary>
        /// 配信情報(ビットレートなど)が更新された際に発生します。
        /// </summary>
        public event EventHandler 配信情報が更新された;

        private void OBS_StreamData(OBSWebsocketDotNet.OBSWebsocket sender, OBSWebsocketDotNet.Types.StreamStatus data)
        {
            // All five values are copied before the event is raised, so a handler reads a set that
            // comes from one status message.
            TotalStreamTime = data.TotalStreamTime;
            BytesPerSec = data.BytesPerSec;
            FPS = data.FPS;
            DroppedFrames = data.DroppedFrames;
            TotalFrames = data.TotalFrames;
            配信情報が更新された?.Invoke(sender, EventArgs.Empty);
            return;
        }
    }

    /// <summary>
    /// Registered through 対応型 as the wrapper for OBSScene. ソース一覧 copies the scene's Items into a
    /// new array on each read. Those SceneItem values are the type the ソース class below is
    /// registered for.
    /// </summary>
    [対応型(typeof(OBSWebsocketDotNet.Types.OBSScene))]
    public class シーン : ClassWarpper<OBSWebsocketDotNet.Types.OBSScene>
    {
        public string 名前 { get => baseObject.Name; }
        public OBSWebsocketDotNet.Types.SceneItem[] ソース一覧 { get => baseObject.Items.ToArray(); }

        public シーン()
        {

        }
    }

    /// <summary>
    /// Registered as the wrapper for SceneItem. The setters for ロック, 表示状態, ID and 親グループ名 only
    /// assign to the wrapped object, and nothing in this class sends the change to OBS. To show or
    /// hide a source in OBS, use 表示 or 隠す.
    /// </summary>
    [対応型(typeof(OBSWebsocketDotNet.Types.SceneItem))]
    public class ソース : ClassWarpper<OBSWebsocketDotNet.Types.SceneItem>
    {
        public string 名前 { get => baseObject.SourceName; }
        public string 内部種類 { get => baseObject.InternalType; }
        public float 音量 { get => baseObject.AudioVolume; }
        public float 横 { get => baseObject.XPos; }
        public float 縦 { get => baseObject.YPos; }
        /// <summary>
        /// Builds a new two-element array on each read, in X then Y order. For example, XPos 100
        /// and YPos 50 give {100, 50}.
        /// </summary>
        public float[] 位置 { get => new float[] { baseObject.XPos, baseObject.YPos }; }
        public int ソース幅 { get => baseObject.SourceWidth; }
        public int ソース高さ { get => baseObject.SourceHeight; }
        /// <summary>
        /// ソース大きさ returns the integer SourceWidth and SourceHeight, while 大きさ below returns the
        /// float Width and Height. Both are fresh arrays in width then height order.
        /// </summary>
        public int[] ソース大きさ { get => new int[] { baseObject.SourceWidth, baseObject.SourceHeight }; }
        public float 幅 { get => baseObject.Width; }
        public float 高さ { get => baseObject.Height; }
        public float[] 大きさ { get => new float[] { baseObject.Width, baseObject.Height }; }
        public bool ロック { get => baseObject.Locked; set => baseObject.Locked = value; }
        public bool 表示状態 { get => baseObject.Render; set => baseObject.Render = value; }
        public int ID { get => baseObject.ID; set => baseObject.ID = value; }
        public string 親グループ名 { get => baseObject.ParentGroupName; set => baseObject.ParentGroupName = value; }

        public ソース()
        {

        }
    }
}
