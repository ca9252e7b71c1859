/*
 * Tests the editor's DPI image helper directly. It then runs a real MainForm on its own STA thread
 * against an in-process PipeServer on a uniquely named pipe, and drives the form by clicking its
 * tool strip buttons. The form is read and clicked only through Invoke, and each wait polls with a
 * 20-second limit.
 */
using DeskInfo.Contracts.Ipc;
using DeskInfo.Contracts.Presets;
using DeskInfo.Controls;
using DeskInfo.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace DeskInfo.Tests;

public class EditorTests
{
    [Fact]
    public void IconSizesFollowTheDpiAndScaledImagesAreCached()
    {
        // The expected values fit size × dpi / 120, rounded, at least 1: 24 at 144 gives 28.8, so
        // 29; 24 at 96 gives 19.2, so 19.
        Assert.Equal((24, 29, 19, 1), (DpiImages.Size(24, 120), DpiImages.Size(24, 144), DpiImages.Size(24, 96), DpiImages.Size(1, 10)));

        using var source = new Bitmap(64, 64);
        var item = new ToolStripButton { Image = source };
        DpiImages.ScaleItem(item, 24, 120);
        var at120 = item.Image;
        DpiImages.ScaleItem(item, 24, 144);
        var at144 = item.Image;
        DpiImages.ScaleItem(item, 24, 120);

        Assert.Equal(new Size(24, 24), at120.Size);
        Assert.Equal(new Size(29, 29), at144.Size);
        // Going back to 120 DPI returns the very image made the first time.
        Assert.Same(at120, item.Image);
        DpiImages.ScaleItem(item, 64, 120);
        // 64 at 120 DPI matches the 64-pixel source, so the source itself is used.
        Assert.Same(source, item.Image);
    }

    [Fact]
    public void EditorListsSelectsAndActivatesThroughTheService()
    {
        using var data = new DataRoot();
        var store = data.NewStore();
        store.Save(new Preset { Name = "Lab" }, "test");
        var name = "DeskInfoTest-" + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        // The server's machine data, which the editor's refresh fetches as its snapshot.
        var server = new PipeServer(name, store, NullLogger<PipeServer>.Instance) { Latest = new() { HostName = "PC-1" } };
        _ = server.RunAsync(stop.Token);

        Form? form = null;
        var ui = new Thread(() =>
        {
            form = new MainForm(new PipeClient(name, requireServiceSession: false));
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Runs the read on the UI thread and waits for it, since the form's controls belong to
        // that thread.
        T On<T>(Func<T> read) => (T)form!.Invoke(read);
        // Preset entries match by Name, which holds their id; bar buttons match by Text.
        ToolStripButton Button(string text) => On(() => form!.Controls.OfType<ToolStrip>()
            .SelectMany(s => s.Items.OfType<ToolStripButton>()).FirstOrDefault(b => b.Name == text || b.Text == text))!;
        void Until(Func<bool> done)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(20); !done(); Thread.Sleep(100))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException();
            }
        }

        try
        {
            Until(() => form is { IsHandleCreated: true });
            Until(() => Button("lab") is not null);
            // The data root ships syvaza as active; the saved "Lab" is listed under the id lab.
            Assert.Equal("SyvaZa  (active)", Button("syvaza").Text);

            On(() => { Button("lab").PerformClick(); return 0; });
            Until(() => Button("lab").Checked);
            On(() => { Button("Activate").PerformClick(); return 0; });
            // The store changes before the editor's refresh completes, so the list text is awaited
            // separately.
            Until(() => store.ActiveId == "lab");

            Until(() => Button("lab").Text == "Lab  (active)");
            Assert.Equal("'lab' is the active preset.", On(() => form!.Controls.OfType<StatusStrip>().Single().Items[0].Text));
        }
        finally
        {
            // Closing through Invoke ends Application.Run on the UI thread; the server is
            // cancelled only after that thread has exited.
            form?.Invoke(new Action(form.Close));
            ui.Join();
            stop.Cancel();
        }
    }
}
