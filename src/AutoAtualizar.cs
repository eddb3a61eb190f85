using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Selvavia
{
    /// Atualiza o PROPRIO Selvavia.exe com a versao nova do servidor:
    /// baixa, confere sha256, troca o arquivo (o que esta rodando vira
    /// .velho). Best-effort: em qualquer falha o launcher atual segue normal.
    static class AutoAtualizar
    {
        // avisado quando ha versao nova (p/ a janela nao abrir desatualizada)
        public static Action AoAtualizar;

        static string servidor = "";
        static readonly object trava = new object();

        public static void Init(string urlServidor)
        {
            servidor = (urlServidor ?? "").TrimEnd('/');
        }

        static string Sha(string arq)
        {
            using (FileStream fs = new FileStream(arq, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite, 1 << 20))
            using (SHA256 h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(fs))
                                   .Replace("-", "").ToLowerInvariant();
        }

        static string Marcador()
        {
            string d = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Selvavia");
            Directory.CreateDirectory(d);
            return Path.Combine(d, "launcher_update.txt");
        }

        //limpa o .velho que uma atualizacao anterior deixou (nao da pra
        //apagar o proprio exe enquanto ele esta rodando)
        public static void LimparVelho()
        {
            try { File.Delete(Application.ExecutablePath + ".velho"); }
            catch {}
        }

        /// Baixa + troca se houver versao nova. true = reiniciando (fechar ja).
        public static bool Verificar()
        {
            //um thread por vez: o bootstrap e o "Verificar" da janela chegam
            //juntos, e sem a trava os dois baixariam e trocariam o exe
            //ao mesmo tempo
            lock (trava)
                try
                {
                    string exe = Application.ExecutablePath;
                    if (servidor.Length == 0 || !string.Equals(
                        Path.GetFileName(exe), "Selvavia.exe",
                        StringComparison.OrdinalIgnoreCase)) return false;
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create(
                        servidor + "/download/launcher_manifesto");
                    r.UserAgent = "SelvaviaLauncher/1.0";
                    r.Timeout = 15000;
                    string json;
                    using (WebResponse rp = r.GetResponse())
                    using (StreamReader rd = new StreamReader(
                        rp.GetResponseStream(), System.Text.Encoding.UTF8))
                        json = rd.ReadToEnd();
                    Match m = Regex.Match(json,
                        "\"sha256\"\\s*:\\s*\"([0-9a-fA-F]{64})\"");
                    if (!m.Success) return false;
                    string naServidor = m.Groups[1].Value.ToLowerInvariant();
                    if (Sha(exe) == naServidor) return false;
                    //cooldown por hash: atualizacao que nao "pegou"
                    //nao vira reinicio a cada JOGAR
                    string marca = Marcador();
                    if (File.Exists(marca))
                    {
                        string[] v = File.ReadAllText(marca).Split('|');
                        long ts;
                        if (v.Length == 2 && v[0] == naServidor
                            && long.TryParse(v[1], out ts)
                            && DateTime.UtcNow.Ticks - ts < 6000000000L)
                            return false;
                    }
                    //Marca o intento ANTES de baixar, pra nao repetir se falhar
                    File.WriteAllText(marca, naServidor + "|"
                        + DateTime.UtcNow.Ticks);

                    string novo = exe + ".novo", velho = exe + ".velho";
                    HttpWebRequest r2 = (HttpWebRequest)WebRequest.Create(
                        servidor + "/download/launcher_exe");
                    r2.UserAgent = "SelvaviaLauncher/1.0";
                    r2.Timeout = 60000; r2.ReadWriteTimeout = 120000;
                    using (WebResponse rp2 = r2.GetResponse())
                    using (Stream s = rp2.GetResponseStream())
                    using (FileStream w = new FileStream(novo, FileMode.Create,
                        FileAccess.Write, FileShare.None))
                    {
                        byte[] b = new byte[1 << 16];
                        int n;
                        while ((n = s.Read(b, 0, b.Length)) > 0)
                            w.Write(b, 0, n);
                    }
                    if (Sha(novo) != naServidor)
                    {
                        try { File.Delete(novo); } catch {}
                        return false;
                    }
                    try { File.Delete(velho); } catch {}
                    File.Move(exe, velho);     // libera o nome, o atual vira .velho
                    try { File.Move(novo, exe); }
                    catch
                    {
                        try { File.Move(velho, exe); } catch {}
                        return false;
                    }
                    return true;
                }
                catch { return false; }
        }

        //bootstrap: checa atualizacao do proprio launcher sem bloquear abrir a
        //janela - se houver versao nova, baixa, troca e avisa.
        public static void VerificarEmSegundoPlano()
        {
            new Thread(() =>
            {
                if (Verificar() && AoAtualizar != null) AoAtualizar();
            }) { IsBackground = true }.Start();
        }
    }
}
