// Stand-in for the stream config server and the two programme guide servers, which can't be
// reached from here. StreamServer.exe PORT FOLDER PUBLIC-KEY-FILE serves FOLDER on
// http://localhost:PORT/: a path ending in .json is answered with the .txt file of the same name,
// encrypted the way ConfigDLL's Config.Decrypt reads it; any other path with the file as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace StreamServer
{
    public class Program
    {
        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], File.ReadAllText(args[2]));
            Console.WriteLine("Listening on http://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string folder, string publicKeyXml)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    bool encrypt = path.EndsWith(".json");
                    if (encrypt) path = Path.ChangeExtension(path, ".txt");
                    using (var response = context.Response)
                    {
                        if (!File.Exists(path))
                        {
                            response.StatusCode = 404;
                            continue;
                        }
                        byte[] body = encrypt
                            ? Encoding.UTF8.GetBytes(Encrypt(File.ReadAllText(path), publicKeyXml))
                            : File.ReadAllBytes(path);
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// 64 fresh random bytes (AES-256 key, then HMAC key) under RSA-OAEP, AES-256-CBC with
        /// PKCS7 over the UTF-8 text, HMAC-SHA256 over IV then ciphertext, all four in Base64.
        /// </summary>
        public static string Encrypt(string text, string publicKeyXml)
        {
            byte[] keys = new byte[64];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(keys);

            byte[] iv, cipherText, tag, encryptedKey;
            byte[] plainBytes = Encoding.UTF8.GetBytes(text);
            using (var aes = new AesManaged { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            {
                aes.Key = keys.Take(32).ToArray();
                aes.GenerateIV();
                iv = aes.IV;
                using (var encryptor = aes.CreateEncryptor())
                    cipherText = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            }
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                tag = hmac.ComputeHash(iv.Concat(cipherText).ToArray());
            using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
            {
                rsa.FromXmlString(publicKeyXml);
                encryptedKey = rsa.Encrypt(keys, true);
            }

            return new JavaScriptSerializer().Serialize(new Dictionary<string, string>
            {
                { "ek", Convert.ToBase64String(encryptedKey) },
                { "iv", Convert.ToBase64String(iv) },
                { "ct", Convert.ToBase64String(cipherText) },
                { "tag", Convert.ToBase64String(tag) }
            });
        }
    }
}
