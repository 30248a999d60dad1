/*
 * Covers three text-producing services: the daily, size-capped log file sink, the log sanitizer
 * that masks secrets, and the catalogue export and import round trip. The sink and sanitizer tests
 * drive Serilog types directly. The catalogue test exports a two-level tree and imports the same
 * text twice into one list.
 */
using RdpMAN.Models;
using RdpMAN.Services;
using RdpMAN.Services.Logging;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace RdpMAN.Tests;

public class LoggingAndCatalogTextTests
{
    /// <summary>
    /// Builds a bare Information-level event stamped now, with no exception and no properties,
    /// whose message is the parsed template text.
    /// </summary>
    private static LogEvent Event(string text) =>
        new(DateTimeOffset.Now, LogEventLevel.Information, null, new MessageTemplateParser().Parse(text), []);

    [Fact]
    public void SinkWritesTheDaysFileAndGoesOnInTheNextPartWhenFull()
    {
        var folder = Path.Combine(TestHome.Root, "logs-" + Guid.NewGuid().ToString("N")[..6]);
        // With a 200-byte cap, the first 120-character line fits in part 1. The second would push
        // the file past 200 bytes, so it must start part 2.
        var sink = new DaySizedFileSink(folder, maxBytes: 200);
        sink.Emit(Event(new string('x', 120)));
        sink.Emit(Event(new string('y', 120)));

        // File names come from the date and a part number starting at 1, so the test finds both
        // parts the same way the sink names them.
        var first = Path.Combine(folder, DaySizedFileSink.NameFor(DateTime.Now.Date, 1));
        var second = Path.Combine(folder, DaySizedFileSink.NameFor(DateTime.Now.Date, 2));
        // Each line carries the three-letter level tag in brackets before the message.
        Assert.Contains("[INF] " + new string('x', 120), File.ReadAllText(first));
        Assert.Contains(new string('y', 120), File.ReadAllText(second));
    }

    [Fact]
    public void SanitizerMasksKeyPasswordAndLongHex()
    {
        var hex = new string('A', 64);
        // Three forms are masked. The quoted 64-hex key after "key =" becomes key=*** with the
        // spaces around '=' dropped. The password value stops at the next space. A free-standing
        // 64-character hex run is masked too.
        var clean = LogSanitizer.Clean($"PRAGMA key = '{hex}'; password=hunter2 anahtar {hex}");
        Assert.Equal("PRAGMA key=***; password=*** anahtar ***", clean);
    }

    [Fact]
    public void ExportThenImportKeepsTreeAndSkipsDuplicates()
    {
        // The '|' and non-ASCII letters in the folder name check that the export format carries
        // such characters through unchanged.
        var inner = new ConnectionNode { Id = "222222", Name = "İç|klasör", IsFolder = true };
        inner.Children.Add(new ConnectionNode { Name = "ssh1", Host = "10.0.0.5", Port = 2222, Protocol = "ssh" });
        var outer = new ConnectionNode { Id = "111111", Name = "Dış", IsFolder = true };
        outer.Children.Add(inner);
        outer.Children.Add(new ConnectionNode { Name = "vnc1", Host = "pc", Port = 5901, Protocol = "vnc" });
        var text = ClientCatalog.Export([outer, new ConnectionNode { Name = "rdp1", Host = "srv", Port = 3389 }]);

        var roots = new List<ConnectionNode>();
        // Importing the same text a second time adds nothing, so the root count stays at 2 and no
        // folder is doubled.
        ClientCatalog.Import(text, roots);
        ClientCatalog.Import(text, roots);

        Assert.Equal(2, roots.Count);
        var dis = roots[0];
        // Folder ids survive the round trip unchanged.
        Assert.Equal(("111111", "Dış"), (dis.Id, dis.Name));
        var ic = Assert.Single(dis.Children, node => node.IsFolder);
        Assert.Equal("İç|klasör", ic.Name);
        var ssh = Assert.Single(ic.Children);
        Assert.Equal(("ssh1", "10.0.0.5", 2222, "ssh"), (ssh.Name, ssh.Host, ssh.Port, ssh.Protocol));
        var vnc = Assert.Single(dis.Children, node => !node.IsFolder);
        Assert.Equal((5901, "vnc"), (vnc.Port, vnc.Protocol));
        // The root node was built without a Protocol, and it comes back as "rdp".
        Assert.Equal(("rdp1", "rdp"), (roots[1].Name, roots[1].Protocol));
    }
}
