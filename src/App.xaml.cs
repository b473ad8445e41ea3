using System.Windows;

namespace FileBatchFinder
{
    /// <summary>
    /// 应用程序：启动主窗口，并提供按钮样式
    /// </summary>
    public partial class App : Application
    {
    }
}
