/*
 * Tests the craft audit: clients send versioned reports over RHSQOL_CraftAudit_v1, and the server
 * writes one timestamped line per valid report to a UTF-8 file under SolvaVikLogs in the test
 * root. Reports come either from the Host "craft" command or from Report, which writes the fields
 * in wire order. Lines requires exactly one file, named for the current UTC date.
 */
using System.IO;
using Xunit;

public sealed class CraftAuditTests : PluginTest
{
    private const string Rpc = "RHSQOL_CraftAudit_v1";
    /// <summary>
    /// Each line starts with an ISO-8601 UTC timestamp with milliseconds, followed by " | ".
    /// </summary>
    private const string Stamp = @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}Z \| ";

    private string Folder => Path.Combine(Root, "SolvaVikLogs");

    private string[] Lines()
    {
        string file = Assert.Single(Directory.GetFiles(Folder));
        Assert.Equal("CraftingAudit-" + System.DateTime.UtcNow.ToString("yyyy-MM-dd") + ".log", Path.GetFileName(file));
        return File.ReadAllLines(file, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Field order is version, action, item key, display name, amount, old and new quality, then
    /// station; the version defaults to 1.
    /// </summary>
    private static ZPackage Report(string action, string key, string display, int amount, int oldLevel, int newLevel, int version = 1)
    {
        var report = new ZPackage();
        report.Write(version);
        report.Write(action);
        report.Write(key);
        report.Write(display);
        report.Write(amount);
        report.Write(oldLevel);
        report.Write(newLevel);
        report.Write("Forge");
        return report;
    }

    [Fact]
    public void CraftReportBecomesOneAuditLine()
    {
        Start();
        Run("join 1 Ann 0 0", "craft 1 CRAFT $item_sword_bronze 1 0 1 Forge Bronze sword");
        Assert.Matches(Stamp + "CRAFT \\| player=\"Ann\" \\| host=\"client1.localhost\" \\| item=\"Bronze sword\" \\| " +
                       "itemKey=\"\\$item_sword_bronze\" \\| qty=1 \\| station=\"Forge\"$", Assert.Single(Lines()));
    }

    [Fact]
    public void UpgradeUnsafeTextAndPeerWithoutHostNameStayOneLineEach()
    {
        Start();
        Run("join 1 Ann 0 0", "craft 1 UPGRADE $item_sword_bronze 1 1 2 Forge Bronze sword");
        // The display "A|B\r\nC\"D" is logged as "A/B  C'D": the bar becomes a slash, CR and LF
        // each become a space, and the double quote becomes a single quote.
        ZRoutedRpc.instance.Receive(1, Rpc, Report("CRAFT", "$item_x", "A|B\r\nC\"D", 3, 0, 0));
        // Peer 5 has no host name and shares Ann's character id, so its line shows peer=5 in place
        // of host.
        ZNet.instance.AddPeer(new ZNetPeer(null, 5, "Cy") { m_characterID = Host.Peer(1).m_characterID });
        ZRoutedRpc.instance.Receive(5, Rpc, Report("CRAFT", "$item_x", "Axe", 2, 0, 0));
        string[] lines = Lines();
        Assert.Equal(3, lines.Length);
        Assert.Matches(Stamp + "UPGRADE \\| player=\"Ann\" .* \\| quality=1->2 \\| station=\"Forge\"$", lines[0]);
        Assert.Matches(Stamp + "CRAFT \\| player=\"Ann\" \\| host=\"client1.localhost\" \\| item=\"A/B  C'D\" \\| itemKey=\"\\$item_x\" \\| qty=3 \\|", lines[1]);
        Assert.Matches(Stamp + "CRAFT \\| player=\"Cy\" \\| peer=5 \\| item=\"Axe\" \\| itemKey=\"\\$item_x\" \\| qty=2 \\|", lines[2]);
    }

    [Fact]
    public void InvalidReportsWriteNothing()
    {
        Start();
        // Each report is rejected: an unknown action, quantity 0, quantity 10001, quality 101, a
        // peer that has left, and a peer that never joined.
        Run("join 1 Ann 0 0", "join 2 Bob 0 0", "leave 2",
            "craft 1 SMELT $item_x 1 0 1 Forge Ingot",
            "craft 1 CRAFT $item_x 0 0 1 Forge None",
            "craft 1 CRAFT $item_x 10001 0 1 Forge Many",
            "craft 1 UPGRADE $item_x 1 1 101 Forge High",
            "craft 2 CRAFT $item_x 1 0 1 Forge Gone",
            "craft 3 CRAFT $item_x 1 0 1 Forge Stranger");
        ZRoutedRpc.instance.Receive(1, Rpc, Report("CRAFT", " ", "Blank key", 1, 0, 0));
        ZRoutedRpc.instance.Receive(1, Rpc, Report("CRAFT", "$item_x", "Later", 1, 0, 0, version: 2));
        Assert.False(Directory.Exists(Folder));

        // This report stops after the action field; the server logs it as malformed and writes no
        // file.
        var cut = new ZPackage();
        cut.Write(1);
        cut.Write("CRAFT");
        ZRoutedRpc.instance.Receive(1, Rpc, cut);
        Assert.Contains("[RHSQOL CraftAudit] Rejected malformed craft report", Output);
        Assert.False(Directory.Exists(Folder));
    }

    [Fact]
    public void DisabledAuditWritesNothing()
    {
        Start(false, "[CraftAudit]", "Enabled = false");
        Run("join 1 Ann 0 0", "craft 1 CRAFT $item_sword_bronze 1 0 1 Forge Bronze sword");
        Assert.False(Directory.Exists(Folder));
        Assert.DoesNotContain("CraftAudit]", Output);
    }
}
