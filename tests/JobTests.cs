using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using lanleNia;
using OBSWebsocketDotNet;
using Produire;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each job of the plug-in, driven as a script would, against the OBS stand-in on a free port.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly int port = FreePort();
        private readonly OBSStudio.Server server;
        private readonly OBSWebSocketクライアント obs = new OBSWebSocketクライアント();
        private readonly ConcurrentQueue<string> fired = new ConcurrentQueue<string>();

        public JobTests()
        {
            // obs.json is read from the working directory; the password makes every connection log
            // in.
            server = new OBSStudio.Server(port, "secret", "obs.json");
            server.Start();
            // Each handler captures its own e, since a foreach variable is new per iteration, so
            // fired gets the name of the event that was raised.
            foreach (var e in typeof(OBSWebSocketクライアント).GetEvents())
                e.AddEventHandler(obs, new EventHandler((s, a) => fired.Enqueue(e.Name)));
            obs.接続する("localhost:" + port, "secret");
        }

        public void Dispose()
        {
            obs.切断する();
            server.Stop();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused port; the listener is stopped again so the
            // server can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Does what the action says, then waits until the event fires.
        /// </summary>
        private void Expect(string eventName, Action action)
        {
            // Clearing first keeps an earlier firing of the same event from passing the check.
            fired.Clear();
            action();
            Assert.True(SpinWait.SpinUntil(() => fired.Contains(eventName), 5000), eventName);
        }

        [Fact]
        public void ConnectReadsAndReplaysTheOutputStates()
        {
            Assert.True(obs.接続中);
            // The constructor's connect has already run, so this is the exact order it raised: the
            // output states, then 接続した last.
            Assert.Equal(new[] { "配信状態が変化した", "録画状態が変化した", "仮想カメラが停止した", "接続した" }, fired);
            Assert.Equal("配信停止", obs.配信状態);
            Assert.Equal("録画中", obs.録画状態);
        }

        [Fact]
        public void DisconnectRaisesTheEventWhoeverEndsIt()
        {
            Expect("切断した", () => obs.切断する());
            Assert.False(obs.接続中);
            obs.接続する("ws://localhost:" + port, "secret");
            // Stopping the server aborts the socket, so 切断した must also come when the other end
            // closes the connection.
            Expect("切断した", () => server.Stop());
            Assert.False(obs.接続中);
        }

        [Fact]
        public void ShowAndHideSources()
        {
            // A null scene is left out of the request, so the server acts on its current scene,
            // 配信.
            obs.隠す(null, "カメラ");
            obs.表示("休憩", "音楽");
            Assert.False(obs.シーン.Items[0].Render);
            // The server changes its state before answering SetCurrentScene, so the next read
            // already sees 休憩.
            obs.シーン名 = "休憩";
            Assert.True(obs.シーン.Items[1].Render);
            // 休憩 has no カメラ, so the server answers with an error; the exception is expected
            // unchanged, not as ProduireException.
            Assert.Throws<ErrorResponseException>(() => obs.表示(null, "カメラ"));
        }

        [Fact]
        public void ScenesAreListedWrappedAndSwitched()
        {
            Assert.Equal("配信", obs.シーン名);
            var scene = new シーン();
            scene.SetBaseObject(obs.シーン一覧[0]);
            var item = new ソース();
            item.SetBaseObject(scene.ソース一覧[2]);
            Assert.Equal("配信", scene.名前);
            Assert.Equal(new object[] { "文字", "text_ft2_source", 1f, false, true, 3, "テロップ" },
                new object[] { item.名前, item.内部種類, item.音量, item.ロック, item.表示状態, item.ID, item.親グループ名 });
            // 位置 is the item's x,y, ソース大きさ its source_cx,source_cy and 大きさ its cx,cy.
            Assert.Equal(new[] { 40f, 920f }, item.位置);
            Assert.Equal(new[] { 800, 120 }, item.ソース大きさ);
            Assert.Equal(new[] { 400f, 60f }, item.大きさ);
            Expect("シーンが変更された", () => obs.シーン名 = "休憩");
            Assert.Equal("休憩", obs.シーン名);
            Assert.Equal(2, obs.シーン一覧.Length);
        }

        [Fact]
        public void SceneCollectionAndProfileFollowTheirEvents()
        {
            Assert.Equal(new[] { "いつもの", "標準" }, new[] { obs.シーンコレクション名, obs.プロファイル名 });
            // Type splits at the first space, giving event SceneCollectionChanged with the value
            // 特番.
            Expect("シーンコレクションが変更された", () => server.Type("SceneCollectionChanged 特番"));
            Expect("プロファイルが変更された", () => server.Type("ProfileChanged 配信用"));
            // Raise passes only EventArgs.Empty for these two events, so the name cannot come from
            // the event itself.
            Assert.Equal("特番", obs.シーンコレクション名);
            Assert.Equal("配信用", obs.プロファイル名);
        }

        [Fact]
        public void TransitionFollowsItsEvents()
        {
            Expect("トランジションが変更された", () => server.Type("SwitchTransition カット"));
            Expect("トランジション時間が変更された", () => server.Type("TransitionDurationChanged 500"));
            Assert.Equal("カット", obs.トランジション名);
            Assert.Equal(500, obs.トランジション時間);
        }

        [Theory]
        [InlineData("Stream", "配信")]
        [InlineData("Recording", "録画")]
        public void OutputStatesFollowTheirEvents(string output, string name)
        {
            // English suffixes paired with the expected Japanese ones: at i=0, typing
            // StreamStarting expects 配信開始中; at i=2, typing RecordingStarted expects 録画中.
            var states = new[] { "Starting", "開始中", "Started", "中", "Stopping", "停止中", "Stopped", "停止" };
            for (int i = 0; i < 8; i += 2)
            {
                Expect(name + "状態が変化した", () => server.Type(output + states[i]));
                Assert.Equal(name + states[i + 1], output == "Stream" ? obs.配信状態 : obs.録画状態);
            }
        }

        [Fact]
        public void VirtualCameraIsAskedAndReported()
        {
            Expect("仮想カメラが開始した", () => server.Type("VirtualCamStarted"));
            Assert.True(obs.仮想カメラ動作中);
            Expect("仮想カメラが停止した", () => server.Type("VirtualCamStopped"));
            Assert.False(obs.仮想カメラ動作中);
        }

        [Fact]
        public void OBSVersionIsRead()
        {
            Assert.Equal("27.2.4", obs.OBSバージョン);
        }

        [Fact]
        public void StreamStatisticsFollowTheReports()
        {
            server.Type("StreamStarted");
            // The timer reports at once and then every 2000 ms, so the second report comes about 2
            // s after StreamStarted.
            Assert.True(SpinWait.SpinUntil(() => fired.Count(e => e == "配信情報が更新された") > 1, 10000));
            // This is whole seconds at the second report: 1 or 2, depending on timer drift.
            Assert.InRange(obs.合計配信時間, 1, 2);
            Assert.Equal(750000, obs.配信ビットレート);
            Assert.Equal(30f, obs.フレームレート);
            Assert.Equal(3, obs.ドロップフレーム);
            // The server computes total frames as seconds times fps.
            Assert.Equal(obs.合計配信時間 * 30, obs.合計フレーム);
        }

        [Fact]
        public void ConnectErrorsAreTheScriptsMessages()
        {
            var other = new OBSWebSocketクライアント();
            // Authenticate fails, and the script's own message is expected in place of the
            // library's AuthFailureException.
            var wrong = Assert.Throws<ProduireException>(() => other.接続する("localhost:" + port, "wrong"));
            Assert.Equal("認証に失敗しました。", wrong.Message);
            // Nothing listens on a fresh free port, so the connect fails; its error is expected as
            // the InnerException.
            var nothing = Assert.Throws<ProduireException>(() => other.接続する("localhost:" + FreePort(), "secret"));
            Assert.StartsWith("問題が発生しました: ", nothing.Message);
            Assert.NotNull(nothing.InnerException);
        }
    }
}
