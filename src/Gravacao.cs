using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Selvavia
{
    /// Grava num arquivo os pedacos da gravacao de tela que a pagina do
    /// servidor manda (/gravacao/*), e cuida da pasta das gravacoes.
    /// Uma gravacao por vez, tudo sob uma trava.
    static class Gravacao
    {
        static readonly object trava = new object();
        static FileStream arq;        // gravacao aberta (null = nenhuma)

        static string J(string t)
        {
            return (t ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        //pasta escolhida, ou Videos\Selvavia; criada se faltar
        static string Pasta(string pasta)
        {
            string d = string.IsNullOrEmpty(pasta) ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                "Selvavia") : Path.GetFullPath(pasta);
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Iniciar(string ext, string titulo, string pasta)
        {
            lock (trava)
            {
                if (arq != null) arq.Dispose();   // uma ainda aberta fecha antes
                ext = Regex.Replace(ext ?? "", "[^A-Za-z0-9]", "");
                if (ext.Length == 0) ext = "webm";
                string nome = titulo ?? "";
                foreach (char c in Path.GetInvalidFileNameChars())
                    nome = nome.Replace(c.ToString(), "");
                if (nome.Length == 0) nome = "Selvavia";
                string caminho = Path.Combine(Pasta(pasta), nome + "_"
                    + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "." + ext);
                arq = new FileStream(caminho, FileMode.Create,
                    FileAccess.Write, FileShare.Read);
                return "{\"ok\":true,\"arquivo\":\"" + J(caminho) + "\"}";
            }
        }

        /// Acrescenta um pedaco. false = nenhuma gravacao aberta.
        public static bool Escrever(Stream dados)
        {
            lock (trava)
            {
                if (arq == null) return false;
                dados.CopyTo(arq);
                arq.Flush();
                return true;
            }
        }

        public static string Parar()
        {
            lock (trava)
            {
                if (arq == null) return "{\"ok\":true}";
                string r = "{\"ok\":true,\"arquivo\":\"" + J(arq.Name)
                    + "\",\"bytes\":" + arq.Length + "}";
                arq.Dispose();
                arq = null;
                return r;
            }
        }

        //abre a pasta no gerenciador de arquivos do sistema
        public static void AbrirPasta(string pasta)
        {
            Process.Start(new ProcessStartInfo(Pasta(pasta)) { UseShellExecute = true });
        }

        /// Dialogo de escolher pasta. "" = cancelou.
        public static string Escolher(string pasta)
        {
            //a rota roda num thread do pool: o dialogo precisa de um STA so dele
            string escolhida = "";
            Thread t = new Thread(() =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                using (Form dono = new Form { TopMost = true })   // por cima do launcher
                {
                    dlg.ShowNewFolderButton = true;
                    if (!string.IsNullOrEmpty(pasta) && Directory.Exists(pasta))
                        dlg.SelectedPath = pasta;
                    if (dlg.ShowDialog(dono) == DialogResult.OK)
                        escolhida = dlg.SelectedPath;
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            return escolhida;
        }

        public static string PastaJson(string pasta)
        {
            return "{\"ok\":true,\"pasta\":\"" + J(Pasta(pasta)) + "\"}";
        }
    }
}
