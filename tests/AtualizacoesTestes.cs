using System.IO;
using Xunit;

[Collection("lancador")]
public class AtualizacoesTestes
{
    readonly Lancador l;
    public AtualizacoesTestes(Lancador l) { this.l = l; }

    string Servido(string c) { return Path.Combine(l.Dados, "jogo", c); }
    string Local(string c) { return Path.Combine(l.Jogo, c); }

    [Fact]
    public void AplicarBaixaOQueFalta()
    {
        if (Directory.Exists(Local("reshade_vk"))) Directory.Delete(Local("reshade_vk"), true);
        File.Delete(Local("Selvavia.padrao.cfg"));
        string st = l.Pedir("GET", "/atualizacoes/status").Item2;
        Assert.Contains("{\"caminho\":\"Selvavia.padrao.cfg\",\"motivo\":\"ausente\",\"tamanho\":" + new FileInfo(Servido("Selvavia.padrao.cfg")).Length + "}", st);
        Assert.Contains("\"caminho\":\"reshade_vk/presets/enhanced.ini\",\"motivo\":\"ausente\"", st);
        Assert.DoesNotContain("\"caminho\":\"Selvavia.exe\"", st);
        Assert.Equal(405, l.Pedir("GET", "/atualizacoes/aplicar").Item1);

        string p = l.Atualizar();
        Assert.Contains("\"estado\":\"concluido\"", p);
        Assert.Contains("\"porcentagem\":100.0", p);
        Assert.Equal(File.ReadAllBytes(Servido("reshade_vk/ReShade.padrao.ini")), File.ReadAllBytes(Local("reshade_vk/ReShade.padrao.ini")));
        Assert.Contains("\"atualizado\":true", l.Pedir("GET", "/atualizacoes/status").Item2);
    }

    [Fact]
    public void ParteEhRetomadaOuJogadaFora()
    {
        l.Atualizar();
        byte[] cfg = File.ReadAllBytes(Servido("Selvavia.padrao.cfg")), ini = File.ReadAllBytes(Servido("reshade_vk/Selvavia_Visual.ini"));
        File.Delete(Local("Selvavia.padrao.cfg"));
        File.WriteAllBytes(Local("Selvavia.padrao.cfg.part"), new byte[] { cfg[0], cfg[1], cfg[2] });
        File.Delete(Local("reshade_vk/Selvavia_Visual.ini"));
        File.WriteAllBytes(Local("reshade_vk/Selvavia_Visual.ini.part"), new byte[ini.Length]);

        Assert.Contains("\"estado\":\"concluido\"", l.Atualizar());
        Assert.Contains("caminho=Selvavia.padrao.cfg Range=bytes=3-", l.Log);
        Assert.Equal(cfg, File.ReadAllBytes(Local("Selvavia.padrao.cfg")));
        Assert.Equal(ini, File.ReadAllBytes(Local("reshade_vk/Selvavia_Visual.ini")));
        Assert.False(File.Exists(Local("reshade_vk/Selvavia_Visual.ini.part")));
    }

    [Fact]
    public void PequenosDeixamDeForaOsGrandes()
    {
        string grande = Servido("grande.bin");
        using (var f = File.Create(grande)) f.SetLength(70L << 20);
        try
        {
            l.Atualizar("/atualizacoes/aplicar_pequenos");
            Assert.False(File.Exists(Local("grande.bin")));
            Assert.Contains("\"estado\":\"concluido\"", l.Atualizar());
            Assert.Equal(70L << 20, new FileInfo(Local("grande.bin")).Length);
        }
        finally { File.Delete(grande); File.Delete(Local("grande.bin")); }
    }
}
