using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[Collection("lancador")]
public class PonteTestes
{
    readonly Lancador l;
    public PonteTestes(Lancador l) { this.l = l; }

    [Fact]
    public void ChaveSoParaAPaginaDoServidor()
    {
        string salva = File.ReadAllText(Path.Combine(l.PastaDados, "ponte.chave")).Trim();
        Assert.Equal("{\"chave\":\"" + salva + "\"}", l.Pedir("GET", "/chave", null, null, false).Item2);
        Assert.Equal(200, l.Pedir("GET", "/chave", null, Lancador.Servidor, false).Item1);
        Assert.Equal(403, l.Pedir("GET", "/chave", null, "http://outro.example", false).Item1);
        Assert.Equal(403, l.Pedir("GET", "/status", null, null, false).Item1);
        Assert.Equal(403, l.Pedir("GET", "/ajustes/visual", null, null, false).Item1);
    }

    [Fact]
    public void StatusDizSeOJogoEstaInstalado()
    {
        string exe = Path.Combine(l.Jogo, "Selvavia.exe");
        File.Move(exe, exe + ".fora");
        try { Assert.Contains("\"jogo_instalado\":false", l.Pedir("GET", "/status").Item2); }
        finally { File.Move(exe + ".fora", exe); }
        var r = l.Pedir("GET", "/status");
        Assert.Contains("\"jogo_instalado\":true,\"jogo_rodando\":false", r.Item2);
        Assert.Contains(l.Jogo, r.Item2);
    }

    [Fact]
    public void SemGravarAChaveAsRotasAindaPedemAChave()
    {
        // a folder where ponte.chave goes: the key can't be written, and the key of this run guards the routes
        string arq = Path.Combine(l.PastaDados, "ponte.chave");
        l.Reabrir(() => { File.Delete(arq); Directory.CreateDirectory(arq); });
        try
        {
            Assert.Equal(403, l.Pedir("GET", "/status", null, null, false).Item1);
            Assert.Equal(200, l.Pedir("GET", "/status").Item1);
        }
        finally { l.Reabrir(() => Directory.Delete(arq)); }
    }

    [Fact]
    public void PonteTcpQuandoOHttpListenerNaoAbre()
    {
        // "localhost" at an address this machine hasn't: HttpListener can't start, the TCP bridge answers
        File.WriteAllText(Path.Combine(l.Tmp, "hosts"), "10.255.255.1 localhost\n");
        l.Reabrir(null, "unshare", "-m sh -c \"mount --bind '" + l.Tmp + "/hosts' /etc/hosts && exec mono Selvavia.exe\"");
        try
        {
            Assert.Contains("\"jogo_instalado\":true", l.Pedir("GET", "/status").Item2);
            Assert.Equal(403, l.Pedir("GET", "/status", null, null, false).Item1);
            // the body in a segment of its own
            byte[] corpo = Encoding.UTF8.GetBytes("{\"visualPreset\":\"enhanced\"}");
            using (var c = new TcpClient("127.0.0.1", 48100))
            {
                var s = c.GetStream();
                byte[] cab = Encoding.ASCII.GetBytes("POST /ajustes/visual HTTP/1.1\r\nX-Ponte: " + l.Chave + "\r\nContent-Length: " + corpo.Length + "\r\n\r\n");
                s.Write(cab, 0, cab.Length);
                Thread.Sleep(300);
                s.Write(corpo, 0, corpo.Length);
                string r = new StreamReader(s).ReadToEnd();
                Assert.DoesNotContain("Mono-HTTPAPI", r);
                Assert.Contains("\r\n\r\n{\"escolhido\":\"enhanced\"", r);
            }
        }
        finally { l.Reabrir(); }
    }
}
