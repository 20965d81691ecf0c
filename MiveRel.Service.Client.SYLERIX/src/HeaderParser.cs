/*
 * Loads an XML header file from a fixed folder and builds a HeaderInfo with its serial_id and one
 * partner target per matching node element. Errors are logged instead of thrown, so callers always
 * get a result back.
 */
using Microsoft.Extensions.Logging;
using MiveRel.Service.Client.Common.Types;
using System.Xml.Linq;

namespace MiveRel.Service.Client.SYLERIX;

internal class HeaderParser
{
    const string HeadersFolder = "/opt/miverel/miverel-virtual-san/drive_c/miverel";
    private const string IqnPrefix = "iqn.2008-08.com.miverelsoftware:";

    public static HeaderInfo Parse(string header, string alias, ILogger logger)
    {
        HeaderInfo info = new HeaderInfo();
        try
        {
            // Backslashes become slashes and the Headers folder name is lowercased, so
            // Headers\a.xml resolves to .../headers/a.xml on a case-sensitive file system.
            string path = Path.Combine(HeadersFolder, header).Replace('\\', '/').Replace("/Headers/", "/headers/");
            logger.LogInformation("Header file: " + path);

            string xmltext = File.ReadAllText(path);

            XDocument xdoc = XDocument.Parse(xmltext);

            // First throws when there is no serial_id element, and the catch below handles it.
            info.SerialId = xdoc.Descendants("serial_id")?.First()?.Value ?? string.Empty;
            IEnumerable<XElement> targets = xdoc.Descendants("node");
            foreach (XElement mivereltarget in targets)
            {
                string? iqn = mivereltarget.Attribute("name")?.Value;
                if (!string.IsNullOrEmpty(iqn) && iqn.StartsWith(IqnPrefix))
                {
                    logger.LogInformation("Add partner from header [IQN: " + iqn + "]");
                    info.Partners.Add(CreateMiverelTarget(iqn, alias, info.SerialId));
                }
            }
            return info;
        }
        catch (Exception ex)
        {
            logger.LogError("Parse error: " + ex.Message + ", " + ex.StackTrace);
            // Returns whatever was filled in before the failure, which may be empty.
            return info;
        }
    }

    private static MiverelTarget CreateMiverelTarget(string iqn, string alias, string serialId)
    {
        return new MiverelTarget()
        {
            Alias = alias,
            Name = iqn,
            NodeIp = iqn.Split(':')[1].Split('-')[0],
            Device = new MiverelDevice()
            {
                SerialId = serialId
            },
            Partners = []
        };
    }
}
