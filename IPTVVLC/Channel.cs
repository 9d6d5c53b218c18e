/*
 * Holds display names for eleven broadcast stations as string constants; m3u8List uses them as
 * default station labels, in the same order as its station-ID tables.
 */
namespace IPTVVLC
{
    class Channel
    {
        public const string NTV = "日本テレビ";
        public const string TVAsahi = "テレビ朝日";
        public const string TBS = "TBSテレビ";
        public const string TVTokyo = "テレビ東京";
        public const string FujiTV = "フジテレビ";
        public const string TokyoMX = "TOKYO MX1";
        public const string BS_NTV = "BS 日テレ";
        public const string BS_TVAsahi = "BS 朝日";
        public const string BS_TBS = "BS TBS";
        public const string BS_TVTokyo = "BS テレ東";
        public const string BS_FujiTV = "BS フジ";

        public Channel() { }
    }
}
