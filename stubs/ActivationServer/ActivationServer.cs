// 授权服务器的替身（stub）：真正的授权服务器在这里无法获得。
// 它在调用方给出的 127.0.0.1 前缀上监听，对每一个请求都以 JSON 拒绝（success 为 false），不做任何激活。
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace FileBatchFinder.Stubs
{
    /// <summary>
    /// 授权服务器替身：拒绝所有请求
    /// </summary>
    public sealed class ActivationServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// 在给定前缀（如 http://127.0.0.1:5000/）上开始监听
        /// </summary>
        public ActivationServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            byte[] refusal = Encoding.UTF8.GetBytes("{\"success\":false,\"message\":\"授权服务器替身：拒绝所有请求\"}");
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(refusal, 0, refusal.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
