using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace Selvavia
{
    /// Checa e repara a conexão com o servidor:
    ///  - entrada no hosts apontando o servidor pro IP certo (login e lobby);
    ///  - certificado da CA do Selvavia instalado no Windows (membership usa HTTPS);
    ///  - TCP 443 alcançável (Radmin VPN no ar).
    static class Conexao
    {
        static string HostsPath()
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.System), @"drivers\etc\hosts");
        }

        // resolve a URL (https://10.10.0.2/api) pro IP (IPv4)
        public static string IpServidor(string url)
        {
            try
            {
                string host = new Uri(url).Host;
                IPAddress literal;
                if (IPAddress.TryParse(host, out literal)) return literal.ToString();
                IPAddress[] enderecos = Dns.GetHostAddresses(host);
                for (int i = 0; i < enderecos.Length; i++)
                    if (enderecos[i].AddressFamily == AddressFamily.InterNetwork)
                        return enderecos[i].ToString();
            }
            catch {}
            return "";
        }

        //confere se cada nome (todos os 5 que o jogo resolve) esta no hosts
        //apontando pro IP do servidor
        static bool HostsOk(string ip)
        {
            try
            {
                string[] ls = File.ReadAllLines(HostsPath());
                //cada nome tem que estar no hosts com o IP certo
                foreach (string nome in NOMES)
                {
                    string nd = nome + "." + Pastas.Dominio;
                    bool achei = false;
                    foreach (string raw in ls)
                    {
                        string l = raw.Trim();
                        if (l.Length == 0 || l.StartsWith("#")) continue;
                        int c = l.IndexOf('#');
                        if (c >= 0) l = l.Substring(0, c);
                        string[] t = l.Split(new[] { ' ', '\t' },
                            StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length < 2) continue;
                        for (int i = 1; i < t.Length; i++)
                        {
                            if (!string.Equals(t[i], nd,
                                    StringComparison.OrdinalIgnoreCase)) continue;
                            //achou: so conta se estiver apontado pro IP certo
                            //(entrada errada afunda o login inteiro)
                            if (t[0] == ip) achei = true;
                            else return false;
                        }
                    }
                    if (!achei) return false;
                }
                return true;
            }
            catch { return false; }
        }

        static bool CaOk()
        {
            try
            {
                X509Certificate2 ca = new X509Certificate2(
                    Convert.FromBase64String(CA_B64));
                //procura no CurrentUser e no LocalMachine
                StoreLocation[] lugares = {
                    StoreLocation.CurrentUser, StoreLocation.LocalMachine };
                foreach (StoreLocation lug in lugares)
                {
                    X509Store st = new X509Store(StoreName.Root, lug);
                    st.Open(OpenFlags.ReadOnly);
                    try
                    {
                        if (st.Certificates.Find(
                                X509FindType.FindByThumbprint,
                                ca.Thumbprint, false).Count > 0) return true;
                    }
                    finally { st.Close(); }
                }
            }
            catch {}
            return false;
        }

        static bool PortaOk(string ip)
        {
            for (int t = 0; t < 2; t++)
            {
                try
                {
                    using (TcpClient c = new TcpClient())
                    {
                        var ar = c.BeginConnect(ip, 443, null, null);
                        if (ar.AsyncWaitHandle.WaitOne(4000)
                            && c.Connected)
                        { c.EndConnect(ar); return true; }
                    }
                }
                catch {}
            }
            return false;
        }

        //dominio publico ou qualquer subdominio dele. Nesse caso a conexao
        //funciona direto por internet pública (DNS resolve, certificado é
        //válido) e nao precisa de nada de hosts/CA/VPN, então a gente so
        //confere se o DNS resolve e se a porta 443 responde
        public static bool DominioPublico()
        {
            string d = (Pastas.Dominio ?? "").ToLowerInvariant();
            return d == "jogopublico.example" || d.EndsWith(".jogopublico.example");
        }

        //Caminho normal (thehunter.com): IP pelo hosts + certificado da CA
        //instalado + porta 443 de pe
        public static string Verificar(string url, out bool hostsOk,
                                       out bool caOk, out bool portaOk)
        {
            if (DominioPublico())
            {
                string ipPublico = IpServidor("https://gameserver." + Pastas.Dominio + "/");
                hostsOk = true; //nao se aplica
                caOk = true; //cert publico, confiado direto pelo Windows
                portaOk = ipPublico.Length == 0 ? false : PortaOk(ipPublico);
                return ipPublico;
            }
            string ip = IpServidor(url);
            hostsOk = ip.Length == 0 ? false : HostsOk(ip);
            caOk = CaOk();
            portaOk = ip.Length == 0 ? false : PortaOk(ip);
            return ip;
        }

        public static string Json(string ip, bool h, bool c, bool p)
        {
            return "{\"ip\":\"" + ip + "\",\"hosts_ok\":"
                + (h ? "true" : "false") + ",\"ca_ok\":"
                + (c ? "true" : "false") + ",\"porta_ok\":"
                + (p ? "true" : "false") + ",\"tudo_ok\":"
                + (h && c && p ? "true" : "false") + "}";
        }

        //conserta hosts (como administrador) e CA (no CurrentUser)
        public static void Reparar(string ip, bool hostsOk, bool caOk)
        {
            if (!caOk)
            {
                try
                {
                    X509Certificate2 ca = new X509Certificate2(
                        Convert.FromBase64String(CA_B64));
                    X509Store st = new X509Store(
                        StoreName.Root, StoreLocation.CurrentUser);
                    st.Open(OpenFlags.ReadWrite);
                    try { st.Add(ca); }
                    finally { st.Close(); }
                }
                catch {}
            }
            if (!hostsOk && ip.Length > 0)
            {
                //uma janela so: limpa as entradas velhas do Selvavia e escreve
                //as novas
                string bat = Path.Combine(Path.GetTempPath(),
                                          "selvavia_hosts.bat");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("set H=%WINDIR%\\System32\\drivers\\etc\\hosts");
                //o marcador depende do dominio
                string dom = Pastas.Dominio;
                IPAddress ipValido;
                if (dom == null || !Regex.IsMatch(dom, "^[A-Za-z0-9.-]+$")
                    || !IPAddress.TryParse(ip, out ipValido)
                    || ipValido.ToString() != ip) return;
                string cab = dom == "thehunter.com"
                    ? "# Selvavia Server Connection"
                    : "# Selvavia " + dom;
                string filtros = "";
                foreach (string nome in NOMES)
                    filtros += " /C:\"" + nome + "." + dom + "\"";
                sb.AppendLine("findstr /V /I" + filtros + " /C:\"" + cab
                    + "\" \"%H%\" > \"%TEMP%\\selvavia_hosts.tmp\"");
                sb.AppendLine("echo.>> \"%TEMP%\\selvavia_hosts.tmp\"");
                sb.AppendLine("echo " + cab
                    + ">> \"%TEMP%\\selvavia_hosts.tmp\"");
                foreach (string nome in NOMES)
                    sb.AppendLine("echo " + ip + " " + nome + "." + dom
                        + ">> \"%TEMP%\\selvavia_hosts.tmp\"");
                sb.AppendLine("copy /Y \"%TEMP%\\selvavia_hosts.tmp\" \"%H%\" >nul");
                sb.AppendLine("del \"%TEMP%\\selvavia_hosts.tmp\"");
                try
                {
                    File.WriteAllText(bat, sb.ToString(), Encoding.ASCII);
                    var p = Process.Start(new ProcessStartInfo("cmd.exe",
                        "/c \"" + bat + "\"")
                    { Verb = "runas", UseShellExecute = true,
                      WindowStyle = ProcessWindowStyle.Hidden });
                    if (p != null) p.WaitForExit(30000);
                }
                catch {}
                try { File.Delete(bat); } catch {}
            }
        }

        //conserta e torna a conferir. "" = pronto, senão é a causa a mostrar.
        public static string Garantir(string url)
        {
            bool hostsOk, caOk, portaOk;
            string ip = Verificar(url, out hostsOk, out caOk, out portaOk);
            if (DominioPublico())
            {
                if (ip.Length == 0) return "Não foi possível encontrar o servidor do jogo "
                    + "(gameserver." + Pastas.Dominio + "). Confira a sua internet e tente de novo.";
                if (!portaOk) return "O servidor do jogo (gameserver." + Pastas.Dominio + ") não respondeu. "
                    + "Confira a sua internet ou tente de novo em alguns minutos.";
                return "";
            }
            if (ip.Length == 0) return "Não foi possível descobrir o IP do "
                + "servidor (" + url + "). Confira se o Radmin VPN está ligado.";
            if (!hostsOk || !caOk)
            {
                Reparar(ip, hostsOk, caOk);
                ip = Verificar(url, out hostsOk, out caOk, out portaOk);
            }
            if (!hostsOk) return "O arquivo hosts do Windows não aponta para o "
                + "servidor (" + ip + "). Aceite a janela de Administrador que abre ao "
                + "clicar em JOGAR, ou rode o launcher como administrador.";
            if (!caOk) return "O certificado do Selvavia não está instalado. "
                + "Aceite a janela do Windows que pede para confiar no certificado do "
                + "Selvavia e clique em JOGAR de novo.";
            if (!portaOk) return "O servidor (" + ip + ") não respondeu na porta 443. "
                + "Confira se o Radmin VPN está conectado na rede do Selvavia e se o "
                + "servidor está ligado.";
            return "";
        }

        //Certificado raiz (CA) do Selvavia
        const string CA_B64 =
            "MIIENTCCAp2gAwIBAgIUWicW5jYca8p3g3932hlVoEBhtHUwDQYJKoZIhvcNAQELBQAwMTEbMBkGA1UEAwwSSHVudGFyeW9uIExvY2FsIENBMRIwEAYDVQQKDAlIdW50YXJ5b24wHhcNMjYxMDI0MDYwMDQ1WhcNMzYxMDIyMDYwMDQ1WjAxMRswGQYDVQQDDBJIdW50YXJ5b24gTG9jYWwgQ0ExEjAQBgNVBAoMCUh1bnRhcnlvbjCCAaIwDQYJKoZIhvcNAQEBBQADggGPADCCAYoCggGBAMYly1USCU3cTiTn/cYPljvp//Je9UPavBz9L5olZTuqF5KgcdI2S8GCaSnlVW/zW8IRQv4okz78oSJTA9jUIRZd7fkKsTU+FmSe4AtKe6FLErmImuYhhYYd100NWkVepVf/hoW9LM0aLgiQQxA1yNOk+Z9MzMK1IU868p8fVwXZXa4JXulwAl41FyBZTNrbFWxWfSOznnilWpgfz2QiZ/qKgH9Od6JH8TUf3TCEflIW306LG54I2uqvUzIgJ68nWTsWDUt3ATTlJ36qOyDrs6aE/eO4nmtpKZCqhArT2Qb6hcKDQzMnmg7HlzHcXYdIsDIYzUe/lOEf9ylC5xwsFKhUkdGRqCuMGNJlwZqBMi5SwW4YQG1NmxxSMRjObBLt/j2EowtW5JQi4eLs37XgtqqPKO6BAX1iKwpjH24sn1QOILHTxByGy3ZWEklpWaNjEZ3cd4dI9jRZSRVQGPH+GDgNBYWTnCW48xXpuTyy4v64wedx5bRKp2zcYhi81IVCLQIDAQABo0UwQzASBgNVHRMBAf8ECDAGAQH/AgEAMA4GA1UdDwEB/wQEAwIBBjAdBgNVHQ4EFgQU9dd4A/uYyEXeWdw8ZlasK3xntGQwDQYJKoZIhvcNAQELBQADggGBAGPoENuobpPbfRH7nl6qlV2sdIL0/JWbdLHxiZ493GCaBjRtKUC3ttpQOn5U2aNitFFkmsHWapifAWVBPpgVBotNp3FqrQSVFCgVPhbqWuzKT2QtqX0IFi2Agiv/wvCY0Yapmax5xJkSPLgn9llQC/ThM1jCs8yXirEe7x2I6+RAxIJ7+BeLF2oe2bCnNkMIujJQRDbt7op15CEVNthCQYyj1g8pyY/WHAS6ArQTvzQy50uWWY4AqVMvgU+1Pr5GzaRUz4b6ZLuzOq8hP/WuaDEN1AQiyiqFRzUhuQRpRfyQ1ozMtFRZeFuuy786QM9SM/NVVNnqN+l7R5TAyZswrzWg9o19KasGnxzBzBtjpnDqFFAx3JFw9GiJkHWUCqocOre5SkARxkag6W6JZzL+aPEnui3dRe9gy10Nj0YNXBnVk1orCr+cnS7pditNz6GzOm6sZLHY1RKd5Ra9meUO/b14iDla+/A8/UNK1YoHQTFYYDhtQsV/zdr3yLuWH11Ruw==";

        static readonly string[] NOMES =
            { "gameserver", "api", "apiv2", "static", "avatar" };
    }
}
