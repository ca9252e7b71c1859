/*
 * Keeps a preset list, a button bar and a preview in step with replies from the pipe client. It
 * reloads them on load, on each two-second timer tick and after every button or list click. Every
 * exchange runs inside GuardAsync, whose _busy flag drops any tick or click that arrives while
 * another exchange is awaiting, and which turns the listed exception types into an amber status
 * message. The selected id in _selected is shared by all button actions. The list and the decoded
 * logo are rebuilt only when the configuration revision or the selection differs from _shown, so
 * an ordinary tick only redraws the preview with fresh machine data.
 */
using DeskInfo.Contracts.Data;
using DeskInfo.Contracts.Ipc;
using DeskInfo.Contracts.Presets;
using DeskInfo.Controls;
using DeskInfo.Render;

namespace DeskInfo;

/// <summary>
/// The service's presets on the left, the selected one previewed on the desktop with this machine's
/// values, a button bar for what the service does with a preset, and its answers in the status
/// strip. Every change goes through the pipe; the editor writes no preset file.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly PipeClient _client;
    /// <summary>
    /// Captured once; every preview build formats fields against this same session.
    /// </summary>
    private readonly SessionInfo _session = SessionInfo.FromCurrentProcess();
    /// <summary>
    /// Rebuilt by ShowList; each of its buttons carries a preset id as its Name.
    /// </summary>
    private readonly ToolStrip _presets = new()
    {
        Dock = DockStyle.Left,
        AutoSize = false,
        Width = 220,
        LayoutStyle = ToolStripLayoutStyle.VerticalStackWithOverflow,
        GripStyle = ToolStripGripStyle.Hidden,
    };
    private readonly ToolStrip _buttons = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(4) };
    private readonly StatusStrip _status = new();
    /// <summary>
    /// Spring lets it take the strip's spare width; RefreshAsync checks for the leading
    /// "Connecting" to show its one-time summary.
    /// </summary>
    private readonly ToolStripStatusLabel _message = new("Connecting to the DeskInfo service ...") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripButton _actualSize = new("Actual size") { CheckOnClick = true };
    private readonly PreviewPanel _preview = new() { Dock = DockStyle.Fill, BackColor = Theme.ChromeRaised };
    /// <summary>
    /// Started only in OnLoad, after the first refresh has finished or failed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2000 };
    /// <summary>
    /// Empty until the first refresh, which replaces any id missing from the list with the
    /// service's active id.
    /// </summary>
    private string _selected = string.Empty;
    /// <summary>Revision and selection the list and logo were built for; null forces a rebuild.</summary>
    private (int Revision, string Id)? _shown;
    private Image? _logo;
    /// <summary>
    /// Set and cleared on the UI thread, because the handlers that call GuardAsync run there and
    /// its awaits resume there.
    /// </summary>
    private bool _busy;

    public MainForm(PipeClient client)
    {
        _client = client;
        Text = "DeskInfo";
        ClientSize = new Size(1000, 620);
        BackColor = Theme.Chrome;
        ForeColor = Theme.Text;

        _buttons.Items.AddRange(new ToolStripItem[]
        {
            Button("Activate", async () =>
            {
                await _client.ActivatePresetAsync(_selected);
                return $"'{_selected}' is the active preset.";
            }),
            Button("Import", () => PickedAsync("DeskInfo preset (*.deskinfo.json)|*.deskinfo.json", ImportAsync)),
            Button("Logo", () => PickedAsync("Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*", LogoAsync)),
            Button("Reset", async () =>
            {
                await _client.ResetPresetAsync(_selected);
                return $"'{_selected}' is back to its shipped version.";
            }),
            Button("Delete", async () =>
            {
                // Copied first because the reply's id replaces _selected, and the message must
                // name the deleted preset.
                var deleted = _selected;
                _selected = (await _client.DeletePresetAsync(deleted)).Id;
                return $"'{deleted}' deleted.";
            }),
            _actualSize,
        });
        // Only the preview changes here; no service exchange is needed.
        _actualSize.CheckedChanged += (_, _) => _preview.ActualSize = _actualSize.Checked;
        _status.Items.Add(_message);

        foreach (var strip in new[] { _presets, _buttons, _status })
        {
            strip.Renderer = new ChromeRenderer();
            strip.BackColor = Theme.Chrome;
            strip.ForeColor = Theme.Text;
        }
        // The last added docks first, so the bars span the window and the list sits between them.
        Controls.AddRange(new Control[] { _preview, _presets, _buttons, _status });
        // Going through GuardAsync means a tick that lands during a button exchange is skipped
        // rather than overlapping it.
        _timer.Tick += async (_, _) => await GuardAsync(RefreshAsync);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        DpiImages.Attach(this);
        await GuardAsync(RefreshAsync);
        _timer.Start();
    }

    /// <summary>Imports a preset file through the service and selects it.</summary>
    internal async Task<string> ImportAsync(string file)
    {
        // The file is parsed here, so a malformed file fails with JsonException before anything is
        // sent; GuardAsync reports it.
        var reply = await _client.ImportPresetAsync(PresetJson.Deserialize(File.ReadAllText(file)));
        _selected = reply.Id;
        return $"Imported as '{reply.Id}'.";
    }

    /// <summary>Puts a picture into the selected preset as its logo and saves it through the service.</summary>
    internal async Task<string> LogoAsync(string file)
    {
        // A fresh copy is fetched and the whole preset is saved back with only the logo changed.
        var preset = (await _client.GetPresetAsync(_selected)).Preset;
        preset.Logo.ImagePng = LogoImage.EncodeFile(file);
        // A preset with placement None gets Left; any other placement is kept.
        if (preset.Logo.Placement == LogoPlacement.None) preset.Logo.Placement = LogoPlacement.Left;
        await _client.SavePresetAsync(preset);
        return $"Logo of '{preset.Id}' saved.";
    }

    /// <summary>
    /// The refresh runs inside the same guard, so _busy stays set until the list reflects the
    /// action's result.
    /// </summary>
    private ToolStripButton Button(string text, Func<Task<string>> action)
    {
        var button = new ToolStripButton(text) { Margin = new Padding(0, 0, 6, 0), Padding = new Padding(8, 2, 8, 2) };
        button.Click += async (_, _) => await GuardAsync(async () =>
        {
            var said = await action();
            if (said.Length > 0) Say(said, error: false);
            // Forces a rebuild even when the revision did not change, for example after a reset
            // that left the same revision.
            _shown = null;
            await RefreshAsync();
        });
        return button;
    }

    private async Task<string> PickedAsync(string filter, Func<string, Task<string>> action)
    {
        using var dialog = new OpenFileDialog { Filter = filter };
        // The dialog is modal to the form; cancelling returns an empty string without calling the
        // action.
        return dialog.ShowDialog(this) == DialogResult.OK ? await action(dialog.FileName) : string.Empty;
    }

    /// <summary>Runs one exchange with the service at a time; what fails is shown in the status strip.</summary>
    private async Task GuardAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is PipeException or IOException or UnauthorizedAccessException
                                      or System.Text.Json.JsonException or ArgumentException or OutOfMemoryException)
        {
            Say(ex.Message, error: true);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>The list, the machine data and the selected preset, fresh from the service.</summary>
    private async Task RefreshAsync()
    {
        var list = await _client.ListPresetsAsync();
        var snapshot = (await _client.GetSnapshotAsync()).Snapshot;
        // If a selected "lab" was deleted elsewhere, the list no longer holds it and the active id
        // is shown instead.
        if (list.Presets.All(p => p.Id != _selected)) _selected = list.ActiveId;
        // With no selection and no active id, nothing is drawn and the list is not rebuilt.
        if (_selected.Length == 0) return;
        var preset = (await _client.GetPresetAsync(_selected)).Preset;

        // A null _shown never equals the tuple, so the next refresh always rebuilds; shown (7,
        // "lab") against revision 8 also rebuilds.
        if (_shown != (list.ConfigRevision, _selected))
        {
            _shown = (list.ConfigRevision, _selected);
            ShowList(list);
            // The previous logo is owned by the form and is released before the next one is
            // decoded.
            _logo?.Dispose();
            _logo = LogoImage.Decode(preset.Logo.ImagePng ?? string.Empty);
            // Once an error has replaced the connecting text, this summary is not shown.
            if (_message.Text.StartsWith("Connecting")) Say($"{list.Presets.Count} presets, '{list.ActiveId}' is active.", error: false);
        }
        _preview.SetContent(preset, FieldFormatter.Build(preset, snapshot, _session), _logo);
    }

    private void ShowList(PresetList list)
    {
        // Layout is held until every entry is added, so the strip lays out once.
        _presets.SuspendLayout();
        _presets.Items.Clear();
        _presets.Items.Add(new ToolStripLabel("PRESETS") { Margin = new Padding(10, 10, 0, 6) });
        foreach (var entry in list.Presets)
        {
            // An active, modified "Lab" reads "Lab  (active)  *".
            var text = entry.Name + (entry.Id == list.ActiveId ? "  (active)" : string.Empty) + (entry.Modified ? "  *" : string.Empty);
            var item = new ToolStripButton(text)
            {
                Name = entry.Id,
                Checked = entry.Id == _selected,
                ToolTipText = entry.Description,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 4, 8, 4),
            };
            // The selection changes even if the guard then skips this refresh; since _shown is
            // null, the next tick rebuilds for it.
            item.Click += async (_, _) =>
            {
                _selected = entry.Id;
                _shown = null;
                await GuardAsync(RefreshAsync);
            };
            _presets.Items.Add(item);
        }
        _presets.ResumeLayout();
    }

    private void Say(string text, bool error)
    {
        _message.Text = text;
        // A warning colour is kept by ChromeRenderer; the default follows the theme.
        _message.ForeColor = error ? Theme.AmberLight : SystemColors.ControlText;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The strips and preview are disposed by the base through Controls; the timer and logo
            // are not in that collection.
            _timer.Dispose();
            _logo?.Dispose();
        }
        base.Dispose(disposing);
    }
}
