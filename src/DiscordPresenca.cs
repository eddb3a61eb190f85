using System;
using System.Threading;
using DiscordRPC;

namespace Selvavia
{
    /// Status do jogador no Discord enquanto o jogo roda ("Jogando Selvavia").
    /// O id do aplicativo e do servidor: "discord" no config.json; sem ele
    /// nao faz nada. Best-effort: sem Discord aberto o jogo segue normal.
    static class DiscordPresenca
    {
        static readonly object trava = new object();
        static DiscordRpcClient atual;

        public static void Iniciar(Func<bool> jogoRodando)
        {
            try
            {
                string id = Pastas.Config("discord");
                if (string.IsNullOrEmpty(id)) return;
                DiscordRpcClient c;
                lock (trava)
                {
                    //um JOGAR novo troca o cliente do anterior
                    if (atual != null) atual.Dispose();
                    c = atual = new DiscordRpcClient(id);
                    c.Initialize();
                    c.SetPresence(new RichPresence
                    {
                        Details = "Jogando Selvavia",
                        Timestamps = Timestamps.Now
                    });
                }
                //confere o jogo a cada 15 s fora da UI; fechou = limpa o
                //status (so se esse cliente ainda e o atual)
                new Thread(delegate()
                {
                    try { do Thread.Sleep(15000); while (jogoRodando()); }
                    catch {}
                    lock (trava)
                        try
                        {
                            if (atual != c) return;
                            atual = null;
                            c.ClearPresence();
                            c.Dispose();
                        }
                        catch {}
                }) { IsBackground = true }.Start();
            }
            catch {}
        }
    }
}
