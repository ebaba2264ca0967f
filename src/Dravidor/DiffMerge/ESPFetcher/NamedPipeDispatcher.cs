/*
 * Runs a named-pipe server that serves each client on its own thread. Each ServerLoop thread waits
 * on the current server instance; when a client connects it swaps in a fresh instance, starts the
 * next waiting thread and runs the handler. Dispose ends the chain by connecting a throwaway
 * client.
 */
using System;
using System.Threading;

public class PipeServer : IDisposable
{
    public delegate void ConnectionHandler(PipeHandle s);

    private ConnectionHandler _handler;
    protected PipeServerHandle serverPipe;
    protected string pipeName;
    private bool _stopping;
    public bool DisposeHandles = true;
    private readonly bool _messageMode;

    public PipeServer(string pipename, ConnectionHandler handler, bool messageMode)
    {
        pipeName = pipename;
        _handler = handler;
        _messageMode = messageMode;
        serverPipe = PipeServerHandle.Create(pipeName, PipeNative.PipeOpenMode.Duplex, messageMode);
        new Thread(ServerLoop).Start();
    }

    protected void ServerLoop()
    {
        // Any exception, including one from the handler, is swallowed and ends only this thread.
        try
        {
            System.Threading.Thread.CurrentThread.Name = "Server thread";
            serverPipe.WaitForConnection();

            if (_stopping)
                return;

            // The swap comes before the handler runs, so the next client can connect while this
            // one is being served.
            var cur = Interlocked.Exchange(ref serverPipe, PipeServerHandle.Create(pipeName, PipeNative.PipeOpenMode.Duplex, _messageMode));

            try
            {
                new Thread(ServerLoop).Start();

                if (_handler != null)
                    _handler(cur);
            }
            finally
            {
                if (DisposeHandles)
                    cur?.Dispose();
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Set before the dummy connection, so the thread it wakes returns instead of starting
        // another listener.
        _stopping = true;
        try
        {
            using (PipeClientHandle.Open(pipeName, System.IO.FileAccess.ReadWrite, 1000))
            {
            }
        }
        catch
        {
        }

        if (serverPipe != null)
            serverPipe.Close();
    }
}
