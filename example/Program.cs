// Does Produire's part: creates the plug-in's class, hooks its events, calls it as script
// sentences would, and wraps scenes and scene items in シーン and ソース.
using System;
using lanleNia;
using Produire;

namespace Example
{
    class Program
    {
        /// <summary>
        /// The one client that Main's event handlers, the sentence loop and List all share; each
        /// handler reads its properties at the moment its event fires.
        /// </summary>
        static readonly OBSWebSocketクライアント obs = new OBSWebSocketクライアント();

        /// <summary>
        /// Usage: Example HOST:PORT PASSWORD; then one sentence a line:
        /// 表示 ソース名 [シーン名], 隠す ソース名 [シーン名], シーン名 名前, 一覧, 切断する.
        /// </summary>
        static void Main(string[] args)
        {
            // Handlers are attached before 接続する because the tests expect connecting itself to
            // raise the output-state events and then 接続した.
            obs.接続した += (s, e) => Say("接続した");
            obs.切断した += (s, e) => Say("切断した");
            obs.シーンが変更された += (s, e) => Say("シーンが変更された", obs.シーン名);
            obs.シーンコレクションが変更された += (s, e) => Say("シーンコレクションが変更された", obs.シーンコレクション名);
            obs.プロファイルが変更された += (s, e) => Say("プロファイルが変更された", obs.プロファイル名);
            obs.トランジションが変更された += (s, e) => Say("トランジションが変更された", obs.トランジション名);
            obs.トランジション時間が変更された += (s, e) => Say("トランジション時間が変更された", obs.トランジション時間);
            obs.配信状態が変化した += (s, e) => Say("配信状態が変化した", obs.配信状態);
            obs.録画状態が変化した += (s, e) => Say("録画状態が変化した", obs.録画状態);
            obs.仮想カメラが開始した += (s, e) => Say("仮想カメラが開始した", obs.仮想カメラ動作中);
            obs.仮想カメラが停止した += (s, e) => Say("仮想カメラが停止した", obs.仮想カメラ動作中);
            obs.配信情報が更新された += (s, e) => Say("配信情報が更新された", obs.合計配信時間, obs.配信ビットレート, obs.フレームレート, obs.ドロップフレーム, obs.合計フレーム);
            try
            {
                obs.接続する(args[0], args.Length > 1 ? args[1] : "");
            }
            catch (ProduireException ex)
            {
                Say(ex.Message);
                return;
            }
            Say("接続中", obs.接続中, "OBSバージョン", obs.OBSバージョン, "シーン名", obs.シーン名,
                "シーンコレクション名", obs.シーンコレクション名, "プロファイル名", obs.プロファイル名);
            List();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                // A third word names the scene. Without one, null is passed and OBS uses its
                // current scene, so "表示 カメラ" gives 表示(null, "カメラ").
                string scene = words.Length > 2 ? words[2] : null;
                try
                {
                    // 表示 and 隠す take the scene first and the source second; a one-word sentence
                    // throws at words[1] and is caught below.
                    if (words[0] == "表示") obs.表示(scene, words[1]);
                    else if (words[0] == "隠す") obs.隠す(scene, words[1]);
                    else if (words[0] == "シーン名") obs.シーン名 = words[1];
                    else if (words[0] == "一覧") List();
                    else if (words[0] == "切断する") obs.切断する();
                    else Say("不明な文", line);
                }
                catch (Exception ex)
                {
                    // A failed sentence is only printed and reading goes on, so even 切断する leaves
                    // the loop running until input ends.
                    Say(ex.Message);
                }
            }
            obs.切断する();
        }

        static void List()
        {
            foreach (var value in obs.シーン一覧)
            {
                var scene = new シーン();
                // SetBaseObject hands the wrapper its library value, the step Produire's host
                // would take before a script reads it.
                scene.SetBaseObject(value);
                Say("シーン", scene.名前);
                foreach (var item in scene.ソース一覧)
                {
                    var source = new ソース();
                    source.SetBaseObject(item);
                    // 位置, 大きさ and ソース大きさ are pairs printed joined by commas, such as 位置 40,920 for
                    // the text source in the tests.
                    Say("  ソース", source.名前, source.内部種類, "音量", source.音量, "位置", string.Join(",", source.位置),
                        "大きさ", string.Join(",", source.大きさ), "ソース大きさ", string.Join(",", source.ソース大きさ),
                        "ロック", source.ロック, "表示状態", source.表示状態, "ID", source.ID, "親グループ名", source.親グループ名);
                }
            }
        }

        static void Say(params object[] words)
        {
            Console.WriteLine(string.Join(" ", words));
        }
    }
}
