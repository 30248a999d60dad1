/*
 * Checks that the RDCMan and mRemoteNG importers turn a connection file given as a string into a
 * list of root ConnectionNode objects. Each test feeds XML straight to a static Read method and
 * inspects the returned tree, its node kinds, host and port values, and the defaults every
 * imported server is given.
 */
using RdpMAN.Models;
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

public class ImporterTests
{
    [Fact]
    public void RdgGroupsBecomeNestedFoldersAndServersKeepTheirPort()
    {
        // The file element's own name "Dosya" is never returned: the roots are the file's
        // children, a group first and a bare server after it.
        var nodes = RdcManImporter.Read("""
            <RDCMan programVersion="2.7" schemaVersion="3"><file>
              <properties><name>Dosya</name></properties>
              <group><properties><name>Web</name></properties>
                <group><properties><name>Iç</name></properties>
                  <server><properties><displayName>Ön yüz</displayName><name>web01</name></properties>
                    <connectionSettings inherit="None"><port>3390</port></connectionSettings>
                    <logonCredentials><password>gizli</password></logonCredentials></server>
                </group>
              </group>
              <server><properties><name>db01</name></properties></server>
            </file></RDCMan>
            """);

        // Order follows the document, so the group comes before the top-level server.
        Assert.Equal(["Web", "db01"], nodes.Select(node => node.Name));
        Assert.True(nodes[0].IsFolder);
        var inner = Assert.Single(nodes[0].Children);
        Assert.True(inner.IsFolder);
        var web = Assert.Single(inner.Children);
        // The displayName becomes the node name and the properties name becomes the host. The port
        // comes from connectionSettings marked inherit="None". Protocol, 1920x1080 at 16 bits and
        // the Offline state are the same for every imported server.
        Assert.Equal(("Ön yüz", "web01", 3390, ConnectionProtocol.Rdp, 1920, 1080, 16, ConnectionState.Offline),
            (web.Name, web.Host, web.Port, web.Protocol, web.DesktopWidth, web.DesktopHeight, web.ColorDepth, web.State));
        // A server with no connectionSettings falls back to port 3389.
        Assert.Equal(("db01", 3389, false), (nodes[1].Host, nodes[1].Port, nodes[1].IsFolder));
    }

    [Fact]
    public void OlderRdgKeepsNamesStraightUnderTheElements()
    {
        // In the older schema 1 layout, name and displayName sit directly under server rather than
        // inside properties, while the group still uses properties.
        var nodes = RdcManImporter.Read("""
            <RDCMan schemaVersion="1"><version>2.2</version><file>
              <properties><name>Dosya</name></properties>
              <group><properties><name>Eski</name></properties>
                <server><name>app01</name><displayName>Uygulama</displayName><connectionSettings inherit="FromParent" /></server>
              </group>
            </file></RDCMan>
            """);

        var server = Assert.Single(Assert.Single(nodes).Children);
        // The connectionSettings element here inherits from its parent and has no port, so the
        // default 3389 is kept.
        Assert.Equal(("Eski", "Uygulama", "app01", 3389), (nodes[0].Name, server.Name, server.Host, server.Port));
    }

    [Fact]
    public void MRemoteConnectionsComeFlatWithTheirProtocolsAndOthersAreLeftOut()
    {
        // The Container node is not returned. Its connections appear at the root beside the
        // top-level one.
        var nodes = MRemoteImporter.Read("""
            <mrng:Connections xmlns:mrng="http://mremoteng.org" Name="Connections" ConfVersion="2.6">
              <Node Name="Ofis" Type="Container" Protocol="RDP">
                <Node Name="Masa" Type="Connection" Hostname="10.0.0.5" Port="3389" Protocol="RDP" Password="x" />
                <Node Name="Kutu" Type="Connection" Hostname="box" Port="2222" Protocol="SSH2" />
              </Node>
              <Node Name="Ekran" Type="Connection" Hostname="vnc1" Port="5901" Protocol="VNC" />
              <Node Name="Tel" Type="Connection" Hostname="old" Port="23" Protocol="Telnet" />
            </mrng:Connections>
            """);

        // Protocol names are mapped to lower-case values, with SSH2 becoming "ssh". The Telnet
        // entry "Tel" is absent from the result.
        Assert.Equal([("Masa", "10.0.0.5", 3389, "rdp"), ("Kutu", "box", 2222, "ssh"), ("Ekran", "vnc1", 5901, "vnc")],
            nodes.Select(node => (node.Name, node.Host, node.Port, node.Protocol)));
        // Every mRemoteNG entry gets the same non-folder defaults as an RDCMan server.
        Assert.All(nodes, node => Assert.Equal((false, 1920, 1080, 16, ConnectionState.Offline),
            (node.IsFolder, node.DesktopWidth, node.DesktopHeight, node.ColorDepth, node.State)));
    }
}
