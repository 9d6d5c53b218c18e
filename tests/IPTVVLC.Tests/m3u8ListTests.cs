/*
 * Runs m3u8List and Program.Main against StreamServer started on port 8090 over a temporary
 * folder. The fixture writes a channel list that the server returns encrypted when
 * data/encryptText5.json is asked for, plus two guides whose programmes are timed relative to now.
 * The tests check station names, URLs by quality, current titles and the printed table, sharing
 * one server for the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace IPTVVLC.Tests
{
    /// <summary>
    /// Starts the stand-in on the port that stubs/App.config names, on a folder of its own whose
    /// guides run around the present.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly HttpListener listener;

        public StandInFixture()
        {
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            Directory.CreateDirectory(Path.Combine(folder, "epg"));
            File.WriteAllText(Path.Combine(folder, "data", "encryptText5.txt"),
                "日本テレビ 4K,ntv,https://s/ntv/1,https://s/ntv/2,https://s/ntv/3\n" +
                "休止中,ex,,,\n" +
                "TBS,tbs,https://s/tbs/1,https://s/tbs/2,https://s/tbs/3\n" +
                string.Concat(Enumerable.Repeat(",,,,\n", 8)) +
                "BS11,bs11,https://s/bs11/1,https://s/bs11/2,https://s/bs11/3");
            // JORXDTV.jp has a finished programme before the current one, so the title must be
            // picked by time, not by first match.
            File.WriteAllText(Path.Combine(folder, "guide.xml"), "<tv>" +
                Programme("JOAXDTV.jp", -1, 1, "ニュース &amp; 天気") +
                Programme("JORXDTV.jp", -10, -1, "終わった番組") +
                Programme("JORXDTV.jp", -1, 1, "報道特集") + "</tv>");
            File.WriteAllText(Path.Combine(folder, "epg", "kai-epg.xml"), "<tv>" +
                Programme("gd03", -1, 1, "別の番組") +
                Programme("gd08", -1, 1, "5時に夢中!") + "</tv>");
            // The returned listener is closed in Dispose, which ends the accept loop's IsListening
            // condition.
            listener = StreamServer.Program.Start(8090, folder, ConfigTests.PublicKeyXml);
        }

        /// <summary>A programme from and to the given hours around now, in Japan's +0900 time.</summary>
        static string Programme(string channel, int fromHours, int toHours, string title)
        {
            // UtcNow plus nine hours is Japan's clock time, so with the +0900 suffix the arguments
            // -1 and 1 give a two-hour slot around now on any machine.
            DateTime now = DateTime.UtcNow.AddHours(9);
            return "<programme start=\"" + now.AddHours(fromHours).ToString("yyyyMMddHHmmss") + " +0900\" stop=\"" +
                now.AddHours(toHours).ToString("yyyyMMddHHmmss") + " +0900\" channel=\"" + channel +
                "\"><title>" + title + "</title></programme>";
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(folder, true);
        }
    }

    public class m3u8ListTests : IClassFixture<StandInFixture>
    {
        [Fact]
        public void ServedLinesReplaceTheDefaultsAndAnEmptyThirdFieldKeepsThem()
        {
            var list = new m3u8List();
            Assert.Equal("日本テレビ 4K", list.m3u8Station[0]);
            Assert.Equal(Channel.TVAsahi, list.m3u8Station[1]);
            Assert.Equal("", list.getStreamList(0, 1));
            Assert.Equal("TBS", list.m3u8Station[2]);

            Assert.Equal("https://s/tbs/1", list.getStreamList(0, 2));
            Assert.Equal("https://s/tbs/2", list.getStreamList(1, 2));
            Assert.Equal("https://s/tbs/3", list.getStreamList(2, 2));
            // Quality 3 is expected to give the first URL, the same as quality 0.
            Assert.Equal("https://s/tbs/1", list.getStreamList(3, 2));

            Assert.Equal("BS11", list.m3u8Station[11]);
            Assert.Equal("https://s/bs11/3", list.getStreamList(2, 11));
        }

        [Fact]
        public void CurrentTitlesComeFromGuideOneThenGuideTwo()
        {
            var list = new m3u8List();
            list.readCurrPgmRSS();
            // The &amp; written in the XML must come back as a plain ampersand.
            Assert.Equal("ニュース & 天気", list.getCurrentPgmTitle(0));
            Assert.Equal("報道特集", list.getCurrentPgmTitle(2));
            Assert.Equal("5時に夢中!", list.getCurrentPgmTitle(5));
            // A channel with no current programme is expected to give an empty string, not null.
            Assert.Equal("", list.getCurrentPgmTitle(6));
        }

        [Fact]
        public void StartPrintsEveryChannelWithTheQualityGiven()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The previous writer is restored in finally, so a failing Main cannot leave later
            // tests writing into this StringWriter.
            Console.SetOut(output);
            try
            {
                // STREAM2 is index 2 in Program.Streams, so each printed line should end with the
                // third URL.
                Program.Main(new[] { Stream.STREAM2 });
            }
            finally
            {
                Console.SetOut(console);
            }

            string[] lines = output.ToString().TrimEnd('\n').Split('\n');
            // Main loops over indices 0 to 10, so BS11 at index 11 is never printed.
            Assert.Equal(11, lines.Length);
            Assert.Equal("0\t日本テレビ 4K\tニュース & 天気\thttps://s/ntv/3", lines[0]);
            Assert.Equal("2\tTBS\t報道特集\thttps://s/tbs/3", lines[2]);
        }
    }
}
