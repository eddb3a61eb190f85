using System.IO;
using Xunit;

[Collection("lancador")]
public class JogarTestes
{
    readonly Lancador l;
    public JogarTestes(Lancador l) { this.l = l; }

    [Fact]
    public void JogarSemJogoOuSemConexao()
    {
        string exe = Path.Combine(l.Jogo, "Selvavia.exe"), hosts = Path.Combine(l.App, "drivers/etc/hosts"), certo = File.ReadAllText(hosts);
        File.Move(exe, exe + ".fora");
        try { Assert.Equal(404, l.Pedir("POST", "/jogar", "{}").Item1); }
        finally { File.Move(exe + ".fora", exe); }
        File.WriteAllText(hosts, certo.Replace("127.0.0.1 gameserver.", "127.0.0.9 gameserver."));
        try
        {
            var r = l.Pedir("POST", "/jogar", "{}");
            Assert.Equal(503, r.Item1);
            Assert.Contains("O arquivo hosts do Windows não aponta para o servidor (127.0.0.1)", r.Item2);
        }
        finally { File.WriteAllText(hosts, certo); }
    }

    [Fact]
    public void JogarAbreOJogoComOVisualEAsOpcoes()
    {
        File.Delete(Path.Combine(l.Jogo, "Selvavia.cfg"));
        Assert.Equal("{\"ok\":true}", l.Jogar("classic_hd", 2, 0).Item2);
        string log = l.JogoLog, rs = Path.Combine(l.Jogo, "reshade_vk");
        Assert.Contains("/connect:hunt://gameserver." + Lancador.Dominio + "/s1/lang/pt_BR/access_token/a1/refresh_token/r1", log);
        Assert.Contains("VK_LAYER_PATH=" + rs + " VK_INSTANCE_LAYERS=VK_LAYER_reshade", log);
        Assert.DoesNotContain("SteamAppId", log);
        Assert.Contains("PresetPath=.\\Selvavia_Visual.ini", File.ReadAllText(Path.Combine(rs, "ReShade.ini")));
        Assert.Contains("\"pedido\":\"classic_hd\",\"ativo\":\"classic_hd\"", l.Visual("visual_ativo.json"));
        Assert.Equal(File.ReadAllText(Path.Combine(l.Dados, "jogo/Selvavia.padrao.cfg")), File.ReadAllText(Path.Combine(l.Jogo, "Selvavia.cfg")));
    }

    [Fact]
    public void FechamentoRapidoMarcaOVisualEMandaORelatorio()
    {
        File.WriteAllText(Path.Combine(l.Dados, "avisos.json"), "{\"avisos\":[{\"id\":\"1\",\"texto\":\"Manutencao as 22h\"}]}");
        l.Jogar("enhanced", 1, 3, "tok9");
        Assert.True(Lancador.Esperar(() => l.Log.Contains("GET /v1/Selvavia/avisos?oauth_access_token=tok9"), 10));
        Assert.True(Lancador.Esperar(() => l.Visual("visual_falha.json").Contains("\"preset\":\"enhanced\",\"codigo\":3"), 15));
        string[] falhas = null;
        string arq = Path.Combine(l.Dados, "falhas.log");
        Assert.True(Lancador.Esperar(() => (falhas = System.Array.FindAll(File.ReadAllLines(arq), f => f.StartsWith("tok9 "))).Length > 0, 30));
        Assert.StartsWith("tok9 {\"saida\":\"0x00000003\",", Assert.Single(falhas));
        Assert.Contains("\"visual\":\"enhanced\",\"video_cfg\":\"Resolucao=1920x1080 | TelaCheia=1\"", falhas[0]);

        // the next launch steps down from the failed preset and says why
        l.JogoDura(1, 0);
        Assert.Equal(200, l.Pedir("POST", "/jogar", "{\"session\":\"s1\",\"access_token\":\"a1\"}").Item1);
        Assert.Contains("\"pedido\":\"enhanced\",\"ativo\":\"classic_hd\",\"motivo\":\"na última vez o jogo fechou", l.Visual("visual_ativo.json"));
    }

    [Fact]
    public void ShaderQueNaoCompilaViraAviso()
    {
        string log = Path.Combine(l.Jogo, "reshade_vk/ReShade.log");
        File.Delete(log);
        l.Jogar("enhanced", 60, 0);
        File.WriteAllText(log, "ERROR | Failed to compile 'C:\\jogo\\reshade-shaders\\Shaders\\Selvavia\\Selvavia.fx'\n");
        try { Assert.True(Lancador.Esperar(() => l.Visual("visual_ativo.json").Contains("\"aviso\":\"O ReShade não conseguiu compilar"), 70)); }
        finally { l.Pedir("POST", "/sair", ""); }
    }

    [Fact]
    public void SairFechaOJogo()
    {
        l.Jogar("original", 60, 0);
        Assert.True(l.JogoAberto());
        Assert.Equal(200, l.Pedir("POST", "/sair", "").Item1);
        Assert.True(Lancador.Esperar(() => !l.JogoAberto(), 10));
    }
}
