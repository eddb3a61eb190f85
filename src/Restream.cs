using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Selvavia
{
    /// Restream: a pagina grava a transmissao ao vivo e manda os pedacos;
    /// aqui eles entram no stdin do ffmpeg, que reenvia pra cada plataforma.
    static class Restream
    {
        static readonly object trava = new object();
        static Process proc;
        static volatile string ultimoErro = "";

        static string Exe()
        {
            return Path.Combine(Pastas.Dados, "ffmpeg", "ffmpeg.exe");
        }

        static string J(string t)
        {
            return (t ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }

        static bool Ativo()
        {
            return proc != null && !proc.HasExited;
        }

        public static string Status()
        {
            lock (trava)
                return "{\"ok\":true,\"instalado\":" + (File.Exists(Exe()) ? "true" : "false")
                    + ",\"ativo\":" + (Ativo() ? "true" : "false")
                    + ",\"erro\":\"" + J(ultimoErro) + "\"}";
        }

        //baixa o ffmpeg do servidor num .part e so depois poe no lugar
        public static string Instalar(string servidor)
        {
            lock (trava)
                try
                {
                    string exe = Exe(), part = exe + ".part";
                    Directory.CreateDirectory(Path.GetDirectoryName(exe));
                    HttpWebRequest r = (HttpWebRequest)WebRequest.Create(
                        (servidor ?? "").TrimEnd('/') + "/download/ffmpeg");
                    r.UserAgent = "SelvaviaLauncher/1.0";
                    r.Timeout = 60000; r.ReadWriteTimeout = 120000;
                    using (WebResponse rp = r.GetResponse())
                    using (Stream s = rp.GetResponseStream())
                    using (FileStream w = new FileStream(part, FileMode.Create,
                        FileAccess.Write, FileShare.None))
                        s.CopyTo(w, 1 << 16);
                    if (File.Exists(exe)) File.Delete(exe);
                    File.Move(part, exe);
                    return "{\"ok\":true,\"instalado\":true}";
                }
                catch (Exception ex) { return "{\"erro\":\"" + J(ex.Message) + "\"}"; }
        }

        public static string Iniciar(string urls, string modo, int kbps, int fps)
        {
            lock (trava)
            {
                if (!File.Exists(Exe())) return "{\"erro\":\"ffmpeg nao instalado\"}";
                //enderecos separados por virgula, espaco ou quebra de linha
                //(a ponte entrega o texto do JSON sem desescapar o \n)
                string[] lista = (urls ?? "").Split(new[] { ",", " ", "\r", "\n", "\\r", "\\n" },
                    StringSplitOptions.RemoveEmptyEntries);
                if (lista.Length == 0) return "{\"erro\":\"nenhum endereco\"}";
                if (Ativo()) return "{\"erro\":\"envio ja ativo\"}";
                if (kbps <= 0) kbps = 2500;
                if (fps <= 0) fps = 30;
                string codec = modo == "copiar" ? "-c copy"
                    : "-c:v libx264 -preset veryfast -b:v " + kbps + "k -r " + fps + " -g " + (fps * 2)
                    + " -c:a aac -b:a 160k";
                //tee: uma saida flv por plataforma; onfail=ignore = uma caindo nao derruba as outras
                string saidas = "[f=flv:onfail=ignore]" + string.Join("|[f=flv:onfail=ignore]", lista);
                ProcessStartInfo psi = new ProcessStartInfo(Exe(),
                    "-hide_banner -loglevel error -i pipe:0 -map 0:v? -map 0:a? " + codec
                    + " -f tee \"" + saidas + "\"") { UseShellExecute = false,
                    RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
                ultimoErro = "";
                Process p = new Process { StartInfo = psi };
                //guarda a ultima linha de erro pro Status
                p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) ultimoErro = e.Data; };
                p.Start();
                p.BeginErrorReadLine();
                proc = p;
                return "{\"ok\":true}";
            }
        }

        //um pedaco da transmissao pro stdin do ffmpeg
        public static bool Dados(Stream entrada)
        {
            lock (trava)
            {
                if (!Ativo()) return false;
                try
                {
                    Stream s = proc.StandardInput.BaseStream;
                    entrada.CopyTo(s);
                    s.Flush();
                    return true;
                }
                catch { return false; }
            }
        }

        //fecha o stdin (o ffmpeg fecha os arquivos/conexoes), espera 5 s e mata se preciso
        public static string Parar()
        {
            lock (trava)
            {
                if (proc != null)
                {
                    try { proc.StandardInput.Close(); } catch {}
                    try { if (!proc.WaitForExit(5000)) proc.Kill(); } catch {}
                    proc = null;
                }
                return "{\"ok\":true}";
            }
        }
    }
}
