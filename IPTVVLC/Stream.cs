/*
 * Holds string constants naming a stream choice: AUTO and three numbered alternatives.
 */
namespace IPTVVLC
{
    class Stream
    {
        public const string STREAM0 = "AUTO";   // Auto
        public const string STREAM1 = "1";
        public const string STREAM2 = "2";
        public const string STREAM3 = "3";

        public Stream() { }
    }
}
