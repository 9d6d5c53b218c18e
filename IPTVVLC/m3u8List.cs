/*
 * Keeps stream URLs for each station and looks up the programme now airing. Construction downloads
 * a configuration text, passes it through ConfigDLL.Config.getStreamConfig, and overwrites the
 * default station names and three URL tables from its comma-separated lines. getStreamList then
 * picks one of the three URLs, falling back by the station's playable count. readCurrPgmRSS fills
 * two static page buffers, and getCurrentPgmTitle must be called after it; that method searches
 * the first page and then the second for a programme whose time span contains the current UTC
 * time. Network failures in the constructor and readCurrPgmRSS are written to standard error
 * rather than thrown.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Globalization;
using System.Net.Http;
using HtmlAgilityPack;

namespace IPTVVLC
{
    class m3u8List
    {
        /// <summary>
        /// Shared by all instances; they stay empty until readCurrPgmRSS succeeds, and keep the
        /// last successful page when a later fetch fails.
        /// </summary>
        static string strPgmPage1 = "";
        static string strPgmPage2 = "";
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// URLs read from the application config: strEncryptJSON5 is fetched by the constructor,
        /// and the other two by readCurrPgmRSS.
        /// </summary>
        private static readonly string strCurrPgmRSS1 = ConfigurationManager.AppSettings["strCurrPgmRSS1"];
        private static readonly string strCurrPgmRSS2 = ConfigurationManager.AppSettings["strCurrPgmRSS2"];
        private static readonly string strEncryptJSON5 = ConfigurationManager.AppSettings["strEncryptJSON5"];

        /// <summary>
        /// Twelve slots indexed by station; the last is empty and only gets a name from the
        /// configuration text. Indexes line up with the URL, playable and station-ID arrays.
        /// </summary>
        public string[] m3u8Station =
        {
          Channel.NTV,
          Channel.TVAsahi,
          Channel.TBS,
          Channel.TVTokyo,
          Channel.FujiTV,
          Channel.TokyoMX,
          Channel.BS_NTV,
          Channel.BS_TVAsahi,
          Channel.BS_TBS,
          Channel.BS_TVTokyo,
          Channel.BS_FujiTV,
          ""
        };

        string[] m3u8URLGotten1 = { "", "", "", "", "", "", "", "", "", "", "", "" };
        string[] m3u8URLGotten2 = { "", "", "", "", "", "", "", "", "", "", "", "" };
        string[] m3u8URLGotten3 = { "", "", "", "", "", "", "", "", "", "", "", "" };

        /// <summary>
        /// How many of the three URL tables hold a usable stream for each station; getStreamList
        /// drops to a lower table when this is below the one requested. Entries 6 to 10 default to
        /// 1 until the configuration sets them to 3.
        /// </summary>
        int[] m3u8Playable = { 3, 3, 3, 3, 3, 3, 1, 1, 1, 1, 1, 3 };

        // 番組表1の局ID
        string[] strStationIDPgm1 = new string[]
        {
          "JOAXDTV.jp",
          "JOEXDTV.jp",
          "JORXDTV.jp",
          "JOTXDTV.jp",
          "JOCXDTV.jp",
          "TokyoMX1.jp",
          "BSNipponTV.jp",
          "BSAsahi.jp",
          "BSTBS.jp",
          "BSTVTokyo.jp",
          "BSFuji.jp"
        };

        // 番組表2の局ID(地上波はgd+番号、BSはbs+番号)
        string[] strStationIDPgm2 = new string[]
        {
          "gd03", "gd06", "gd04", "gd07", "gd05", "gd08",
          "bs02", "bs03", "bs04", "bs05", "bs06"
        };

        /// <summary>
        /// Static, so each new instance replaces the text fetched by the previous one.
        /// </summary>
        private static string strEncryptText = "";

        public m3u8List() {
            try
            {
                // Blocks on the asynchronous download; an HTTP or network error surfaces as an
                // exception caught below.
                strEncryptText = _httpClient.GetStringAsync(strEncryptJSON5).Result;
                // Line i of the returned text updates slot i.
                string[] dList = ConfigDLL.Config.getStreamConfig(strEncryptText).Split('\n');
                for (int i = 0; i < dList.Length; i++)
                {
                    string[] d = dList[i].Split(',');
                    // Lines whose third field is empty keep the defaults. A line with fewer than
                    // three fields, one with a third field but fewer than five fields, or a text
                    // with more than twelve lines throws; the catch then ends the loop and keeps
                    // the slots already updated.
                    if (d[2] != "")
                    {
                        m3u8Station[i] = d[0];
                        m3u8Playable[i] = 3;
                        m3u8URLGotten1[i] = d[2];
                        m3u8URLGotten2[i] = d[3];
                        m3u8URLGotten3[i] = d[4];
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        /// <summary>
        /// select 0 or any unknown value returns the first URL, 1 the second and 2 the third, each
        /// dropping to the highest table the playable count allows. Example: index 6 with playable
        /// 1 and select 2 returns m3u8URLGotten1[6]. index must be 0 to 11.
        /// </summary>
        public string getStreamList(int select, int index)
        {
            string strStream;

            switch (select)
            {
                case 0:
                default:
                    strStream = m3u8URLGotten1[index];
                    break;
                case 1:
                    strStream = m3u8URLGotten2[index];
                    if (m3u8Playable[index] == 1)
                    {
                        strStream = m3u8URLGotten1[index];
                    }
                    break;
                case 2:
                    strStream = m3u8URLGotten3[index];
                    if (m3u8Playable[index] == 2)
                    {
                        strStream = m3u8URLGotten2[index];
                    }
                    else if (m3u8Playable[index] == 1)
                    {
                        strStream = m3u8URLGotten1[index];
                    }
                    break;
            }

            return (strStream);
        }

        public void readCurrPgmRSS()
        {
            try
            {
                HttpWebRequest wr1 = (HttpWebRequest)HttpWebRequest.Create(strCurrPgmRSS1);
                // Gzip and deflate responses are decompressed before the UTF-8 read.
                wr1.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse wrs1 = (HttpWebResponse)wr1.GetResponse())
                using (System.IO.Stream stream = wrs1.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    strPgmPage1 = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }

            // A separate try block, so a failure on the first source does not skip the second.
            try
            {
                HttpWebRequest wr2 = (HttpWebRequest)HttpWebRequest.Create(strCurrPgmRSS2);
                wr2.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse wrs2 = (HttpWebResponse)wr2.GetResponse())
                using (System.IO.Stream stream = wrs2.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    strPgmPage2 = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        /// <summary>
        /// select must be 0 to 10, because the station-ID arrays have eleven entries and slot 11
        /// throws.
        /// </summary>
        public string getCurrentPgmTitle(int select)
        {
            string strPgm;

            //現在番組表取得(format=A)
            strPgm = getProgramTitleFromEpgPage(strPgmPage1, strStationIDPgm1[select]);
            // A lone newline counts as no title, so the second source is tried.
            if (strPgm != "" && strPgm != "\n")
            {
                return (strPgm);
            }

            //現在番組表取得(format=B)
            strPgm = getProgramTitleFromEpgPage(strPgmPage2, strStationIDPgm2[select]);
            return (strPgm);
        }

        /// <summary>
        /// Expects a 14-digit local timestamp, a space, then a signed four-digit offset, and
        /// converts to UTC by subtracting the offset. Example: time part 210000 with +0900 gives
        /// iSign -1 and 540 minutes, so 12:00:00 on the same day.
        /// </summary>
        private DateTime getCalculatedEPGTime(string strTime)
        {
            string strDateTimeStart = strTime.Substring(0, 14);
            string strDiff = strTime.Substring(15, 5);
            DateTime dtResult = DateTime.ParseExact(strDateTimeStart, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            int iSign = strDiff[0] == '-' ? 1 : -1;
            int iTimeDiffHour = int.Parse(strDiff.Substring(1, 2));
            int iTimeDiffMin = int.Parse(strDiff.Substring(3, 2));

            dtResult = dtResult.AddMinutes(iSign * (iTimeDiffHour * 60 + iTimeDiffMin));
            return (dtResult);
        }

        private string getProgramTitleFromEpgPage(string strPgmPage, string strStationID)
        {
            HtmlAgilityPack.HtmlDocument xmlDoc = new HtmlAgilityPack.HtmlDocument();
            xmlDoc.LoadHtml(strPgmPage);

            string strPgmTitle = "";
            // Only programme elements that have a title child are considered. SelectNodes returns
            // null, not an empty collection, when none match.
            HtmlNodeCollection nodeSet = xmlDoc.DocumentNode.SelectNodes(@"//programme[child::title]");
            if (nodeSet == null) return (strPgmTitle);

            // UTC, to match the offsets removed by getCalculatedEPGTime.
            DateTime dtNow = DateTime.UtcNow;

            foreach (HtmlNode node in nodeSet)
            {
                if (node.Attributes["channel"].Value == strStationID)
                {
                    string strPgmStart = node.Attributes["start"].Value;
                    string strPgmStop = node.Attributes["stop"].Value;
                    DateTime dtPgmStart = getCalculatedEPGTime(strPgmStart);
                    DateTime dtPgmStop = getCalculatedEPGTime(strPgmStop);

                    // Start is inclusive and stop exclusive, so a programme ending at this instant
                    // no longer matches. The first match in document order wins.
                    if (dtNow >= dtPgmStart && dtNow < dtPgmStop)
                    {
                        HtmlNode nodeTitle = node.SelectSingleNode("./title");
                        if (nodeTitle != null)
                        {
                            // Decodes HTML entities left in the title text.
                            strPgmTitle = WebUtility.HtmlDecode(nodeTitle.InnerText);
                            break;
                        }
                    }
                }
            }

            return (strPgmTitle);
        }
    }
}
