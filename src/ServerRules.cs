using System.Collections.Generic;

namespace ValheimHUD
{
    // Regra do servidor para os slots extras: o servidor manda o seu SlotsEnabled a cada cliente
    // (routed RPC); jogando solo ou hospedando, vale o cfg local.
    internal static class ServerRules
    {
        const string Rpc = "ValheimHUD_SlotsRule";
        static ZNet _net;                   // sessão atual (um ZNet novo esquece a regra antiga)
        static ZRoutedRpc _rpc;             // instância onde o handler está registrado
        static bool? _fromServer;           // última regra recebida; null = nenhuma ainda
        static bool _changed;               // uma regra recebida mudou SlotsAllowed: Tick reavalia
        static readonly HashSet<long> Sent = new HashSet<long>();   // peers que já receberam

        /// <summary>Slots extras permitidos: o cfg local no servidor/solo, a regra do servidor num cliente.</summary>
        public static bool SlotsAllowed
        {
            get
            {
                bool local = Plugin.SlotsEnabled.Value;
                var net = ZNet.instance;
                if (net == null || net.IsServer()) return local;
                return _fromServer ?? local;
            }
        }

        /// <summary>No servidor: manda o SlotsEnabled atual a todos os peers.</summary>
        public static void Broadcast()
        {
            var net = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            if (net == null || rpc == null || !net.IsServer()) return;
            rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, Rule());
        }

        public static void Tick()
        {
            var net = ZNet.instance;
            if (!ReferenceEquals(net, _net))
            {
                // Nova sessão: a regra e a lista de peers do servidor antigo não valem mais.
                _net = net;
                _fromServer = null;
                _changed = false;
                Sent.Clear();
            }
            var rpc = ZRoutedRpc.instance;
            if (net == null || rpc == null) return;
            if (!ReferenceEquals(rpc, _rpc))
            {
                // The game refuses a name registered twice on one instance, so once per instance.
                _rpc = rpc;
                rpc.Register<ZPackage>(Rpc, OnRule);
                Sent.Clear();
            }
            if (net.IsServer())
            {
                var peers = net.GetPeers();
                // Peers that left are forgotten, so one that comes back gets the rule again; a uid of 0 is
                // a peer not yet identified.
                Sent.RemoveWhere(uid => !peers.Exists(p => p.m_uid == uid));
                foreach (var p in peers)
                    if (p.m_uid != 0 && Sent.Add(p.m_uid)) rpc.InvokeRoutedRPC(p.m_uid, Rpc, Rule());
            }
            else if (_changed)
            {
                _changed = false;
                ExtraSlots.Reevaluate();
            }
        }

        static ZPackage Rule()
        {
            var pkg = new ZPackage();
            pkg.Write(Plugin.SlotsEnabled.Value);
            return pkg;
        }

        // Só o cliente obedece: o servidor também recebe o próprio Everybody e ignora.
        static void OnRule(long sender, ZPackage pkg)
        {
            bool rule = pkg.ReadBool();
            var net = ZNet.instance;
            if (net == null || net.IsServer()) return;
            bool before = SlotsAllowed;
            _fromServer = rule;
            if (SlotsAllowed != before) _changed = true;
        }
    }
}
