using System.IO;
using Xunit;

[Collection("lancador")]
public class ConexaoTestes
{
    readonly Lancador l;
    public ConexaoTestes(Lancador l) { this.l = l; }

    [Fact]
    public void HostsCaEPorta()
    {
        string hosts = Path.Combine(l.App, "drivers/etc/hosts"), certo = File.ReadAllText(hosts);
        try
        {
            File.WriteAllText(hosts, certo.Replace("127.0.0.1 avatar.", "# avatar."));
            Assert.Contains("\"ip\":\"127.0.0.1\",\"hosts_ok\":false", l.Pedir("GET", "/conexao/status").Item2);
            File.WriteAllText(hosts, certo.Replace("127.0.0.1 api.", "127.0.0.2 api."));
            Assert.Contains("\"hosts_ok\":false", l.Pedir("GET", "/conexao/status").Item2);
        }
        finally { File.WriteAllText(hosts, certo); }
        Assert.Equal("{\"ip\":\"127.0.0.1\",\"hosts_ok\":true,\"ca_ok\":true,\"porta_ok\":true,\"tudo_ok\":true}",
            l.Pedir("POST", "/conexao/reparar", "").Item2);
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(l.Home, ".config/.mono/certs/Trust")));
    }
}
