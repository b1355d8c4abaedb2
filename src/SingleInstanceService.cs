/*
 * Decides at construction whether this process is the first launcher by trying to create and own a
 * named mutex, and lets later processes reach that first one over a named pipe with the same name.
 * The primary calls StartListening, whose background loop serves one pipe client at a time and
 * runs the callback when it receives the line "activate". Any other process calls ActivatePrimary
 * instead. Dispose stops the loop and releases the mutex.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DraveLix.Wpf;

/// <summary>Ensures one launcher process owns the updater and shows a second launch in the first window.</summary>
internal sealed class SingleInstanceService : IDisposable
{
    private const string InstanceName = "OblarexGames.DraveLix.6EA1C2D9";
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _shutdown = new();

    public bool IsPrimary { get; }

    public SingleInstanceService()
    {
        // ownsMutex is true only when this call created the mutex; a later process opens the
        // existing mutex without owning it.
        _mutex = new Mutex(true, InstanceName, out var ownsMutex);
        IsPrimary = ownsMutex;
    }

    /// <summary>Starts the primary instance's activation listener.</summary>
    public void StartListening(Action activate)
    {
        if (!IsPrimary)
            return;

        _ = Task.Run(async () =>
        {
            while (!_shutdown.IsCancellationRequested)
            {
                try
                {
                    var server = new NamedPipeServerStream(
                        InstanceName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    try
                    {
                        // Cancelling here ends the loop through the OperationCanceledException
                        // catch. Any other error is logged, and the loop then creates a new
                        // server.
                        await server.WaitForConnectionAsync(_shutdown.Token);
                        using var reader = new StreamReader(server, Encoding.UTF8);
                        string? message = await reader.ReadLineAsync(_shutdown.Token);
                        // The callback runs on a thread-pool thread, not on the UI thread, and any
                        // other message is ignored.
                        if (message == "activate")
                            activate();
                    }
                    finally
                    {
                        await server.DisposeAsync();
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    LauncherLog.Error("Comunicação entre instâncias", ex);
                }
            }
        });
    }

    /// <summary>Asks the already running launcher to focus itself.</summary>
    public static void ActivatePrimary()
    {
        try
        {
            using var client = new NamedPipeClientStream(
                ".",
                InstanceName,
                PipeDirection.Out);
            // Waits up to 1500 ms for the primary's pipe; a timeout or any other failure is only
            // logged.
            client.Connect(1500);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine("activate");
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Ativar launcher existente", ex);
        }
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        _shutdown.Dispose();
        if (IsPrimary)
            _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
