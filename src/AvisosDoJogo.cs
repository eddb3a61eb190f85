using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Selvavia
{
    /// Avisos do servidor pro jogador enquanto o jogo roda: pergunta ao
    /// abrir o jogo e a cada minuto, e mostra cada aviso novo uma vez num
    /// balao da bandeja. Best-effort: falha aqui nunca atrapalha o jogo.
    static class AvisosDoJogo
    {
        // cada Iniciar soma 1; o laco de um Iniciar antigo para sozinho
        static int geracao = 0;
        // ids ja mostrados nesta execucao do launcher
        static readonly HashSet<string> vistos = new HashSet<string>();
        static readonly object trava = new object();

        // pastaJogo fica sem uso: os avisos vem so do servidor
        public static void Iniciar(string servidor, string token, string pastaJogo, Func<bool> jogoRodando)
        {
            servidor = (servidor ?? "").TrimEnd('/');
            if (servidor.Length == 0 || string.IsNullOrEmpty(token)) return;
            int minha = Interlocked.Increment(ref geracao);
            string url = servidor + "/v1/Selvavia/avisos?oauth_access_token=" + Uri.EscapeDataString(token);
            new Thread(delegate()
            {
                try
                {
                    //primeira pergunta ja na abertura, depois a cada 60 s
                    while (true)
                    {
                        try { Buscar(url); } catch { }
                        Thread.Sleep(60000);
                        if (minha != geracao || !jogoRodando()) return;
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        static void Buscar(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "SelvaviaLauncher/1.0";
            r.Timeout = 10000; r.Proxy = null;
            string json;
            using (WebResponse rp = r.GetResponse())
            using (StreamReader rd = new StreamReader(rp.GetResponseStream(), System.Text.Encoding.UTF8))
                json = rd.ReadToEnd();
            foreach (Match m in Regex.Matches(json,
                "\"id\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*,\\s*\"texto\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                lock (trava)
                    if (!vistos.Add(m.Groups[1].Value)) continue;
                Mostrar(Regex.Unescape(m.Groups[2].Value));
            }
        }

        //o NotifyIcon nasce e morre no thread da janela do launcher
        static void Mostrar(string texto)
        {
            if (Application.OpenForms.Count == 0) return;
            Form f = Application.OpenForms[0];
            f.BeginInvoke((MethodInvoker)delegate
            {
                NotifyIcon ni = new NotifyIcon();
                ni.Icon = f.Icon ?? SystemIcons.Information;
                ni.BalloonTipTitle = "Selvavia";
                ni.BalloonTipText = texto;
                ni.Visible = true;
                ni.ShowBalloonTip(10000);
                //o balao some em ~10 s; 15 s depois (ou ao fechar a janela)
                //o icone sai da bandeja
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                FormClosedEventHandler fechou = null;
                EventHandler fim = delegate { t.Dispose(); ni.Dispose(); f.FormClosed -= fechou; };
                fechou = delegate { fim(null, null); };
                f.FormClosed += fechou;
                t.Interval = 15000; t.Tick += fim; t.Start();
            });
        }
    }
}
