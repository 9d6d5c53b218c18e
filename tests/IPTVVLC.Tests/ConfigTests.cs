/*
 * Checks ConfigDLL's Config.getStreamConfig against output of StreamServer.Program.Encrypt under
 * the public key read from public-key.xml beside the test assembly. A multi-line channel list with
 * Japanese names and empty fields must come back unchanged, a one-bit change in the ciphertext or
 * IV must raise CryptographicException, and JSON without the tag field must raise
 * KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using ConfigDLL;
using Xunit;

namespace IPTVVLC.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Also used by StandInFixture, so the HTTP server and these tests encrypt under the same
        /// key.
        /// </summary>
        internal static readonly string PublicKeyXml =
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "public-key.xml"));

        static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();

        static Dictionary<string, object> EncryptedFields(string text) =>
            Serializer.Deserialize<Dictionary<string, object>>(StreamServer.Program.Encrypt(text, PublicKeyXml));

        [Fact]
        public void EncryptedChannelListComesBackWhole()
        {
            string text = "日本テレビ,ntv,https://a/1,https://a/2,https://a/3\nテレビ朝日,ex,,,\nBS フジ,bsf,https://b/1,,";
            Assert.Equal(text, Config.getStreamConfig(StreamServer.Program.Encrypt(text, PublicKeyXml)));
        }

        [Theory]
        [InlineData("ct")]
        [InlineData("iv")]
        public void AlteredCiphertextOrIvIsRejected(string field)
        {
            var fields = EncryptedFields("日本テレビ,ntv,https://a/1,https://a/2,https://a/3");
            byte[] bytes = Convert.FromBase64String((string)fields[field]);
            // Flipping the lowest bit of the first byte keeps the Base64 valid and the length
            // unchanged, so the expected exception cannot come from bad Base64 or a wrong block
            // size.
            bytes[0] ^= 1;
            fields[field] = Convert.ToBase64String(bytes);
            Assert.Throws<CryptographicException>(() => Config.getStreamConfig(Serializer.Serialize(fields)));
        }

        [Fact]
        public void JsonWithoutTagIsRejected()
        {
            var fields = EncryptedFields("日本テレビ,ntv,https://a/1,https://a/2,https://a/3");
            fields.Remove("tag");
            Assert.Throws<KeyNotFoundException>(() => Config.getStreamConfig(Serializer.Serialize(fields)));
        }
    }
}
