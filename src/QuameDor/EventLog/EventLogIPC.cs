namespace QuameDor.EventLog;

using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using QuameDor.Events;

/// <summary>
/// Carries out the ForwarderComm messages that SysMonWorker reads from the local pipe. One object
/// for DI and <see cref="Instance"/>, which SysMonWorker uses.
/// </summary>
public class EventLogIPC
{
    private static readonly string _moduleName = "EventLogIPC";
    private readonly EventLogWriter _logWriter;
    private readonly EventBus _bus;

    public static EventLogIPC Instance { get; private set; }

    public EventLogIPC(EventLogWriter eventLogWriter, EventBus bus)
    {
        _logWriter = eventLogWriter;
        _bus = bus;
        Instance = this;
    }

    /// <summary>
    /// Returns once the message has been carried out: a wait returns when the event is in the
    /// event log, a dispatch when the bus has the event or the call has answered. Returns false when
    /// the message failed or holds nothing.
    /// </summary>
    public async Task<bool> Handle(ForwarderComm message, CancellationToken cancellationToken)
    {
        try
        {
            switch (message.CommsCase)
            {
                case ForwarderComm.CommsOneofCase.LogCollection:
                    _logWriter.LogWriterState = message.LogCollection.Command == LogCommand.Start ? LogWriterState.STARTED : LogWriterState.STOPPED;
                    Log.Logger.Information($"{_moduleName}: Event log writer {_logWriter.LogWriterState}");
                    return true;

                case ForwarderComm.CommsOneofCase.WaitEvent:
                    Event e = new Event { Type = message.WaitEvent.Type, FilePath = message.WaitEvent.FilePath };
                    Log.Logger.Information($"{_moduleName}: Waiting for {e.Type} '{e.FilePath}'");
                    // EventLog.WaitForEvent spins with no timeout; the wait is left behind on
                    // cancellation.
                    await Task.Run(() => EventLog.Instance.WaitForEvent(e)).WaitAsync(cancellationToken);
                    return true;

                case ForwarderComm.CommsOneofCase.DispatchEvent:
                    return await Dispatch(message.DispatchEvent.DispatchType, cancellationToken);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            Log.Logger.Error($"{_moduleName}: {message} failed: {ex.Message}");
        }
        return false;
    }

    private async Task<bool> Dispatch(DispatchType dispatchType, CancellationToken cancellationToken)
    {
        Log.Logger.Information($"{_moduleName}: Dispatching {dispatchType}");
        switch (dispatchType)
        {
            case DispatchType.PolicyRequest:
                await _bus.DispatchEvent(new PolicyRequestEvent());
                return true;
            case DispatchType.ActionsRequest:
                await _bus.DispatchEvent(new ActionRequestEvent());
                return true;
            case DispatchType.RegistrationRequest:
                return await RegistryConfiguration.Instance.RegisterAsset(cancellationToken);
            case DispatchType.MetadataRequest:
                return await RegistryConfiguration.Instance.SendMetadata(cancellationToken);
        }
        return false;
    }
}
