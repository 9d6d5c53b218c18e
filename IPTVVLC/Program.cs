using System;

namespace IPTVVLC
{
    class Program
    {
        static readonly string[] Streams = { Stream.STREAM0, Stream.STREAM1, Stream.STREAM2, Stream.STREAM3 };

        /// <summary>
        /// Prints each channel's index, name, current programme and the URL of the quality given
        /// (a Stream label; AUTO when absent).
        /// </summary>
        internal static void Main(string[] args)
        {
            int select = Array.IndexOf(Streams, args.Length > 0 ? args[0] : Stream.STREAM0);

            m3u8List list = new m3u8List();
            list.readCurrPgmRSS();
            for (int i = 0; i < 11; i++)
            {
                Console.WriteLine(i + "\t" + list.m3u8Station[i] + "\t" + list.getCurrentPgmTitle(i) + "\t" + list.getStreamList(select, i));
            }
        }
    }
}
