/*
 * Keeps the app's activation and trial-usage state in one hidden config file, stored as Base64 of
 * XOR-masked JSON that wraps the real JSON together with its SHA-256 checksum. The constructor
 * picks the file path once by probing locations in turn for write access. Config reads and writes
 * go through LoadConfig and SaveConfig, which handle the whole dictionary, so each mutating method
 * reads the full file, changes a few keys and writes it all back. Activation records also carry a
 * fingerprint over selected fields, and LoadActivation rejects a record whose fingerprint does not
 * match before IsActivated, GetExpireTime, GetMachineCode or GetRemainingDays read it. Trial
 * counts and the last verification time share the same dictionary and are kept by ClearActivation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Linq;
using System.Text.RegularExpressions;

namespace FileBatchFinder.Services
{
    /// <summary>
    /// 激活管理器
    /// 使用多位置存储
    /// </summary>
    public class ActivationManager
    {
        private const string APP_NAME = "FileBatchFinder";
        /// <summary>
        /// Seeds the key stream in DeriveKey; changing it makes existing files fail to decode, and
        /// LoadConfig then returns an empty dictionary for them.
        /// </summary>
        private const uint KEY_SEED = 1513913885U;
        /// <summary>
        /// Appended to the input of both ComputeChecksum and ComputeFingerprint, so changing it
        /// invalidates every stored checksum and activation fingerprint.
        /// </summary>
        private const string CHECKSUM_KEY = "CHECKSUM_KEY_PLACEHOLDER";

        public string ConfigFile { get; private set; }

        /// <summary>
        /// Number of trial uses allowed before CanUseTrial refuses; compared against the stored
        /// trial_count.
        /// </summary>
        public int TrialLimit { get; set; } = 1;

        /// <summary>
        /// Threshold used by NeedsVerification against last_verification_time.
        /// </summary>
        public int VerificationIntervalHours { get; set; } = 24;

        public ActivationManager(string configFile = null)
        {
            // A null argument triggers the location probe; the path is fixed for the life of the
            // instance.
            ConfigFile = configFile ?? GetSecureConfigPath();
        }

        /// <summary>
        /// 获取安全的配置文件路径
        /// </summary>
        private string GetSecureConfigPath()
        {
            string filename = ".fbf_cfg";

            // 尝试多个位置
            string path = TryAppDataPath(filename);
            // Locations are tried in order: a folder under LOCALAPPDATA, the executing assembly's
            // directory, then the current directory; the first one that passes IsWritable wins.
            if (path != null) return path;

            path = TryFileDirPath(filename);
            if (path != null) return path;

            path = TryCwdPath(filename);
            if (path != null) return path;

            // Last resort, returned without a write test; the prefix keeps the name distinct
            // inside the shared temp folder.
            return GetTempPath(filename);
        }

        private string TryAppDataPath(string filename)
        {
            try
            {
                string appData = Environment.GetEnvironmentVariable("LOCALAPPDATA");
                // A missing or empty variable, or a missing folder, sends the probe on to the next
                // location.
                if (string.IsNullOrEmpty(appData) || !Directory.Exists(appData))
                    return null;

                string secureDir = Path.Combine(appData, APP_NAME);
                if (!Directory.Exists(secureDir))
                {
                    Directory.CreateDirectory(secureDir);
                    try
                    {
                        // Best effort: a failure to hide the folder is ignored, and it is only
                        // attempted when the folder is newly created.
                        File.SetAttributes(secureDir, FileAttributes.Hidden);
                    }
                    catch { }
                }

                string filepath = Path.Combine(secureDir, filename);
                if (IsWritable(filepath))
                    return filepath;
            }
            catch { }

            return null;
        }

        private string TryFileDirPath(string filename)
        {
            try
            {
                // Any exception here, as with the other probes, is swallowed and yields null so
                // the next location is tried.
                string exePath = Assembly.GetExecutingAssembly().Location;
                string dir = Path.GetDirectoryName(exePath);
                string filepath = Path.Combine(dir, filename);
                if (IsWritable(filepath))
                    return filepath;
            }
            catch { }

            return null;
        }

        private string TryCwdPath(string filename)
        {
            try
            {
                string filepath = Path.Combine(Directory.GetCurrentDirectory(), filename);
                if (IsWritable(filepath))
                    return filepath;
            }
            catch { }

            return null;
        }

        private string GetTempPath(string filename)
        {
            return Path.Combine(Path.GetTempPath(), "FileBatchFinder_" + filename);
        }

        private bool IsWritable(string filepath)
        {
            try
            {
                // IsWritable never creates directories, which is why TryAppDataPath creates its
                // folder before calling it.
                if (!Directory.Exists(Path.GetDirectoryName(filepath)))
                    return false;
                // Probes with a sibling file instead of the config file itself, so an existing
                // config is never overwritten by the test; the file is written and deleted at
                // once.
                string testFile = filepath + ".writetest";
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 派生加密密钥
        /// </summary>
        private byte[] DeriveKey(int length)
        {
            // A linear congruential generator started from the same seed on every call, so a given
            // length always yields the same bytes and a shorter key is a prefix of a longer one.
            uint seed = KEY_SEED;
            byte[] key = new byte[length];
            for (int i = 0; i < length; i++)
            {
                // The uint arithmetic wraps modulo 2^32 in C#'s default unchecked context; the
                // mask keeps the value to 32 bits explicitly.
                seed = ((seed * 1103515245U) + 12345U) & 0xFFFFFFFFU;
                // Each key byte is bits 16 to 23 of the current state.
                key[i] = (byte)((seed >> 16) & 0xFF);
            }
            return key;
        }

        /// <summary>
        /// XOR加密解密
        /// </summary>
        private byte[] XorEncryptDecrypt(byte[] data)
        {
            // The key is regenerated to the data's length, so no key byte repeats and applying
            // this method twice returns the original bytes; that is how DecodeConfig undoes
            // EncodeConfig.
            var key = DeriveKey(data.Length);
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ key[i]);
            }
            return result;
        }

        /// <summary>
        /// 计算数据的校验和
        /// </summary>
        private string ComputeChecksum(string data)
        {
            string fullData = data + CHECKSUM_KEY;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(fullData));
                // Produces 64 lowercase hex characters, the exact form DecodeConfig compares
                // against.
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// 加密数据
        /// </summary>
        private string EncodeConfig(Dictionary<string, object> data)
        {
            // SerializeToJson sorts keys, so the same dictionary always yields the same text and
            // therefore the same checksum.
            string json = SerializeToJson(data);
            string checksum = ComputeChecksum(json);
            // The inner JSON is stored as an escaped string value under _d, with its checksum
            // under _ck.
            var wrapped = new Dictionary<string, object>
            {
                { "_ck", checksum },
                { "_d", json }
            };
            string wrappedJson = SerializeToJson(wrapped);
            byte[] encrypted = XorEncryptDecrypt(Encoding.UTF8.GetBytes(wrappedJson));
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// 解密数据
        /// </summary>
        private Dictionary<string, object> DecodeConfig(string encoded)
        {
            try
            {
                // Non-Base64 text throws and is caught below, returning null so LoadConfig can try
                // its plain-JSON fallback.
                byte[] encrypted = Convert.FromBase64String(encoded);
                byte[] decrypted = XorEncryptDecrypt(encrypted);
                string json = Encoding.UTF8.GetString(decrypted);
                var wrapped = DeserializeToJson(json);

                string checksum = wrapped.ContainsKey("_ck") ? wrapped["_ck"]?.ToString() : null;
                string innerData = wrapped.ContainsKey("_d") ? wrapped["_d"]?.ToString() : null;

                // A wrapper missing either field counts as undecodable.
                if (string.IsNullOrEmpty(checksum) || string.IsNullOrEmpty(innerData))
                    return null;

                // The checksum is recomputed over the inner text exactly as stored; any change to
                // that text gives a mismatch and null.
                if (!string.Equals(ComputeChecksum(innerData), checksum, StringComparison.Ordinal))
                    return null;

                var result = DeserializeToJson(innerData);
                // An inner object with no keys is also reported as failure rather than as an empty
                // config.
                return (result != null && result.Count > 0) ? result : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 序列化为JSON格式
        /// </summary>
        private string SerializeToJson(Dictionary<string, object> data)
        {
            // Writes a flat object with keys ordered by the default string comparer. Only null,
            // bool, int and long are written bare; every other value, a double included, goes
            // through ToString and becomes a quoted string. For example, activated = true and
            // trial_count = 2 give {"activated":true,"trial_count":2}.
            var items = data.OrderBy(k => k.Key).Select(kv =>
            {
                string valueStr;
                if (kv.Value == null)
                    valueStr = "null";
                else if (kv.Value is bool b)
                    valueStr = b ? "true" : "false";
                else if (kv.Value is int || kv.Value is long)
                    valueStr = kv.Value.ToString();
                else
                    valueStr = $"\"{EscapeJsonString(kv.Value.ToString())}\"";
                return $"\"{EscapeJsonString(kv.Key)}\":{valueStr}";
            });

            return "{" + string.Join(",", items) + "}";
        }

        private string EscapeJsonString(string s)
        {
            // A null string becomes empty, so a null key would be written as an empty key.
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                // Only quote, backslash, newline, carriage return and tab are escaped; other
                // characters, control characters included, are written as they are.
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 从JSON字符串解析为字典
        /// </summary>
        private Dictionary<string, object> DeserializeToJson(string json)
        {
            // A minimal parser for the flat objects SerializeToJson produces; nested objects and
            // arrays are not handled.
            var result = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(json)) return result;

            json = json.Trim();
            // Removes one outer brace from each end, so the loop below sees only the key/value
            // pairs.
            if (json.StartsWith("{")) json = json.Substring(1);
            if (json.EndsWith("}")) json = json.Substring(0, json.Length - 1);
            json = json.Trim();
            if (string.IsNullOrEmpty(json)) return result;

            int i = 0;
            while (i < json.Length)
            {
                // Skips separators between pairs; commas are treated like whitespace.
                while (i < json.Length && (json[i] == ' ' || json[i] == ',' || json[i] == '\n' || json[i] == '\r' || json[i] == '\t'))
                    i++;

                // Anything other than an opening quote ends parsing, and the pairs read so far are
                // returned.
                if (i >= json.Length || json[i] != '"') break;
                i++;
                int keyStart = i;
                while (i < json.Length && json[i] != '"')
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // key.
                    if (json[i] == '\\') i++;
                    i++;
                }
                string key = json.Substring(keyStart, i - keyStart);
                key = UnescapeJsonString(key);
                // Steps past the closing quote of the key.
                i++;

                while (i < json.Length && json[i] != ':') i++;
                // Steps past the colon; only spaces are skipped after it, not newlines or tabs.
                i++;
                while (i < json.Length && json[i] == ' ') i++;

                object value;
                if (i < json.Length && json[i] == '"')
                {
                    // String values are scanned the same way as keys and unescaped afterwards.
                    i++;
                    int valStart = i;
                    while (i < json.Length && json[i] != '"')
                    {
                        if (json[i] == '\\') i++;
                        i++;
                    }
                    string valStr = json.Substring(valStart, i - valStart);
                    valStr = UnescapeJsonString(valStr);
                    value = valStr;
                    i++;
                }
                else if (i < json.Length && json[i] == 't')
                {
                    // Literals are not checked letter by letter: a leading t is taken as true and
                    // four characters are skipped, f skips five, n skips four.
                    value = true;
                    i += 4;
                }
                else if (i < json.Length && json[i] == 'f')
                {
                    value = false;
                    i += 5;
                }
                else if (i < json.Length && json[i] == 'n')
                {
                    value = null;
                    i += 4;
                }
                else if (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-'))
                {
                    // Digits, signs, dots and exponent marks are gathered; text that parses as a
                    // long becomes a long, and anything else, such as 1.5, stays a string.
                    int numStart = i;
                    while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '.' || json[i] == '-' || json[i] == 'e' || json[i] == 'E' || json[i] == '+'))
                        i++;
                    string numStr = json.Substring(numStart, i - numStart);
                    if (long.TryParse(numStr, out long lng))
                        value = lng;
                    else
                        value = numStr;
                }
                else
                {
                    // An unrecognised value token stops parsing and keeps the pairs already read.
                    break;
                }

                // A repeated key overwrites the earlier value, so the last one wins.
                result[key] = value;
            }

            return result;
        }

        private string UnescapeJsonString(string s)
        {
            if (s == null) return "";

            s = Regex.Replace(s, @"\\\\u([0-9a-fA-F]{4})", m =>
            {
                return ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString();
            });

            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A trailing lone backslash has no following character and is copied as it is.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char next = s[i + 1];
                    switch (next)
                    {
                        case '"': sb.Append('"'); i++; break;
                        case '\\': sb.Append('\\'); i++; break;
                        case 'n': sb.Append('\n'); i++; break;
                        case 'r': sb.Append('\r'); i++; break;
                        case 't': sb.Append('\t'); i++; break;
                        case '/': sb.Append('/'); i++; break;
                        case 'u':
                            if (i + 5 < s.Length)
                            {
                                string hex = s.Substring(i + 2, 4);
                                try
                                {
                                    int code = Convert.ToInt32(hex, 16);
                                    sb.Append((char)code);
                                    i += 5;
                                }
                                catch
                                {
                                    // Invalid hex keeps the backslash; the u and the digits are
                                    // then copied on later iterations.
                                    sb.Append(s[i]);
                                }
                            }
                            else
                            {
                                sb.Append(s[i]);
                            }
                            break;
                        // An unknown escape keeps the backslash, and the following character is
                        // copied on the next iteration.
                        default: sb.Append(s[i]); break;
                    }
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        public Dictionary<string, object> LoadConfig()
        {
            // Returns an empty dictionary rather than null in every failure case, so callers can
            // index it without a null check.
            if (!File.Exists(ConfigFile))
                return new Dictionary<string, object>();

            try
            {
                string encoded = File.ReadAllText(ConfigFile, Encoding.UTF8).Trim();
                if (string.IsNullOrEmpty(encoded))
                    return new Dictionary<string, object>();

                // Normal path: decode, verify the checksum, parse.
                var data = DecodeConfig(encoded);
                if (data != null)
                    return data;

                try
                {
                    // Fallback for a file that holds plain JSON; if it yields at least one key, it
                    // is saved again in encoded form so later loads take the decode path.
                    var plainData = DeserializeToJson(encoded);
                    if (plainData != null && plainData.Count > 0)
                    {
                        SaveConfig(plainData);
                        return plainData;
                    }
                }
                catch { }

                // Text that neither decodes nor parses to any key, such as a file whose checksum
                // fails, is read as an empty config.
                return new Dictionary<string, object>();
            }
            catch
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private bool SaveConfig(Dictionary<string, object> data)
        {
            try
            {
                string dir = Path.GetDirectoryName(ConfigFile);
                // Creates the directory for a path passed to the constructor, or for the unprobed
                // temp location.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string encoded = EncodeConfig(data);
                // Replaces the whole file with the encoded form of the full dictionary.
                File.WriteAllText(ConfigFile, encoded, Encoding.UTF8);

                try
                {
                    if (File.Exists(ConfigFile))
                    {
                        // Hiding is best effort; the save still reports success if it fails.
                        File.SetAttributes(ConfigFile, FileAttributes.Hidden);
                    }
                }
                catch { }
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 保存激活状态
        /// </summary>
        public bool SaveActivation(string expireTime, string machineCode, bool isPermanent = false, string expireTimeDisplay = null, string serverMachineCode = null)
        {
            try
            {
                // Merges into the existing config, so trial fields and last_verification_time
                // survive activation.
                var config = LoadConfig();
                config["activated"] = true;
                config["expire_time"] = expireTime;
                // The display value falls back to the raw expire time when none is given.
                config["expire_time_display"] = expireTimeDisplay ?? expireTime;
                config["is_permanent"] = isPermanent;
                config["machine_code"] = machineCode;
                // Set only when supplied, so a server code from an earlier activation is otherwise
                // kept.
                if (serverMachineCode != null)
                    config["server_machine_code"] = serverMachineCode;
                config["activated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                config["last_verification_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Seconds since 1970 measured from the local clock, DateTime.Now, not UTC.
                config["_ts"] = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                // Must run after every covered field, _ts included, has been set; otherwise
                // LoadActivation will reject the record.
                config["_fp"] = ComputeFingerprint(config);

                return SaveConfig(config);
            }
            catch
            {
                return false;
            }
        }

        private string ComputeFingerprint(Dictionary<string, object> config)
        {
            // Covers six fields in a fixed order; expire_time_display, server_machine_code and
            // last_verification_time are not covered and can change without breaking the
            // fingerprint. Missing and null fields both contribute an empty string. Each value's
            // ToString must read the same before saving and after reloading: true gives "True"
            // both when written and when parsed back as bool, and an int _ts would come back as a
            // long with the same text.
            string[] fields = new[]
            {
                config.ContainsKey("activated") ? config["activated"]?.ToString() ?? "" : "",
                config.ContainsKey("expire_time") ? config["expire_time"]?.ToString() ?? "" : "",
                config.ContainsKey("is_permanent") ? config["is_permanent"]?.ToString() ?? "" : "",
                config.ContainsKey("machine_code") ? config["machine_code"]?.ToString() ?? "" : "",
                config.ContainsKey("activated_at") ? config["activated_at"]?.ToString() ?? "" : "",
                config.ContainsKey("_ts") ? config["_ts"]?.ToString() ?? "" : ""
            };
            string data = string.Join("|", fields) + CHECKSUM_KEY;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data));
                // Keeps the first 32 of the 64 hex characters.
                return BitConverter.ToString(hash).Replace("-", "").ToLower().Substring(0, 32);
            }
        }

        private bool VerifyFingerprint(Dictionary<string, object> config)
        {
            // A record with no fingerprint always fails verification.
            if (!config.ContainsKey("_fp") || config["_fp"] == null)
                return false;
            string stored = config["_fp"].ToString();
            string expected = ComputeFingerprint(config);
            return string.Equals(stored, expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// 清除激活状态
        /// </summary>
        public bool ClearActivation()
        {
            try
            {
                var config = LoadConfig();
                // Keeps only the trial count, its update time and the last verification time, and
                // drops every activation field, the fingerprint included; a missing trial count
                // defaults to 0.
                object trialCount = config.ContainsKey("trial_count") ? config["trial_count"] : 0;
                object trialUpdatedAt = config.ContainsKey("trial_updated_at") ? config["trial_updated_at"] : null;
                object lastVerificationTime = config.ContainsKey("last_verification_time") ? config["last_verification_time"] : null;

                var data = new Dictionary<string, object>
                {
                    { "trial_count", trialCount },
                    { "trial_updated_at", trialUpdatedAt },
                    { "last_verification_time", lastVerificationTime }
                };

                return SaveConfig(data);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取激活状态
        /// </summary>
        public Dictionary<string, object> LoadActivation()
        {
            var config = LoadConfig();
            // Needs a truthy activated flag and a matching fingerprint; a mismatch is reported as
            // null, the same as no activation.
            if (config.ContainsKey("activated") && IsBoolValue(config["activated"], true))
            {
                if (!VerifyFingerprint(config))
                    return null;
                return config;
            }
            return null;
        }

        private bool IsBoolValue(object val, bool expected)
        {
            // Accepted truthy forms are true, non-zero int or long, and the strings "true" or "1";
            // any other type never matches, even when expected is false.
            if (val is bool b) return b == expected;
            if (val is int i) return (i != 0) == expected;
            if (val is long l) return (l != 0) == expected;
            if (val is string s) return (s == "true" || s == "1") == expected;
            return false;
        }

        /// <summary>
        /// 检查是否已激活
        /// </summary>
        public bool IsActivated()
        {
            var activation = LoadActivation();
            if (activation == null) return false;

            string expireTime = activation.ContainsKey("expire_time") ? UnescapeUnicode(activation["expire_time"]?.ToString()) : null;
            if (!string.IsNullOrEmpty(expireTime))
            {
                // The Contains checks also cover the exact Chinese matches, so any expire time
                // containing the permanent marker counts as permanent here.
                string expireTimeLower = expireTime.ToLower();
                // 检查永久标记 - 永久有效激活码
                if (expireTimeLower == "永久" || expireTimeLower == "永久有效" || expireTimeLower == "永久激活" ||
                    expireTimeLower == "lifetime" || expireTimeLower == "permanent" ||
                    expireTimeLower == "\\u6c38\\u4e45\\u6709\\u6548" || // "永久有效" 中文转义
                    expireTimeLower.Contains("永久") || expireTimeLower.Contains("永久有效"))
                {
                    return true;
                }
                // 检查特殊格式的永久标记
                if (expireTime.StartsWith("9999") || expireTime.StartsWith("2099"))
                    return true;
                try
                {
                    // Needs the exact format; a parse failure is swallowed and decided by the
                    // activated flag below. A date more than ten years ahead counts as permanent,
                    // and a past date returns false.
                    DateTime expire = DateTime.ParseExact(expireTime, "yyyy-MM-dd HH:mm:ss", null);
                    // 额外检查：如果过期时间是9999年或2099年，视为永久
                    if (expire > DateTime.Now.AddYears(10))
                        return true;
                    if (DateTime.Now > expire)
                        return false;
                }
                catch { }
            }

            // LoadActivation only returns records whose activated flag passed IsBoolValue, so this
            // check returns true whenever it is reached.
            if (activation.ContainsKey("activated"))
                return IsBoolValue(activation["activated"], true);

            return false;
        }

        /// <summary>
        /// 获取过期时间
        /// </summary>
        public string GetExpireTime()
        {
            var config = LoadActivation();
            // The display form is preferred; an empty one falls back to the decoded expire_time.
            if (config != null && config.ContainsKey("expire_time_display"))
            {
                string val = config["expire_time_display"]?.ToString();
                if (!string.IsNullOrEmpty(val))
                    return UnescapeUnicode(val);
            }
            return config != null ? UnescapeUnicode(config.ContainsKey("expire_time") ? config["expire_time"]?.ToString() : null) : null;
        }

        private string UnescapeUnicode(string s)
        {
            // Strings without a backslash-u sequence are returned unchanged, without running the
            // regex.
            if (string.IsNullOrEmpty(s) || !s.Contains("\\u")) return s;

            try
            {
                // Unlike UnescapeJsonString, this pattern matches a single backslash before u.
                return Regex.Replace(s, @"\\u([0-9a-fA-F]{4})", m =>
                {
                    return ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString();
                });
            }
            catch
            {
                return s;
            }
        }

        /// <summary>
        /// 获取机器码
        /// </summary>
        public string GetMachineCode()
        {
            var config = LoadActivation();
            if (config != null)
            {
                // A server-supplied code takes precedence over the locally recorded one.
                if (config.ContainsKey("server_machine_code") && config["server_machine_code"] != null)
                {
                    return config["server_machine_code"].ToString();
                }
                if (config.ContainsKey("machine_code"))
                {
                    return config["machine_code"]?.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// 获取剩余激活天数
        /// </summary>
        public int GetRemainingDays()
        {
            var activation = LoadActivation();
            if (activation == null) return 0;

            // The value is not unescaped here and only exact markers are recognised, so text that
            // IsActivated accepts through its substring check reaches ParseExact, fails and gives
            // 0.
            string expireTime = activation.ContainsKey("expire_time") ? activation["expire_time"]?.ToString() : null;
            if (string.IsNullOrEmpty(expireTime)) return 0;

            string expireTimeLower = expireTime.ToLower();
            // 检查永久标记
            if (expireTimeLower == "永久" || expireTimeLower == "永久有效" || expireTimeLower == "永久激活" ||
                expireTimeLower == "lifetime" || expireTimeLower == "permanent")
            {
                // 99999 stands for a permanent activation, the same number GetRemainingTrials uses
                // for an activated app.
                return 99999;
            }
            // 检查特殊格式的永久标记
            if (expireTime.StartsWith("9999") || expireTime.StartsWith("2099"))
                return 99999;

            try
            {
                DateTime expire = DateTime.ParseExact(expireTime, "yyyy-MM-dd HH:mm:ss", null);
                // 额外检查：如果过期时间是9999年或2099年，视为永久
                if (expire > DateTime.Now.AddYears(10))
                    return 99999;
                // Truncates toward zero: 1.9 days left gives 1, and a past date gives a negative
                // value that is clamped to 0.
                int days = (int)(expire - DateTime.Now).TotalDays;
                return Math.Max(0, days);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// 获取试用次数
        /// </summary>
        public int GetTrialCount()
        {
            var config = LoadConfig();
            if (config.ContainsKey("trial_count") && config["trial_count"] != null)
            {
                // Values loaded from the file come back as long; the string parse covers a count
                // stored as text.
                if (config["trial_count"] is int i) return i;
                if (config["trial_count"] is long l) return (int)l;
                if (int.TryParse(config["trial_count"].ToString(), out int parsed)) return parsed;
            }
            return 0;
        }

        /// <summary>
        /// 增加试用次数
        /// </summary>
        public bool IncrementTrialCount(int count = 1)
        {
            var config = LoadConfig();
            // GetTrialCount reads the file a second time; the new value is written into the
            // dictionary loaded on the line above.
            int current = GetTrialCount();
            // count is not checked, so a negative argument lowers the stored count.
            config["trial_count"] = current + count;
            config["trial_updated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return SaveConfig(config);
        }

        /// <summary>
        /// 获取剩余试用次数
        /// </summary>
        public int GetRemainingTrials()
        {
            // An activated app reports 99999 instead of a real count.
            if (IsActivated())
                return 99999;
            int used = GetTrialCount();
            // With TrialLimit 1 and 0 used this gives 1; with 3 used it gives -2, clamped to 0.
            int remaining = TrialLimit - used;
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// 检查是否可以继续使用
        /// </summary>
        public Tuple<bool, string> CanUseTrial()
        {
            if (IsActivated())
                return Tuple.Create(true, "已激活，可无限制使用");

            int remaining = GetRemainingTrials();
            int used = GetTrialCount();

            // With the default limit of 1, the first use is allowed and the next check after
            // IncrementTrialCount is refused.
            if (remaining > 0)
                return Tuple.Create(true, $"未激活，已修改 {used} 个文件，还可修改 {remaining} 个文件");
            else
                return Tuple.Create(false, $"已修改 {used} 个文件（达到{TrialLimit}个文件限制），请激活软件以继续使用");
        }

        /// <summary>
        /// 重置试用次数
        /// </summary>
        public bool ResetTrialCount()
        {
            var config = LoadConfig();
            config["trial_count"] = 0;
            config["trial_updated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return SaveConfig(config);
        }

        /// <summary>
        /// 更新最后验证时间（用于防时间回溯）
        /// </summary>
        public bool UpdateVerificationTime()
        {
            var config = LoadConfig();
            config["last_verification_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // If activated, update the fingerprint with new verification time
            if (config.ContainsKey("activated") && IsBoolValue(config["activated"], true))
            {
                config["_ts"] = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                config["_fp"] = ComputeFingerprint(config);
            }

            return SaveConfig(config);
        }

        /// <summary>
        /// 获取上次验证时间
        /// </summary>
        public string GetLastVerificationTime()
        {
            var config = LoadConfig();
            if (config.ContainsKey("last_verification_time"))
                return config["last_verification_time"]?.ToString();
            return null;
        }

        /// <summary>
        /// 是否需要重新验证（基于时间）
        /// </summary>
        public bool NeedsVerification()
        {
            string lastVerification = GetLastVerificationTime();
            // A missing timestamp always asks for verification.
            if (string.IsNullOrEmpty(lastVerification))
                return true;

            try
            {
                // With a 24-hour interval, a check done 30 hours earlier gives true; an
                // unparseable stamp gives true, and a stamp in the future gives negative hours and
                // false.
                DateTime lastTime = DateTime.ParseExact(lastVerification, "yyyy-MM-dd HH:mm:ss", null);
                TimeSpan elapsed = DateTime.Now - lastTime;
                return elapsed.TotalHours >= VerificationIntervalHours;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// 获取机器信息
        /// </summary>
        public Dictionary<string, string> GetMachineInfo()
        {
            // Collected fresh on each call and never written to the config.
            var info = new Dictionary<string, string>();

            try
            {
                info["hostname"] = Environment.MachineName;
                info["username"] = System.Environment.UserName;
                info["platform"] = Environment.OSVersion.Platform.ToString();
                info["machine"] = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                // 获取MAC地址用于设备标识
                var adapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && 
                                       n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

                if (adapter != null)
                {
                    var addr = adapter.GetPhysicalAddress();
                    // Formats the physical address as lowercase two-digit hex bytes joined by
                    // colons.
                    info["mac"] = string.Join(":", addr.GetAddressBytes().Select(b => b.ToString("x2")));
                }
            }
            catch (Exception ex)
            {
                // Entries gathered before the exception are kept, and the message is added under
                // an error key.
                info["error"] = ex.Message;
            }

            return info;
        }
    }
}
