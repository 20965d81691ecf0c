/*
 * Checks that HeaderParser.Parse reads the serial id and partner list for an alias from an XML
 * header file, and gives an empty result when the file is missing.
 */
using Microsoft.Extensions.Logging.Abstractions;
using MiveRel.Service.Client.SYLERIX;

namespace MiveRel.Tests;

public class HeaderParserTests
{
    [Fact]
    public void ReadsSerialAndPartnersFromAWindowsFormPath()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "headers"));
        File.WriteAllText(Path.Combine(dir, "headers", "h.xml"),
            "<header><serial_id>SER1</serial_id><node name=\"iqn.2008-08.com.miverelsoftware:127.0.0.2-disk\"/><node name=\"127.0.0.3-disk\"/></header>");

        // The file was written under lowercase "headers" but is read through a backslash path
        // spelled "Headers". The parser must resolve that Windows-form path onto the real folder.
        var info = HeaderParser.Parse(dir + @"\Headers\h.xml", "disk", NullLogger.Instance);

        Assert.Equal("SER1", info.SerialId);
        var partner = Assert.Single(info.Partners);
        Assert.Equal(("127.0.0.2", "disk", "SER1"), (partner.NodeIp, partner.Alias, partner.Device.SerialId));
    }

    [Fact]
    public void MissingFileGivesAnEmptyHeader()
    {
        var info = HeaderParser.Parse(Path.Combine(Path.GetTempPath(), "no-such-header.xml"), "disk", NullLogger.Instance);
        Assert.Equal("", info.SerialId);
        Assert.Empty(info.Partners);
    }
}
