using System;
using System.IO;
using Xunit;

[Collection("lancador")]
public class MidiaTestes
{
    readonly Lancador l;
    public MidiaTestes(Lancador l) { this.l = l; }

    [Fact]
    public void SomDoJogoSemJogoAberto()
    {
        l.Pedir("POST", "/sair", "");
        Assert.True(Lancador.Esperar(() => !l.JogoAberto(), 10));
        var r = l.Pedir("GET", "/audio-sistema?modo=jogo");
        Assert.Equal(404, r.Item1);
        Assert.Equal("{\"erro\":\"o jogo nao esta aberto\"}", r.Item2);
    }

    [Fact]
    public void GravacaoJuntaOsPedacosNaPasta()
    {
        Assert.Equal(409, l.Pedir("POST", "/gravacao/dados", "x").Item1);
        string pasta = Path.Combine(l.Tmp, "gravacoes");
        Assert.Contains("\"ok\":true", l.Pedir("POST", "/gravacao/iniciar", "{\"ext\":\"webm\",\"titulo\":\"Caça/1\",\"pasta\":\"" + pasta + "\"}").Item2);
        Assert.Equal(200, l.Pedir("POST", "/gravacao/dados", "primeiro-").Item1);
        Assert.Equal(200, l.Pedir("POST", "/gravacao/dados", "segundo").Item1);
        Assert.Contains("\"bytes\":16", l.Pedir("POST", "/gravacao/parar", "").Item2);
        string arq = Assert.Single(Directory.GetFiles(pasta));
        Assert.Matches("Caça1_\\d{4}-\\d\\d-\\d\\d_\\d\\d-\\d\\d-\\d\\d\\.webm$", arq);
        Assert.Equal("primeiro-segundo", File.ReadAllText(arq));
        Assert.Equal("{\"ok\":true,\"pasta\":\"" + Path.Combine(l.Home, "Videos", "Selvavia") + "\"}", l.Pedir("POST", "/gravacao/padrao", "").Item2);
    }

    [Fact]
    public void RestreamEnviaParaDoisDestinos()
    {
        Assert.Equal(400, l.Pedir("POST", "/restream/iniciar", "{\"urls\":\"/tmp/x.flv\"}").Item1);
        Assert.Contains("\"instalado\":true", l.Pedir("POST", "/restream/instalar", "").Item2);
        Assert.Contains("\"instalado\":true,\"ativo\":false", l.Pedir("GET", "/restream/status").Item2);
        string a = Path.Combine(l.Tmp, "a.flv"), b = Path.Combine(l.Tmp, "b.flv"), mkv = Path.Combine(l.Tmp, "clip.mkv");
        Lancador.Sh("ffmpeg -v error -y -f lavfi -i testsrc=d=2 -f lavfi -i sine=d=2 -c:v libx264 -c:a aac -shortest " + mkv);
        Assert.Equal(200, l.Pedir("POST", "/restream/iniciar", "{\"urls\":\"" + a + ", " + b + "\",\"modo\":\"\",\"kbps\":\"800\"}").Item1);
        byte[] clip = File.ReadAllBytes(mkv);
        for (int i = 0; i < clip.Length; i += 16384)
        {
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:48100/restream/dados");
            req.Method = "POST"; req.KeepAlive = false; req.Headers["X-Ponte"] = l.Chave;
            using (var s = req.GetRequestStream()) s.Write(clip, i, Math.Min(16384, clip.Length - i));
            using (req.GetResponse()) { }
        }
        Assert.Equal(200, l.Pedir("POST", "/restream/parar", "").Item1);
        foreach (string f in new[] { a, b })
        {
            Lancador.Sh("ffprobe -v error -show_streams " + f + " > " + f + ".txt");
            Assert.Contains("codec_type=video", File.ReadAllText(f + ".txt"));
        }
    }
}
