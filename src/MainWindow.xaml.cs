/*
 * Main window logic: the user lists source folders and keywords, a search runs on a worker thread
 * through FileSearchService, and the found files are kept in _results together with the mode that
 * produced them. Preview and Execute both pass those results to PlanOperation, which splits them
 * into batches for FileOperationService. Because of this, the operation follows the mode of the
 * last search, not the current setting of the mode box. When the copy is not activated, Execute
 * enforces the trial limit through ActivationManager and afterwards counts the successful files
 * against it. At start the window shows the local activation state and may check it against the
 * server in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using FileBatchFinder.Models;
using FileBatchFinder.Services;

namespace FileBatchFinder
{
    public partial class MainWindow : Window
    {
        private readonly FileSearchService _searchService = new FileSearchService();
        private readonly KeywordImportService _importService = new KeywordImportService();
        private readonly FileOperationService _operationService = new FileOperationService();
        /// <summary>
        /// The same manager is passed to ActivationClient during startup verification, so the
        /// client and the window work on one local activation state.
        /// </summary>
        private readonly ActivationManager _manager = new ActivationManager(null);
        private readonly ObservableCollection<string> _sourceFolders = new ObservableCollection<string>();
        /// <summary>
        /// Replaced as a whole by each completed search and read by Preview and Execute; it must
        /// stay paired with _resultMode.
        /// </summary>
        private List<FileItem> _results = new List<FileItem>();
        /// <summary>
        /// PlanOperation branches on this value rather than on SearchModeBox, so changing the mode
        /// box after a search does not change how the old results are handled.
        /// </summary>
        private FileSearchService.SearchMode _resultMode;
        /// <summary>
        /// Volatile because the UI thread sets it in Cancel_Click while the cancel delegate passed
        /// to ExecuteOperation reads it on the Task.Run worker thread.
        /// </summary>
        private volatile bool _cancelRequested;

        public MainWindow()
        {
            InitializeComponent();
            // Binding the ObservableCollection makes each Add and Remove below show up in the list
            // without further code.
            SourceFolderList.ItemsSource = _sourceFolders;
            // The local state is shown at once. VerifyActivationAtStart is async void, so the
            // constructor continues at its first await, and that method refreshes the status again
            // after the server answers.
            RefreshActivationStatus();
            VerifyActivationAtStart();
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "选择源文件夹", Multiselect = true };
            if (dialog.ShowDialog(this) != true) return;

            // Folders already listed are skipped. The comparison is the default ordinal string
            // equality, so the same folder spelled with different letter case is added twice.
            foreach (var folder in dialog.FolderNames.Where(f => !_sourceFolders.Contains(f)))
            {
                _sourceFolders.Add(folder);
            }
        }

        private void RemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no item is selected.
            if (SourceFolderList.SelectedItem is string folder)
            {
                _sourceFolders.Remove(folder);
            }
        }

        private void BrowseTarget_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "选择目标文件夹" };
            if (dialog.ShowDialog(this) == true)
            {
                TargetFolderBox.Text = dialog.FolderName;
            }
        }

        private void ImportTxt_Click(object sender, RoutedEventArgs e)
        {
            ImportKeywords("文本文件 (*.txt)|*.txt", _importService.ImportFromTxt);
        }

        private void ImportExcel_Click(object sender, RoutedEventArgs e)
        {
            ImportKeywords("Excel 文件 (*.xlsx;*.xls)|*.xlsx;*.xls", _importService.ImportFromExcel);
        }

        /// <summary>
        /// 选择文件并导入关键词，追加到关键词框
        /// </summary>
        private void ImportKeywords(string filter, Func<string, List<string>> import)
        {
            var dialog = new OpenFileDialog { Filter = filter };
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                var keywords = import(dialog.FileName);
                // The keywords already in the box are parsed and kept ahead of the imported ones,
                // and the box is rewritten one keyword per line; the message counts only what the
                // file supplied.
                KeywordsBox.Text = string.Join(Environment.NewLine, _importService.ParseFromText(KeywordsBox.Text).Concat(keywords));
                MessageBox.Show(this, $"已导入 {keywords.Count} 个关键词", "导入成功");
            }
            catch (Exception ex)
            {
                // Any exception from the import is shown as a warning; the box is left as it was
                // because it is only assigned after the import returns.
                MessageBox.Show(this, ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            // All control values are read here on the UI thread, because WPF controls cannot be
            // touched from the Task.Run worker below.
            var folders = _sourceFolders.ToList();
            // The combo box items must be in the same order as the enum. Any value other than
            // ByFileName and ByFileType, including -1 when nothing is selected, falls to the
            // MoveToParent branch.
            var mode = (FileSearchService.SearchMode)SearchModeBox.SelectedIndex;
            var keywords = _importService.ParseFromText(KeywordsBox.Text);
            var matchMode = ExactMatchBox.IsChecked == true ? FileSearchService.KeywordMatchMode.Exact : FileSearchService.KeywordMatchMode.Fuzzy;
            bool includeSubfolders = IncludeSubfoldersBox.IsChecked == true;
            // Progress<T> is created on the UI thread, so its callback is posted back there and
            // may set ResultCountText even though the search reports from the worker.
            var progress = new Progress<(int current, int total, string currentFolder)>(p =>
                ResultCountText.Text = $"正在搜索 ({p.current}/{p.total}): {p.currentFolder}");

            // Disabling the button prevents overlapping searches; the finally block re-enables it
            // even when the search throws.
            SearchBtn.IsEnabled = false;
            try
            {
                // Keywords and the match mode are ignored by the MoveToParent search, which only
                // takes the folders.
                _results = await Task.Run(() => mode switch
                {
                    FileSearchService.SearchMode.ByFileName => _searchService.SearchByFileName(folders, keywords, matchMode, includeSubfolders, progress),
                    FileSearchService.SearchMode.ByFileType => _searchService.SearchByFileType(folders, keywords, includeSubfolders, progress),
                    _ => _searchService.SearchMoveToParent(folders, includeSubfolders, progress)
                });
                // The mode is stored only after a search succeeds and together with its results,
                // so a failed search leaves the previous pair in place.
                _resultMode = mode;
                ResultList.ItemsSource = _results;
                ResultCountText.Text = $"共找到 {_results.Count} 个文件";
            }
            finally
            {
                SearchBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// 按当前设置划分操作：移动到上级时按源文件夹分批剪切、平铺到各自的源文件夹，否则全部结果按所选操作放到目标文件夹
        /// </summary>
        private (FileOperationService.OperationType type, bool preserveStructure, List<(List<FileItem> files, string target, string root)> batches) PlanOperation(List<FileItem> files)
        {
            // For MoveToParent, every group's own source folder is both the target and the root,
            // with Cut and a flat layout. For example, files found under A\sub and A\deep plus one
            // under B give two batches: (A, A) and (B, B).
            if (_resultMode == FileSearchService.SearchMode.MoveToParent)
            {
                return (FileOperationService.OperationType.Cut, false,
                    files.GroupBy(f => f.SourceFolder).Select(g => (g.ToList(), g.Key, g.Key)).ToList());
            }
            // In every other mode there is one batch holding all files, aimed at the trimmed
            // target box text. The root is the first file's SourceFolder, or "" when the list is
            // empty or that folder is null, and it is used for the whole batch.
            return ((FileOperationService.OperationType)OperationTypeBox.SelectedIndex, PreserveStructureBox.IsChecked == true,
                new List<(List<FileItem>, string, string)> { (files, TargetFolderBox.Text.Trim(), files.FirstOrDefault()?.SourceFolder ?? "") });
        }

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            // Preview does not check activation or an empty result list. An empty list gives no
            // batches in MoveToParent mode and one empty batch otherwise, and both show zero
            // counts.
            var plan = PlanOperation(_results);
            var conflict = (FileOperationService.ConflictResolution)ConflictBox.SelectedIndex;
            int total = 0, conflicts = 0, newFolders = 0;
            foreach (var batch in plan.batches)
            {
                var preview = _operationService.PreviewOperation(batch.files, plan.type, conflict, plan.preserveStructure, batch.target, batch.root);
                total += preview["totalCount"];
                conflicts += preview["conflictCount"];
                newFolders += preview["newFolderCount"];
            }
            MessageBox.Show(this, $"将处理 {total} 个文件\n同名冲突: {conflicts} 个\n新建文件夹: {newFolders} 个", "预览");
        }

        private async void Execute_Click(object sender, RoutedEventArgs e)
        {
            // A local reference; trimming it for the trial further down reassigns only this
            // variable, so _results keeps every found file.
            var files = _results;
            if (files.Count == 0)
            {
                MessageBox.Show(this, "没有可操作的文件，请先搜索", "提示");
                return;
            }

            // Read once, so the trial check before the run and the trial count after it agree even
            // if activation changes while files are processed.
            bool activated = _manager.IsActivated();
            if (!activated)
            {
                // Item1 says whether the trial may be used and Item2 is the message shown to the
                // user.
                var trial = _manager.CanUseTrial();
                if (!trial.Item1)
                {
                    if (MessageBox.Show(this, trial.Item2 + "\n\n是否现在激活？", "试用已结束", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // After the dialog closes the method still returns, so the user must press
                        // Execute again once activated.
                        Activate_Click(sender, e);
                    }
                    return;
                }

                int remaining = _manager.GetRemainingTrials();
                // For example, with 5 results and 1 trial file left, only the first file is kept.
                // Trimming happens before PlanOperation, so the batches and the delete prompt see
                // the shorter list.
                if (files.Count > remaining)
                {
                    files = files.Take(remaining).ToList();
                    MessageBox.Show(this, $"{trial.Item2}\n\n试用期间本次只处理前 {remaining} 个文件，激活后可无限制使用。", "试用");
                }
            }

            var plan = PlanOperation(files);
            var conflict = (FileOperationService.ConflictResolution)ConflictBox.SelectedIndex;
            if (plan.type == FileOperationService.OperationType.Delete &&
                MessageBox.Show(this, $"确定要删除 {files.Count} 个文件吗？此操作不可撤销。", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            _cancelRequested = false;
            ExecuteBtn.IsEnabled = false;
            CancelBtn.IsEnabled = true;
            OperationProgressBar.Value = 0;
            // Percent uses the possibly trimmed count and casts to double first, avoiding integer
            // division: index 3 of 12 files gives 25.
            IProgress<(int index, string? file)> progress = new Progress<(int index, string? file)>(p =>
            {
                OperationProgressBar.Value = (double)p.index / files.Count * 100;
                OperationStatusText.Text = $"正在处理 ({p.index}/{files.Count}): {p.file}";
            });

            var sum = new FileOperationService.OperationProgress();
            await Task.Run(() =>
            {
                // Offsets each batch's index by the files of earlier batches, so the bar keeps
                // rising across batches: with batches of 4 and 6 files, index 2 of the second
                // batch is reported as 6.
                int done = 0;
                foreach (var batch in plan.batches)
                {
                    var result = _operationService.ExecuteOperation(batch.files, plan.type, conflict, plan.preserveStructure,
                        batch.target, batch.root, p => progress.Report((done + p.CurrentIndex, p.CurrentFile)), () => _cancelRequested);
                    done += batch.files.Count;
                    sum.SuccessCount += result.SuccessCount;
                    sum.SkipCount += result.SkipCount;
                    sum.FailCount += result.FailCount;
                    // Keeps the most recent non-null error across batches; a later batch without
                    // an error does not erase an earlier one.
                    sum.LastError = result.LastError ?? sum.LastError;
                }
            });

            if (!activated)
            {
                // Only successful files use up the trial; skipped and failed ones are not counted.
                _manager.IncrementTrialCount(sum.SuccessCount);
            }
            ExecuteBtn.IsEnabled = true;
            CancelBtn.IsEnabled = false;
            // The text says cancelled whenever Cancel was pressed during the run, even if the last
            // file had already been reached.
            OperationStatusText.Text = $"{(_cancelRequested ? "已取消" : "完成")}：成功 {sum.SuccessCount} 个，跳过 {sum.SkipCount} 个，失败 {sum.FailCount} 个";
            if (!string.IsNullOrEmpty(sum.LastError))
            {
                OperationStatusText.Text += $"\n最后错误: {sum.LastError}";
            }
            RefreshActivationStatus();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cancelRequested = true;
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives RefreshActivationStatus as a callback so it can update the
            // status bar.
            new ActivationDialog(this, RefreshActivationStatus).ShowDialog();
        }

        /// <summary>
        /// 刷新状态栏的激活或试用信息
        /// </summary>
        private void RefreshActivationStatus()
        {
            // Activated copies show the expiry and days left; otherwise the trial message from
            // CanUseTrial is shown as is.
            ActivationStatusText.Text = _manager.IsActivated()
                ? $"已激活 | 有效期: {_manager.GetExpireTime()} | 剩余 {_manager.GetRemainingDays()} 天"
                : _manager.CanUseTrial().Item2;
        }

        /// <summary>
        /// 启动时按需向服务器验证：被注销则清除本地激活，有效则更新验证时间，失败时保持本地激活
        /// </summary>
        private async void VerifyActivationAtStart()
        {
            // No request is made when there is no local activation or the manager says
            // verification is not due yet.
            if (!_manager.IsActivated() || !_manager.NeedsVerification()) return;

            try
            {
                var client = new ActivationClient(ActivationDialog.ServerUrl, ActivationDialog.AppId, _manager);
                // RefreshStatus blocks on a synchronous HTTP send, so it runs on the thread pool
                // to keep the window responsive.
                var result = await Task.Run(client.RefreshStatus);
                // Any message containing "error" in any letter case counts as a connection error.
                // That blocks updating the verification time, but not the revocation check below.
                bool isConnectionError = result.ContainsKey("message") && result["message"]?.ToString().ToLower().Contains("error") == true;

                // Revocation is checked first and wins over every other field.
                if (ActivationDialog.IsBoolValue(result, "revoked"))
                {
                    _manager.ClearActivation();
                }
                else if ((ActivationDialog.IsApiResultSuccess(result) || ActivationDialog.IsBoolValue(result, "valid")) && !isConnectionError)
                {
                    _manager.UpdateVerificationTime();
                }
            }
            catch (Exception)
            {
                // 网络或应答异常时保持本地激活
            }
            // Runs after the try block as well, so the status bar also reflects the local state
            // when the request threw.
            RefreshActivationStatus();
        }
    }
}
