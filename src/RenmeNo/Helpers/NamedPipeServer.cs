/*
 * Passes one line of text between processes over a named pipe whose name comes from the app's
 * mutex name. The running instance listens by calling Init, and another process calls Send to hand
 * it a line, such as a file name. The server takes one client at a time and reads a single line
 * per connection. It passes the line to the receive action, then disconnects and waits again until
 * Dispose clears _server.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using NortaRix.Lib.WPF.Helpers;

namespace RenmeNo.Helpers
{
    internal class NamedPipeServer
    {
        #region 属性

        private static NamedPipeServerStream _server;
        private static Action<string> _receiveAction;

        /// <summary>
        /// Sender and listener compute the same name, so both sides depend on a shared
        /// AppSingletonMutexName.
        /// </summary>
        internal static string ServerName => $"{UIHelper.AppSingletonMutexName}NamedPipeServer";

        #endregion 属性


        #region 方法

        /// <summary>
        /// Once a receive action is set, later calls return without effect. A null action throws
        /// before the pipe is created.
        /// </summary>
        internal static void Init(Action<string> receiveAction)
        {
            if(_receiveAction != null)
            {
                return;
            }

            _receiveAction = receiveAction ?? throw new NullReferenceException(nameof(receiveAction));
            // With maxNumberOfServerInstances set to 1, only one listener can own this name at a
            // time. The Asynchronous option is what allows BeginWaitForConnection.
            _server        = new NamedPipeServerStream(ServerName, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            //处理一下跨进程通信
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // BeginWaitForConnection returns at once, so the task only starts the wait.
                    // CallBackReceiveData runs later on a thread-pool thread.
                    _server.BeginWaitForConnection(CallBackReceiveData, _server);
                }
                catch(Exception ex)
                {
                    LibHelper.LogFatal(ex);
                }
            }, TaskCreationOptions.LongRunning);
        }

        private static void CallBackReceiveData(IAsyncResult result)
        {
            var server = (NamedPipeServerStream)result.AsyncState;
            try
            {
                server.EndWaitForConnection(result);
                // The reader is not disposed, because disposing it would close the pipe that is
                // reused for the next connection.
                var pipereader = new StreamReader(server);

                // Only the first line of each connection is read; anything after it is dropped at
                // disconnect.
                var fileName = pipereader.ReadLine();
                if(!string.IsNullOrWhiteSpace(fileName))
                {
                    try
                    {
                        // The action runs on the pipe callback thread, not the UI thread.
                        _receiveAction.Invoke(fileName);
                    }
                    catch(Exception ex)
                    {
                        LibHelper.LogFatal(ex);
                    }
                }
            }
            catch(Exception)
            {
            }
            finally
            {
                try
                {
                    if(server.IsConnected)
                    {
                        server.Disconnect();
                    }
                    // After Dispose sets _server to null, the wait is not restarted. Exceptions
                    // from the disposed stream are absorbed by the empty catch.
                    if(_server != null)
                    {
                        server.BeginWaitForConnection(CallBackReceiveData, _server);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 把一行数据发给已运行的实例
        /// </summary>
        internal static void Send(string line)
        {
            // Blocks for up to 3000 ms waiting for the server. Connect throws TimeoutException if
            // no instance is listening in time.
            using(var client = new NamedPipeClientStream(".", ServerName, PipeDirection.Out))
            {
                client.Connect(3000);
                // Disposing the writer flushes the line before the client closes.
                using(var writer = new StreamWriter(client))
                {
                    writer.WriteLine(line);
                }
            }
        }

        internal static void Dispose()
        {
            // Nulling the field tells a pending callback not to start another wait.
            if(_server != null)
            {
                _server.Dispose();
                _server = null;
            }
        }

        #endregion 方法
    }
}
