using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using DeskInfo.Contracts.Data;
using DeskInfo.Contracts.Ipc;
using DeskInfo.Contracts.Presets;
using DeskInfo.Core.Presets;
using Microsoft.Extensions.Logging;

namespace DeskInfo.Service;

/// <summary>
/// Server end of the pipe: answers every <see cref="PipeCommands"/> word through the preset store
/// and the latest machine data. One request per connection; the protocol is described at
/// <see cref="PipeClient"/>.
/// </summary>
internal sealed class PipeServer
{
    public const string DefaultPipeName = "DeskInfo";

    private const string Actor = "pipe client";
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly string _pipeName;
    private readonly PresetStore _store;
    private readonly ILogger _log;
    private volatile MachineSnapshot? _latest;

    public PipeServer(string pipeName, PresetStore store, ILogger<PipeServer> log)
    {
        _pipeName = pipeName;
        _store = store;
        _log = log;
    }

    /// <summary>The machine data the snapshot command answers with, set by the sampling loop.</summary>
    public MachineSnapshot? Latest
    {
        get => _latest;
        set => _latest = value;
    }

    /// <summary>Accepts connections until <paramref name="ct"/> is cancelled; each is served on its own task.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = Create();
            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                pipe.Dispose();
                return;
            }
            catch (IOException ex)
            {
                _log.LogWarning("Pipe connection failed: {Message}", ex.Message);
                pipe.Dispose();
                continue;
            }
            _ = Task.Run(() => ServeAsync(pipe));
        }
    }

    private NamedPipeServerStream Create()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        // The service runs as SYSTEM; the agents and the editor of every signed in user must be
        // able to write their request.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Utf8, false, 4096, leaveOpen: true);
                var reply = Answer(await reader.ReadLineAsync().ConfigureAwait(false) ?? string.Empty, reader);
                var bytes = Utf8.GetBytes(reply + "\n");
                await pipe.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                _log.LogDebug("Pipe client went away: {Message}", ex.Message);
            }
        }
    }

    /// <summary>The reply line for one request.</summary>
    private string Answer(string line, TextReader rest)
    {
        var space = line.IndexOf(' ');
        var command = space < 0 ? line : line.Substring(0, space);
        var id = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        try
        {
            object result = command switch
            {
                PipeCommands.Ping => "pong",
                PipeCommands.Snapshot => new SnapshotReply(Latest ?? throw new InvalidOperationException("No machine data yet."), _store.Revision),
                PipeCommands.ActivePreset => _store.GetActive(),
                PipeCommands.ListPresets => _store.List(),
                PipeCommands.GetPreset => _store.Get(id),
                PipeCommands.SavePreset => _store.Save(Payload(rest, id), Actor),
                PipeCommands.ImportPreset => _store.Import(Payload(rest, id), activate: false, Actor),
                PipeCommands.DeletePreset => Settled(_store.Delete(id, Actor)),
                PipeCommands.ResetPreset => _store.Reset(id, Actor),
                PipeCommands.ActivatePreset => new SaveReply(id, _store.Activate(id, Actor)),
                _ => throw new PresetStoreException($"Unknown command '{command}'."),
            };
            return JsonSerializer.Serialize(new { result }, PresetJson.Options);
        }
        catch (Exception ex) when (ex is PresetStoreException or InvalidOperationException or JsonException or IOException or UnauthorizedAccessException)
        {
            if (ex is not (PresetStoreException or InvalidOperationException))
            {
                _log.LogWarning("Pipe command {Command} failed: {Message}", command, ex.Message);
            }
            return JsonSerializer.Serialize(new { error = ex.Message }, PresetJson.Options);
        }
    }

    /// <summary>The preset on line 2; the id of the request line wins over the one inside.</summary>
    private static Preset Payload(TextReader rest, string id)
    {
        var preset = PresetJson.Deserialize(rest.ReadLine() ?? string.Empty);
        if (id.Length > 0) preset.Id = id;
        return preset;
    }

    /// <summary>After a delete the active preset is the one the client settles on.</summary>
    private static SaveReply Settled(PresetList list) => new(list.ActiveId, list);
}
