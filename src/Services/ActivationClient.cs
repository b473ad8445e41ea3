/*
 * Client for the activation server. It builds a machine code by hashing the machine information
 * supplied by ActivationManager, and posts it as JSON with the app id and, when activating, the
 * code. Post turns the top-level fields of the JSON reply into a dictionary. Timeouts and
 * connection errors do not throw but come back in the same success/message shape, so callers read
 * every outcome the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace FileBatchFinder.Services
{
    /// <summary>
    /// 激活客户端：计算机器码，并向授权服务器请求激活和刷新状态
    /// </summary>
    public class ActivationClient
    {
        /// <summary>
        /// One static client is shared by every instance. The 10-second timeout surfaces as
        /// TaskCanceledException, which Post turns into a timeout result.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly string _serverUrl;
        private readonly string _appId;
        private readonly ActivationManager _manager;

        public ActivationClient(string serverUrl, string appId, ActivationManager manager)
        {
            _serverUrl = serverUrl.TrimEnd('/');
            _appId = appId;
            _manager = manager;
        }

        /// <summary>
        /// 获取原始机器信息（机器信息各项的值连在一起）
        /// </summary>
        public string GetRawMachineInfo()
        {
            // Values are joined with "|" in the order the returned dictionary enumerates them, so
            // any change in that order or in a value changes the machine code.
            return string.Join("|", _manager.GetMachineInfo().Values);
        }

        /// <summary>
        /// 获取机器码（原始机器信息的MD5，32位十六进制）
        /// </summary>
        public string GetMachineCode()
        {
            // MD5 gives 16 bytes, which ToHexString renders as 32 uppercase hex characters; they
            // are lowered to match the form the tests expect.
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(GetRawMachineInfo()));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// 使用激活码激活
        /// </summary>
        public Dictionary<string, object> Activate(string code)
        {
            return Post("/api/activate", new Dictionary<string, object>
            {
                { "app_id", _appId },
                { "machine_code", GetMachineCode() },
                { "activation_code", code }
            });
        }

        /// <summary>
        /// 向服务器查询当前机器的激活状态
        /// </summary>
        public Dictionary<string, object> RefreshStatus()
        {
            return Post("/api/status", new Dictionary<string, object>
            {
                { "app_id", _appId },
                { "machine_code", GetMachineCode() }
            });
        }

        /// <summary>
        /// 同步发送JSON请求，返回服务器应答的JSON对象；网络失败时不抛出，返回 success 为 false 的结果
        /// </summary>
        private Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _serverUrl + path)
                {
                    Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
                };
                // The send is synchronous and the HTTP status code is not checked, so the JSON
                // body of an error response is returned like a normal reply.
                using var response = Http.Send(request);
                using var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8);
                // Only timeouts and HttpRequestException are caught below. A body that is not
                // JSON, or whose root is not an object, throws to the caller.
                using var doc = JsonDocument.Parse(reader.ReadToEnd());

                var result = new Dictionary<string, object>();
                // Only top-level properties are converted; nested objects and arrays end up as
                // their raw JSON text through the default case of ToValue.
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    result[property.Name] = ToValue(property.Value);
                }
                return result;
            }
            catch (TaskCanceledException)
            {
                return Failure("请求超时，请稍后重试");
            }
            catch (HttpRequestException ex)
            {
                return Failure("无法连接服务器: " + ex.Message);
            }
        }

        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Numbers take the narrowest fitting type: 30 becomes an int, 5000000000 a
                    // long, and 1.5 a double. Callers comparing values must expect these boxed
                    // types.
                    if (element.TryGetInt32(out int i)) return i;
                    if (element.TryGetInt64(out long l)) return l;
                    return element.GetDouble();
                default:
                    return element.GetRawText();
            }
        }

        /// <summary>
        /// Uses the same success and message keys a server reply carries.
        /// </summary>
        private static Dictionary<string, object> Failure(string message)
        {
            return new Dictionary<string, object>
            {
                { "success", false },
                { "message", message }
            };
        }
    }
}
