/*
 * Checks how the server's rule on the extra slots travels over the routed RPC and overrides the
 * client's own setting. Client() turns the test world into a client with one dedicated server
 * peer. Rule() delivers a rule package as if that server had sent it. SentTo() decodes each bool
 * the plugin sent to a given peer, so the server test can compare the rule history of each peer in
 * order.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimHUD.Tests;

public class ServerRulesTests : World
{
    /// <summary>
    /// The method name both sides use; SentTo filters on it, so other calls to the same peer are
    /// not counted.
    /// </summary>
    const string Rpc = "ValheimHUD_SlotsRule";
    const long Server = 900;
    const int BagRows = 4;

    static void Client()
    {
        ZNet.instance.SetRole(false, false);
        ZNet.instance.AddPeer(Server, "Dedicated", true);
        // One frame lets per-frame code see the new role and peer before the test goes on.
        Engine.Run(1);
    }

    static bool Rule(bool on)
    {
        var pkg = new ZPackage();
        pkg.Write(on);
        // Deliver reports whether a handler took the call; the tests assert true, so a missing
        // registration fails at this point.
        bool handled = ZRoutedRpc.instance.Deliver(Server, Rpc, pkg);
        Engine.Run(1);
        return handled;
    }

    /// <summary>
    /// Each matching call carries a ZPackage as its first argument; a new package is built from its
    /// bytes and read, giving the bools sent to that peer in order.
    /// </summary>
    static bool[] SentTo(long uid) => ZRoutedRpc.instance.Sent.Where(s => s.target == uid && s.method == Rpc)
        .Select(s => new ZPackage(((ZPackage)s.args[0]).GetArray()).ReadBool()).ToArray();

    [Fact]
    public void J20_client_the_servers_off_sends_the_extra_rows_home_with_a_message()
    {
        Client();
        var inv = P.GetInventory();
        var helmet = Item("HelmetLeather");
        P.EquipItem(helmet);
        Engine.Run(1);
        // With slots on, the worn helmet sits in the first extra row, just below the 4 bag rows (y
        // = 4).
        Assert.Equal(BagRows, helmet.m_gridPos.y);

        Assert.True(Rule(false));
        Assert.False(ExtraSlots.Active);
        Assert.Equal(BagRows, inv.GetHeight());
        // Only rows 0..3 may hold items once the rule is off, yet the helmet stays worn.
        Assert.All(inv.GetAllItems(), i => Assert.InRange(i.m_gridPos.y, 0, BagRows - 1));
        Assert.True(P.IsItemEquiped(helmet));
        Assert.Equal("The server disabled the extra slots: items went back to your bag.", MessageHud.instance.m_lastCenterMessage);
    }

    [Fact]
    public void J20_client_own_setting_until_the_server_speaks_then_ignored_and_a_new_session_starts_over()
    {
        Set(Plugin.SlotsEnabled, false);
        Client();
        Assert.False(ExtraSlots.Active);
        Assert.True(Rule(true));
        Assert.True(ExtraSlots.Active);
        // Once the server has spoken, toggling the local setting leaves Active unchanged.
        Set(Plugin.SlotsEnabled, true);
        Set(Plugin.SlotsEnabled, false);
        Assert.True(ExtraSlots.Active);

        // A fresh boot is a new session, so the local false setting applies again until the server
        // sends.
        GameScene.Boot();
        Client();
        Assert.False(ExtraSlots.Active);
        Assert.True(Rule(true));
        Assert.True(ExtraSlots.Active);
    }

    [Fact]
    public void J20_server_sends_the_rule_to_each_new_peer_once_and_a_cfg_reload_to_everybody()
    {
        ZNet.instance.SetRole(true, true);
        ZNet.instance.AddPeer(7, "Astrid");
        Engine.Run(2);
        Assert.Equal(new[] { true }, SentTo(7));

        var text = File.ReadAllText(Host.CfgPath);
        // Flips only the first "Ativado = true" found in the [8 - Slots] section to false, so the
        // reload turns the server's rule off.
        text = new Regex(@"(\[8 - Slots\][^\[]*?Ativado = )true").Replace(text, "${1}false", 1);
        File.WriteAllText(Host.CfgPath, text);
        Plugin.Cfg.Reload();
        ZNet.instance.AddPeer(8, "Bjorn");
        Engine.Run(2);
        // The reload broadcasts once to everybody, the newly joined peer 8 gets false directly,
        // and peer 7 gets nothing new.
        Assert.Equal(new[] { false }, SentTo(ZRoutedRpc.Everybody));
        Assert.Equal(new[] { false }, SentTo(8));
        Assert.Equal(new[] { true }, SentTo(7));
        Assert.False(ExtraSlots.Active);

        // Astrid leaves as Sigrid joins, then comes back: she gets the rule again.
        ZNet.instance.RemovePeer(7);
        ZNet.instance.AddPeer(9, "Sigrid");
        Engine.Run(1);
        ZNet.instance.AddPeer(7, "Astrid");
        Engine.Run(1);
        // Peer 7 now has its first true and, on rejoining, the current false; peer 9 joining in
        // between must not count as peer 7's return.
        Assert.Equal(new[] { true, false }, SentTo(7));
    }
}
