/*
 * Tests the path from preset and data to pixels. FieldFormatter.Build turns a preset's fields, a
 * machine snapshot and a session into rows of text lines, each with a threshold level, and
 * FieldFormatter.Level picks that level. OverlayRenderer.Render draws the rows and an optional
 * logo into a bitmap whose size follows its content, and OverlayRenderer.Place positions that
 * block inside a screen area by anchor and scale. LogoImage encodes a PNG file to text, scaling
 * large images down, and decodes it back. Machine and With build fixed inputs so the expected
 * texts can be written out.
 */
using System.Drawing.Imaging;
using DeskInfo.Contracts.Data;
using DeskInfo.Contracts.Presets;
using DeskInfo.Render;

namespace DeskInfo.Tests;

public class RenderTests
{
    /// <summary>
    /// SessionId 3 is what the SessionId row must show as text.
    /// </summary>
    private static readonly SessionInfo Session = new() { UserName = "LAB\\ann", SessionId = 3 };

    /// <summary>
    /// Fixed figures: CPU at 85 %, RAM half used, and C: with 4 GiB free of 100 GiB; only the
    /// adapters change per test.
    /// </summary>
    private static MachineSnapshot Machine(params AdapterInfo[] adapters) => new()
    {
        HostName = "PC-1",
        CpuPercent = 85,
        RamTotalBytes = 100,
        RamUsedBytes = 50,
        Volumes = [new VolumeInfo { Name = "C:\\", TotalBytes = 100L << 30, FreeBytes = 4L << 30 }],
        Adapters = [.. adapters],
    };

    /// <summary>
    /// FieldCatalog.Create gives each kind its default settings, including the thresholds the first
    /// test relies on.
    /// </summary>
    private static Preset With(params FieldKind[] kinds) => new() { Name = "t", Fields = kinds.Select(k => FieldCatalog.Create(k)).ToList() };

    [Fact]
    public void RowsShowTheMachineWithThresholdLevels()
    {
        var rows = FieldFormatter.Build(With(FieldKind.Hostname, FieldKind.Cpu, FieldKind.Ram, FieldKind.Storage, FieldKind.SessionId),
            Machine(new AdapterInfo { Name = "eth0", IPv4 = ["10.0.0.5"] }), Session);

        Assert.Equal("PC-1", rows[0].Lines.Single().Text);
        // CPU rises: 85 lies past the warning 80 but below the critical 95.
        Assert.Equal(ValueLevel.Warning, rows[1].Lines.Single().Level);
        // RAM at 50 % stays below the default thresholds.
        Assert.Equal(ValueLevel.Normal, rows[2].Lines.Single().Level);
        // Storage falls: 4 % free lies below the critical 5.
        Assert.Equal(("C: 4.0 GB free of 100 GB (4 %)", ValueLevel.Critical), (rows[3].Lines[0].Text, rows[3].Lines[0].Level));
        Assert.Equal("3", rows[4].Lines.Single().Text);
    }

    [Fact]
    public void AdapterNamesOnlyWithSeveralAdaptersAndDashForNothing()
    {
        var preset = With(FieldKind.IpAddress, FieldKind.MacAddress);
        // Only eth0 has an address here, so its line carries no adapter name; neither adapter has
        // a MAC, so that row shows "-".
        var one = FieldFormatter.Build(preset, Machine(new AdapterInfo { Name = "eth0", IPv4 = ["10.0.0.5"] }, new AdapterInfo { Name = "wlan0" }), Session);
        var two = FieldFormatter.Build(preset, Machine(new AdapterInfo { Name = "eth0", IPv4 = ["10.0.0.5"] }, new AdapterInfo { Name = "wlan0", IPv6 = ["fd00::1"] }), Session);

        Assert.Equal("10.0.0.5", one[0].Lines.Single().Text);
        Assert.Equal("-", one[1].Lines.Single().Text);
        // With two adapters holding addresses, each line names its adapter in brackets.
        Assert.Equal(new[] { "10.0.0.5 (eth0)", "fd00::1 (wlan0)" }, two[0].Lines.Select(l => l.Text).ToArray());
    }

    [Fact]
    public void LevelsFollowTheThresholdDirectionInclusively()
    {
        var cpu = new FieldSettings { Kind = FieldKind.Cpu, Warning = 80, Critical = 90 };
        var disk = new FieldSettings { Kind = FieldKind.Storage, Warning = 15, Critical = 5 };

        // Bounds are inclusive: reaching 90 is Critical, reaching 80 Warning, and 79 stays Normal.
        Assert.Equal(ValueLevel.Critical, FieldFormatter.Level(cpu, 90));
        Assert.Equal(ValueLevel.Warning, FieldFormatter.Level(cpu, 80));
        Assert.Equal(ValueLevel.Normal, FieldFormatter.Level(cpu, 79));
        // Storage has its warning above its critical value, so falling to 15 is Warning and to 5
        // Critical.
        Assert.Equal(ValueLevel.Warning, FieldFormatter.Level(disk, 15));
        Assert.Equal(ValueLevel.Critical, FieldFormatter.Level(disk, 5));
        // A field with no thresholds stays Normal however large the value.
        Assert.Equal(ValueLevel.Normal, FieldFormatter.Level(new FieldSettings { Kind = FieldKind.Uptime }, 1e9));
    }

    [Fact]
    public void OverlayGrowsWithRowsAndLogoAndIsPlacedByAnchor()
    {
        var preset = With(FieldKind.Hostname, FieldKind.Cpu);
        var rows = FieldFormatter.Build(preset, Machine(), Session);
        using var logo = new Bitmap(40, 40);

        // The third argument is the scale, the fourth the logo bitmap, or null for none.
        using var one = OverlayRenderer.Render(preset, rows.Take(1).ToList(), 1f, null);
        using var two = OverlayRenderer.Render(preset, rows, 1f, null);
        preset.Logo.Placement = LogoPlacement.Left;
        using var withLogo = OverlayRenderer.Render(preset, rows, 1f, logo);

        Assert.True(two.Height > one.Height);
        // A 40 pixel logo placed Left widens the block by at least its width.
        Assert.True(withLogo.Width >= two.Width + 40);

        var area = new Rectangle(0, 0, 1000, 800);
        var block = new Size(100, 50);
        // Worked numbers: TopRight gives x = 1000 - 100 - 24 = 876 and y = 24; Center gives (1000
        // - 100) / 2 = 450 and (800 - 50) / 2 = 375; BottomLeft at scale 2 gives 48 and 800 - 50 -
        // 48 = 702, so the 24 pixel margin doubles with the scale.
        Assert.Equal(new Point(876, 24), OverlayRenderer.Place(block, area, new PresetLayout { Anchor = ScreenAnchor.TopRight }, 1f));
        Assert.Equal(new Point(450, 375), OverlayRenderer.Place(block, area, new PresetLayout { Anchor = ScreenAnchor.Center }, 1f));
        Assert.Equal(new Point(48, 702), OverlayRenderer.Place(block, area, new PresetLayout { Anchor = ScreenAnchor.BottomLeft }, 2f));
    }

    [Fact]
    public void LogoRoundTripsCappedAt1024()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        // A 2048 by 512 image, larger than the 1024 cap, filled with one colour so any pixel can
        // be checked.
        using (var big = new Bitmap(2048, 512))
        {
            using (var g = Graphics.FromImage(big)) g.Clear(Color.Red);
            big.Save(file, ImageFormat.Png);
        }

        try
        {
            using var decoded = LogoImage.Decode(LogoImage.EncodeFile(file));

            // Scaling keeps the 4 to 1 ratio: 2048 by 512 becomes 1024 by 256.
            Assert.Equal(new Size(1024, 256), decoded!.Size);
            Assert.Equal(Color.Red.ToArgb(), decoded.GetPixel(512, 128).ToArgb());
            // Input that yields no image makes Decode return null instead of throwing.
            Assert.Null(LogoImage.Decode("bm90IGFuIGltYWdl"));
        }
        finally
        {
            // The temp file is removed even when an assert fails.
            File.Delete(file);
        }
    }
}
