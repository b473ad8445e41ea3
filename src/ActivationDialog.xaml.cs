/*
 * Drives a WPF activation window that shows this machine's code, lets the user copy it, submits an
 * activation code and refreshes the activation state. Each button handler calls the server through
 * _client and reads or writes local activation data through _manager, which the client also
 * receives when it is built. Server replies arrive as string-keyed dictionaries whose flags may be
 * bools, numbers or strings. IsApiResultSuccess and IsBoolValue normalize those flags, and
 * GetExpireDisplayFromResult and FormatExpireTime turn expiry fields into display text. Outcomes
 * appear in a colored status strip set by SetStatus and in small modal dialogs built in code.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using FileBatchFinder.Services;

namespace FileBatchFinder
{
    public partial class ActivationDialog : Window
    {
        /// <summary>
        /// Server address and application id handed to the ActivationClient built in the
        /// constructor.
        /// </summary>
        internal const string ServerUrl = "https://activation.example";
        internal const string AppId = "YOUR_APP_ID";

        private readonly ActivationClient _client;
        private readonly ActivationManager _manager;
        /// <summary>
        /// Optional owner hook. It runs after a successful activation, and after a refresh that
        /// ends valid, revoked or locally valid. It does not run when a refresh finds the software
        /// not activated.
        /// </summary>
        private readonly Action _onSuccessCallback;

        public ActivationDialog(Window owner, Action onSuccessCallback = null)
        {
            // Must run before DisplayMachineCode, which writes to the named controls that
            // InitializeComponent creates.
            InitializeComponent();
            Owner = owner;
            _onSuccessCallback = onSuccessCallback;

            _manager = new ActivationManager(null);
            // The client gets the same manager instance the dialog uses, so both read and write
            // through one ActivationManager.
            _client = new ActivationClient(ServerUrl, AppId, _manager);

            DisplayMachineCode();
        }

        /// <summary>
        /// Fills the machine-code box. The tooltip carries the raw machine info next to the code so
        /// both can be inspected. Any exception is caught here so the dialog still opens.
        /// </summary>
        private void DisplayMachineCode()
        {
            try
            {
                string machineCode = _client.GetMachineCode();
                string rawInfo = _client.GetRawMachineInfo();

                MachineCodeText.Text = machineCode;
                MachineCodeText.ToolTip = $"原始信息: {rawInfo}\nMD5机器码: {machineCode}";
            }
            catch (Exception ex)
            {
                // The error text goes into the same box the copy button reads, so copying after a
                // failure copies this message.
                MachineCodeText.Text = "获取机器码失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies whatever the machine-code box currently shows. Clipboard.SetText can throw when
        /// the clipboard is busy, which the catch reports in the status strip.
        /// </summary>
        private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(MachineCodeText.Text);
                CopyMachineCodeBtn.Content = "已复制!";
                SetStatus("机器码已复制到剪贴板", "success");

                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2)
                };
                // One-shot reset: the tick handler stops its own timer, so the button label goes
                // back to its default two seconds after the click, once.
                timer.Tick += (s, args) =>
                {
                    CopyMachineCodeBtn.Content = "复制机器码";
                    timer.Stop();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                SetStatus("复制失败: " + ex.Message, "danger");
            }
        }

        /// <summary>
        /// Activation flow: validate input, refresh, optionally confirm overwriting an existing
        /// activation, call Activate, then save locally on success. The button stays disabled
        /// during the blocking calls, and every exit path re-enables it.
        /// </summary>
        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            string code = ActivationCodeInput.Text.Trim();
            if (string.IsNullOrEmpty(code))
            {
                ShowWarningDialog("提示", "请输入激活码！");
                return;
            }

            SetStatus("正在验证激活状态...", "warning");
            ActivateBtn.IsEnabled = false;

            try
            {
                // The returned dictionary is discarded here. Only the manager's state, read next,
                // decides whether the user is asked to confirm.
                _client.RefreshStatus();

                if (_manager.IsActivated())
                {
                    var localActivation = _manager.LoadActivation();
                    if (localActivation != null)
                    {
                        bool isLocalPermanent = localActivation.ContainsKey("is_permanent") && IsBoolValue(localActivation, "is_permanent");
                        // A missing key yields the literal unknown marker, and a null value yields
                        // null. The null case is filtered by the IsNullOrEmpty test below, but the
                        // unknown marker still triggers a confirmation.
                        string localExpireTime = localActivation.ContainsKey("expire_time_display")
                            ? localActivation["expire_time_display"]?.ToString()
                            : "未知";

                        if (isLocalPermanent)
                        {
                            string msg = $"您当前已永久激活（{localExpireTime}）。\n\n" +
                                        "您确定要激活新的激活码吗？\n\n" +
                                        "提示: 激活新激活码可能会覆盖当前的永久激活状态。";
                            if (!ShowConfirmDialog("已永久激活", msg))
                            {
                                ActivateBtn.IsEnabled = true;
                                return;
                            }
                        }
                        else if (!string.IsNullOrEmpty(localExpireTime) && localExpireTime != "永久有效")
                        {
                            string msg = $"您当前已激活（{localExpireTime}）。\n\n您确定要激活新的激活码吗？";
                            if (!ShowConfirmDialog("已激活", msg))
                            {
                                ActivateBtn.IsEnabled = true;
                                return;
                            }
                        }
                    }
                }

                SetStatus("正在激活，请稍候...", "warning");
                // Activate may return a dictionary reporting failure or throw. Failures go to the
                // else branch below and exceptions to the catch block.
                var result = _client.Activate(code);

                if (IsApiResultSuccess(result))
                {
                    string message = result.ContainsKey("message") ? result["message"]?.ToString() ?? "" : "";
                    // A code counts as already used when the reply sets already_activated or its
                    // message contains either of the two Chinese phrases. In that case nothing is
                    // saved and the dialog stays open.
                    if ((result.ContainsKey("already_activated") && IsBoolValue(result, "already_activated")) ||
                        message.Contains("已激活") || message.Contains("已使用"))
                    {
                        string expireDisplay = GetExpireDisplayFromResult(result);
                        SetStatus($"该激活码已被使用，有效期: {expireDisplay}", "primary");
                        ShowInfoDialog("提示", $"该激活码已被使用！\n\n有效期: {expireDisplay}");
                        ActivateBtn.IsEnabled = true;
                        return;
                    }

                    string expireTimeDisplay = GetExpireDisplayFromResult(result);
                    bool isPermanent = result.ContainsKey("is_permanent") && IsBoolValue(result, "is_permanent");
                    string expireTimeStr = result.ContainsKey("expire_time") ? result["expire_time"]?.ToString() ?? "" : "";
                    string machineCode = _manager.GetMachineCode();
                    // Both the locally computed machine code and the server's machine_code, null
                    // when absent, are handed to SaveActivation.
                    string savedMachineCode = result.ContainsKey("machine_code") ? result["machine_code"]?.ToString() : null;

                    // Local save happens before the success message and callback, so the callback
                    // sees the new activation.
                    _manager.SaveActivation(expireTimeStr, machineCode, isPermanent, expireTimeDisplay, savedMachineCode);

                    SetStatus($"激活成功！有效期: {expireTimeDisplay}", "success");
                    ShowInfoDialog("激活成功", $"恭喜！软件激活成功！\n\n有效期: {expireTimeDisplay}");
                    _onSuccessCallback?.Invoke();
                    // Setting DialogResult closes the window, and the caller's ShowDialog returns
                    // true.
                    DialogResult = true;
                }
                else
                {
                    string msg = result.ContainsKey("message") ? result["message"]?.ToString() ?? "激活失败" : "激活失败";
                    SetStatus("激活失败: " + msg, "danger");
                    ShowWarningDialog("激活失败", msg);
                }
            }
            catch (Exception ex)
            {
                SetStatus("激活异常: " + ex.Message, "danger");
                ShowWarningDialog("激活失败", ex.Message);
            }

            // Reached after success, failure and exceptions alike. The confirm-cancel and
            // already-used paths re-enable the button themselves because they return early.
            ActivateBtn.IsEnabled = true;
        }

        /// <summary>
        /// Asks the server for the current state and picks one of four outcomes, checked in order:
        /// revoked, valid online, locally activated with the server unreachable, and not activated.
        /// An exception while refreshing falls back to the local state the same way.
        /// </summary>
        private void RefreshStatus_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("正在刷新激活状态...", "warning");
            RefreshBtn.IsEnabled = false;

            try
            {
                var result = _client.RefreshStatus();
                // A reply counts as valid if the generic success test passes or a separate valid
                // flag is set.
                bool isValid = IsApiResultSuccess(result) || (result.ContainsKey("valid") && IsBoolValue(result, "valid"));

                // Revocation is checked before validity, so a revoked flag wins even when the
                // reply also reports success. The local activation is then cleared.
                if (result.ContainsKey("revoked") && IsBoolValue(result, "revoked"))
                {
                    _manager.ClearActivation();
                    SetStatus("激活已被注销，请重新激活", "danger");
                    _onSuccessCallback?.Invoke();
                    RefreshBtn.IsEnabled = true;
                    return;
                }

                // Any message containing "error", in any case, overrides validity. Example:
                // success true with message "Network Error" is handled by the local-fallback
                // branch instead.
                bool isConnectionError = result.ContainsKey("message") &&
                    result["message"] != null &&
                    result["message"].ToString().ToLower().Contains("error");

                if (isValid && !isConnectionError)
                {
                    string expireTime = result.ContainsKey("expire_time_display") ? result["expire_time_display"]?.ToString() ?? "未知" : "未知";
                    bool isPermanent = result.ContainsKey("is_permanent") && IsBoolValue(result, "is_permanent");
                    int remainingDays = 0;
                    // Only a boxed int is read. A long or string remaining_days leaves 0, and the
                    // "days left" suffix is then omitted.
                    if (result.ContainsKey("remaining_days") && result["remaining_days"] is int days)
                        remainingDays = days;

                    string statusMsg;
                    if (isPermanent)
                    {
                        statusMsg = "永久有效";
                    }
                    else
                    {
                        statusMsg = FormatExpireTime(expireTime);
                        if (remainingDays > 0)
                        {
                            statusMsg += $" | 剩余 {remainingDays} 天";
                        }
                    }

                    SetStatus($"激活状态有效 | 有效期: {statusMsg}", "success");
                    // Only a confirmed online check updates the verification time. The offline
                    // fallbacks below leave it untouched.
                    _manager.UpdateVerificationTime();
                    _onSuccessCallback?.Invoke();
                }
                else if (_manager.IsActivated())
                {
                    string localExpire = _manager.GetExpireTime();
                    string localExpireDisplay = !string.IsNullOrEmpty(localExpire) ? FormatExpireTime(localExpire) : "未知";
                    string errMsg = result.ContainsKey("message") ? result["message"]?.ToString() ?? "" : "";

                    string msg;
                    // Maps the server message to a short reason. Any message containing the
                    // "connect" word matches the first test, a timeout word the second, and
                    // otherwise the raw message is shown, or a default reason when it is empty.
                    if (errMsg.Contains("无法连接") || errMsg.Contains("连接"))
                        msg = "服务器暂时无法连接";
                    else if (errMsg.Contains("超时"))
                        msg = "连接超时";
                    else
                        msg = !string.IsNullOrEmpty(errMsg) ? errMsg : "服务器暂时无法连接";

                    SetStatus($"本地激活有效 | 有效期: {localExpireDisplay} | {msg}（软件仍可正常使用）", "success");
                    _onSuccessCallback?.Invoke();
                }
                else
                {
                    SetStatus("未激活 | 请先激活软件", "danger");
                }
            }
            catch (Exception ex)
            {
                // A thrown refresh is treated like an unreachable server: a locally activated copy
                // still reports success and fires the callback.
                if (_manager.IsActivated())
                {
                    string localExpire = _manager.GetExpireTime();
                    string localExpireDisplay = !string.IsNullOrEmpty(localExpire) ? FormatExpireTime(localExpire) : "未知";
                    SetStatus($"本地激活有效 | 有效期: {localExpireDisplay} | 网络异常（软件仍可正常使用）", "success");
                    _onSuccessCallback?.Invoke();
                }
                else
                {
                    SetStatus("刷新失败: " + ex.Message, "danger");
                }
            }

            RefreshBtn.IsEnabled = true;
        }

        /// <summary>
        /// Decides success from whichever indicator the reply carries, in a fixed order: success,
        /// then code, then status. A non-null success that is a bool, int, long or string returns
        /// at once. A code of 0 or 200 returns true, and any other code falls through to status.
        /// Null or missing everything gives false.
        /// </summary>
        internal static bool IsApiResultSuccess(Dictionary<string, object> result)
        {
            if (result == null) return false;

            if (result.ContainsKey("success") && result["success"] != null)
            {
                object val = result["success"];
                if (val is bool) return (bool)val;
                if (val is int) return (int)val != 0;
                if (val is long) return (long)val != 0;
                // Case-insensitive here, so "TRUE" and "True" count. "1" is also accepted.
                if (val is string s) return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
            }

            if (result.ContainsKey("code") && result["code"] != null)
            {
                object val = result["code"];
                int code = 0;
                if (val is int i) code = i;
                else if (val is long l) code = (int)l;
                else if (val is string str && int.TryParse(str, out int parsed)) code = parsed;

                // Example: code 200 or "0" returns true. Code 404 does not return false here; it
                // falls through to the status check.
                if (code == 0 || code == 200) return true;
            }

            if (result.ContainsKey("status") && result["status"] != null)
            {
                object val = result["status"];
                if (val is bool) return (bool)val;
                if (val is string s) return s.Equals("ok", StringComparison.OrdinalIgnoreCase) ||
                                               s.Equals("success", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Reads a loosely typed flag. A missing key, null, zero or an unknown type gives false.
        /// Strings match only exactly "true" or "1", so "True" is false, unlike the success test
        /// above.
        /// </summary>
        internal static bool IsBoolValue(Dictionary<string, object> dict, string key)
        {
            if (!dict.ContainsKey(key) || dict[key] == null) return false;
            object val = dict[key];
            if (val is bool) return (bool)val;
            if (val is int) return (int)val != 0;
            if (val is long) return (long)val != 0;
            if (val is string s) return s == "true" || s == "1";
            return false;
        }

        /// <summary>
        /// Sets the status text and applies one of four named palettes: success, danger, warning or
        /// primary. Any other type string gets the default palette. New brushes are created on
        /// every call.
        /// </summary>
        private void SetStatus(string message, string type)
        {
            StatusText.Text = message;

            switch (type)
            {
                case "success":
                    StatusBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F0FDF4"));
                    StatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#BBF7D0"));
                    StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#16A34A"));
                    break;
                case "danger":
                    StatusBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FEF2F2"));
                    StatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FECACA"));
                    StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF4444"));
                    break;
                case "warning":
                    StatusBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFBEB"));
                    StatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FDE68A"));
                    StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D97706"));
                    break;
                case "primary":
                    StatusBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EFF6FF"));
                    StatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#BFDBFE"));
                    StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2563EB"));
                    break;
                default:
                    StatusBorder.Background = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1F5F9"));
                    StatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E2E8F0"));
                    StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#64748B"));
                    break;
            }
        }

        /// <summary>
        /// Normalizes an expiry string for display. Permanent keywords and 9999 or 2099 prefixes
        /// become the permanent text. Other input is returned as given, except dates more than ten
        /// years ahead.
        /// </summary>
        private string FormatExpireTime(string expireTime)
        {
            if (string.IsNullOrEmpty(expireTime))
                return "未知";

            // Lower-casing only affects the English keywords. The Chinese keywords compare the
            // same either way, and the year-prefix tests use the original string.
            string expireTimeLower = expireTime.ToLower();
            if (expireTimeLower == "永久" || expireTimeLower == "永久有效" ||
                expireTimeLower == "永久激活" || expireTimeLower == "lifetime" ||
                expireTimeLower == "permanent" || expireTime.StartsWith("9999") ||
                expireTime.StartsWith("2099"))
            {
                return "永久有效";
            }

            try
            {
                // Requires exactly "yyyy-MM-dd HH:mm:ss". Example: "2040-01-01 00:00:00" becomes
                // permanent if it is more than ten years after now, and is returned unchanged
                // otherwise. Any string that fails to parse is also returned unchanged by the
                // catch.
                DateTime dateTime = DateTime.ParseExact(expireTime, "yyyy-MM-dd HH:mm:ss", null);
                if (dateTime > DateTime.Now.AddYears(10))
                    return "永久有效";
                return expireTime;
            }
            catch
            {
                return expireTime;
            }
        }

        private string UnescapeUnicode(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.Contains("\\u"))
                return s;
            try
            {
                return System.Text.RegularExpressions.Regex.Replace(
                    s,
                    @"\\u([0-9a-fA-F]{4})",
                    m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()
                );
            }
            catch
            {
                return s;
            }
        }

        /// <summary>
        /// Builds the expiry text for an activation reply. A usable expire_time_display wins.
        /// Otherwise a usable expire_time goes through FormatExpireTime, and if neither is usable
        /// the result is the permanent text.
        /// </summary>
        private string GetExpireDisplayFromResult(Dictionary<string, object> result)
        {
            string expireTimeStr = null;

            string expireTime = UnescapeUnicode(result.ContainsKey("expire_time") ? result["expire_time"]?.ToString() : null);
            string expireTimeDisplay = UnescapeUnicode(result.ContainsKey("expire_time_display") ? result["expire_time_display"]?.ToString() : null);

            // Placeholder values treated as absent. They are compared after trimming, so "  null "
            // is skipped too.
            string[] emptyValues = { "None", "none", "null", "", "未知" };

            if (!string.IsNullOrEmpty(expireTimeDisplay) && !Array.Exists(emptyValues, v => v == expireTimeDisplay.Trim()))
            {
                expireTimeStr = expireTimeDisplay.Trim();
            }
            else if (!string.IsNullOrEmpty(expireTime) && !Array.Exists(emptyValues, v => v == expireTime.Trim()))
            {
                expireTimeStr = FormatExpireTime(expireTime.Trim());
            }
            else
            {
                expireTimeStr = "永久有效";
            }

            // Final normalization. Any result mentioning a permanent keyword, in any case for the
            // English ones, collapses to the single permanent text. Example: display "Permanent
            // license" is returned as the permanent text.
            if (expireTimeStr.Contains("永久") || expireTimeStr.ToLower().Contains("permanent") || expireTimeStr.ToLower().Contains("lifetime"))
            {
                expireTimeStr = "永久有效";
            }

            return expireTimeStr;
        }

        /// <summary>
        /// Modal message box built in code with a two-row grid: the message fills the star row and
        /// the OK button sits in the auto row. FindResource throws if the SuccessButton style is
        /// not defined in reachable resources.
        /// </summary>
        private void ShowInfoDialog(string title, string message)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Icon = this.Icon,
                ShowInTaskbar = false
            };

            var grid = new Grid { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var messageBorder = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 253, 244)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(15),
                Margin = new Thickness(20, 20, 20, 0),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)),
                BorderThickness = new Thickness(0, 0, 0, 3)
            };
            var messageText = new TextBlock
            {
                Text = message,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            messageBorder.Child = messageText;
            Grid.SetRow(messageBorder, 0);
            grid.Children.Add(messageBorder);

            var okBtn = new Button
            {
                Content = "确定",
                Width = 100,
                Height = 38,
                Margin = new Thickness(0, 16, 20, 20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = (Style)FindResource("SuccessButton")
            };
            // Setting DialogResult ends ShowDialog. The return value is not used because the box
            // only acknowledges.
            okBtn.Click += (s, args) => dialog.DialogResult = true;
            Grid.SetRow(okBtn, 1);
            grid.Children.Add(okBtn);

            dialog.Content = grid;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Same layout as ShowInfoDialog, with the danger palette and the DangerButton style.
        /// </summary>
        private void ShowWarningDialog(string title, string message)
        {
            var dialog = new Window
            {
                Title = title,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Icon = this.Icon,
                ShowInTaskbar = false
            };

            var grid = new Grid { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)) };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var messageBorder = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 242, 242)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(15),
                Margin = new Thickness(20, 20, 20, 0),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)),
                BorderThickness = new Thickness(0, 0, 0, 3)
            };
            var messageText = new TextBlock
            {
                Text = message,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            messageBorder.Child = messageText;
            Grid.SetRow(messageBorder, 0);
            grid.Children.Add(messageBorder);

            var okBtn = new Button
            {
                Content = "确定",
                Width = 100,
                Height = 38,
                Margin = new Thickness(0, 16, 20, 20),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = (Style)FindResource("DangerButton")
            };
            okBtn.Click += (s, args) => dialog.DialogResult = true;
            Grid.SetRow(okBtn, 1);
            grid.Children.Add(okBtn);

            dialog.Content = grid;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Yes/no prompt whose answer is the captured local result, not ShowDialog's return value.
        /// Both buttons close the window through DialogResult, and closing from the title bar
        /// leaves result at false, which callers treat as "no".
        /// </summary>
        private bool ShowConfirmDialog(string title, string message)
        {
            bool result = false;
            var dialog = new Window
            {
                Title = title,
                Width = 450,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Icon = this.Icon,
                ShowInTaskbar = false
            };

            var stackPanel = new StackPanel { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 250, 252)) };

            var messageBorder = new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(15),
                Margin = new Thickness(20, 20, 20, 0),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                MinHeight = 120
            };
            var messageText = new TextBlock
            {
                Text = message,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59)),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap
            };
            messageBorder.Child = messageText;
            stackPanel.Children.Add(messageBorder);

            var buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 20, 20) };

            var yesBtn = new Button
            {
                Content = "是",
                Width = 90,
                Height = 38,
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = (Style)FindResource("PrimaryButton")
            };
            // The lambda writes the outer local, which is read after ShowDialog returns.
            yesBtn.Click += (s, args) => { result = true; dialog.DialogResult = true; };

            var noBtn = new Button
            {
                Content = "否",
                Width = 90,
                Height = 38,
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = (Style)FindResource("GrayButton")
            };
            noBtn.Click += (s, args) => { result = false; dialog.DialogResult = true; };

            buttonPanel.Children.Add(yesBtn);
            buttonPanel.Children.Add(noBtn);
            stackPanel.Children.Add(buttonPanel);

            dialog.Content = stackPanel;
            dialog.ShowDialog();

            return result;
        }

        /// <summary>
        /// Closes without setting DialogResult, so a caller that opened the dialog with ShowDialog
        /// gets false.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
