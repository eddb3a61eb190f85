using System.IO;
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
}
