using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Galvira.Util;
using Quatetec.Helper;
using Xunit;

namespace Security.Tests
{
    /// <summary>The JSON and web helpers under the cloud jobs.</summary>
    public class JsonAndWebRulesTests : DeviceTest
    {
        [Fact]
        public void AJsonArrayMadeEmptyAndAMissingMemberReadAsNothing()
        {
            JsonValue array = new JsonValue(JsonType.Array);
            Assert.Empty(array.ValueAsArray);
            Assert.Null(array[0]);
            Assert.Equal("[  ]", array.ToString());

            JsonValue file = JsonValue.Parse("{ \"name\": \"Private.spm\" }");
            Assert.Null(file["size"]);
        }

        [Fact]
        public void JsonTextWrittenInAnyLocaleReadsBackTheSame()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                JsonValue value = new JsonValue(JsonType.Object);
                value["Anna \"A\""] = new JsonValue(JsonType.String, "C:\\Keys\n\"Private\"");
                value["size"] = new JsonValue(JsonType.Number, 1.5);

                JsonValue read = JsonValue.Parse(value.ToString());
                Assert.Equal("C:\\Keys\n\"Private\"", read["Anna \"A\""].ValueAsString);
                Assert.Equal(1.5, read["size"].ValueAsNumber);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AQueryValueKeepsItsEqualsSigns()
        {
            string url = "https://localhost/oauth2redirect#access_token=YWJj%2Bw==&token_type=bearer";
            Assert.Equal("YWJj+w==", WebHelper.ParseQueryStringDictionary(url.Substring(url.IndexOf('#') + 1))["access_token"]);
            Assert.Equal("YWJj+w==", WebHelper.ParseQueryString("?access_token=YWJj%2Bw==")["access_token"]);
        }

        /// <summary>
        /// A server that keeps the connection open when the request asks for keep-alive; the text
        /// is sent in one piece, so the client's 2048-byte reads cut its three-byte characters.
        /// </summary>
        [Fact]
        public void ADownloadEndsWithTheWholeTextFromAServerThatHonoursKeepAlive()
        {
            Start();
            string text = new string('\u20AC', 2000);
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using X509Store roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            roots.Open(OpenFlags.ReadWrite);
            roots.Add(certificate);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread server = new Thread(() =>
            {
                try
                {
                    using TcpClient client = listener.AcceptTcpClient();
                    client.ReceiveTimeout = 15000;
                    using SslStream stream = new SslStream(client.GetStream());
                    stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string line, headers = "";
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        headers += line + "\n";
                    byte[] body = Encoding.UTF8.GetBytes(text);
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + body.Length + "\r\n\r\n"));
                    stream.Write(body);
                    // Kept open for the next request until the client closes.
                    if (headers.Contains("Connection: keep-alive", StringComparison.OrdinalIgnoreCase))
                        reader.ReadLine();
                }
                catch (Exception) { }
            }) { IsBackground = true };
            server.Start();
            try
            {
                Assert.Equal(text, WebHelper.DownloadString("https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/keychains"));
            }
            finally
            {
                listener.Stop();
                server.Join();
                roots.Remove(certificate);
            }
        }
    }
}
