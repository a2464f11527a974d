using NLog;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace OmnichannelSync
{
    public static class OmnichannelApiClient
    {
        // The host's appSettings may hold these as OmnichannelSync.SecretKey, OmnichannelSync.AesKey
        // and OmnichannelSync.AesIv, so that a deployment keeps them out of the binary; the values
        // below are the defaults.
        private const string SecretKey = "YOUR_SHARED_SECRET";
        private const string AesKey = "YOUR_AES_KEY";
        private const string AesIv = "YOUR_AES_IV";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static string _cachedEncryptedToken = null;
        private static readonly object _lock = new object();

        public const string HeaderName = "X-Omnichannel-Key";

        /// <summary>
        /// This single instance is shared by all calls, so the 30-second timeout applies to every
        /// request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Exposes the underlying HttpClient instance with a centralized connection pool
        /// </summary>
        public static HttpClient Client => _httpClient;

        /// <summary>
        /// Generates or returns the cached encrypted AES token of the static secret
        /// </summary>
        public static string GetEncryptedToken()
        {
            // Lock-free fast path once the token is cached. Reading a reference is atomic, so a
            // caller sees either null or a complete string.
            if (_cachedEncryptedToken != null) return _cachedEncryptedToken;
            
            lock (_lock)
            {
                // Check again under the lock so that only one thread computes the token when
                // several arrive while it is still null.
                if (_cachedEncryptedToken != null) return _cachedEncryptedToken;
                try
                {
                    var settings = System.Configuration.ConfigurationManager.AppSettings;
                    _cachedEncryptedToken = AesEncrypt(settings["OmnichannelSync.SecretKey"] ?? SecretKey, settings["OmnichannelSync.AesKey"] ?? AesKey, settings["OmnichannelSync.AesIv"] ?? AesIv);
                }
                catch (Exception ex)
                {
                    // On failure the cache stays null, so the next call retries the encryption
                    // instead of caching the failure.
                    _logger.Error(ex, "Failed to compute AES encrypted token in OmnichannelApiClient");
                }
                return _cachedEncryptedToken;
            }
        }

        /// <summary>
        /// Constructs an HttpRequestMessage prepopulated with the OMNICHANNEL authentication header
        /// </summary>
        public static HttpRequestMessage CreateRequest(HttpMethod method, string url, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, url);
            string authKey = GetEncryptedToken();
            // If encryption failed the token is null, and the request is sent without the header
            // rather than throwing.
            if (!string.IsNullOrEmpty(authKey))
            {
                request.Headers.Add(HeaderName, authKey);
            }
            if (content != null)
            {
                request.Content = content;
            }
            return request;
        }

        /// <summary>
        /// Sends an authenticated HTTP request using the shared HttpClient connection pool
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content = null)
        {
            // Disposing the request also disposes its content. The await stays inside the using so
            // neither is disposed before the send completes.
            using (var request = CreateRequest(method, url, content))
            {
                return await _httpClient.SendAsync(request);
            }
        }

        /// <summary>
        /// Sends an authenticated POST request with JSON payload using the shared HttpClient connection pool
        /// </summary>
        public static async Task<HttpResponseMessage> PostJsonAsync(string url, string json)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            return await SendAsync(HttpMethod.Post, url, content);
        }

        /// <summary>
        /// Sends an authenticated GET request using the shared HttpClient connection pool
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(string url)
        {
            return await SendAsync(HttpMethod.Get, url);
        }

        /// <summary>
        /// Local AES encryption helper
        /// </summary>
        private static string AesEncrypt(string plainText, string keyStr, string ivStr)
        {
            // The key is fixed to 32 bytes for AES-256 and the IV to 16 bytes for the 128-bit
            // block, whatever the string lengths are.
            byte[] key = PadOrTrunc(Encoding.UTF8.GetBytes(keyStr), 32);
            byte[] iv = PadOrTrunc(Encoding.UTF8.GetBytes(ivStr), 16);
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The writer and crypto stream must close before ms.ToArray(), because closing
                    // writes the final PKCS7-padded block.
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (StreamWriter writer = new StreamWriter(cs, Encoding.UTF8))
                    {
                        writer.Write(plainText);
                    }
                    // CBC with PKCS7 output is always a multiple of 16 bytes. For example, 18
                    // plaintext bytes become 32 cipher bytes, which become 44 Base64 characters.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Shorter input is right-padded with zero bytes and longer input is cut off. A 12-byte key
        /// gets 20 zero bytes appended.
        /// </summary>
        private static byte[] PadOrTrunc(byte[] src, int len)
        {
            byte[] dest = new byte[len];
            Buffer.BlockCopy(src, 0, dest, 0, Math.Min(src.Length, len));
            return dest;
        }
    }
}
