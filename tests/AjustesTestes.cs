using System.IO;
using Xunit;

[Collection("lancador")]
public class AjustesTestes
{
    readonly Lancador l;
    public AjustesTestes(Lancador l) { this.l = l; }

    [Fact]
    public void VisualListaOsPresetsEEscolheUm()
    {
        l.Atualizar();
        string v = l.Pedir("GET", "/ajustes/visual").Item2;
        Assert.Matches("\"id\":\"original\".*\"estado\":\"instalado\".*\"id\":\"classic_hd\".*\"estado\":\"instalado\".*\"id\":\"enhanced\".*\"estado\":\"instalado\".*\"id\":\"nextgen\".*\"estado\":\"em_breve\"", v);
        string ligado = Path.Combine(l.Jogo, "reshade_vk/ligado.txt");
        File.Delete(ligado);
        Assert.Contains("\"id\":\"classic_hd\",\"nome\":\"Selvavia HD\",\"descricao\":\"Mais nítido e com cores mais vivas, sem mudar a identidade do jogo.\",\"estado\":\"indisponivel\"", l.Pedir("GET", "/ajustes/visual").Item2);
        l.Atualizar();

        File.WriteAllText(Path.Combine(l.PastaDados, "visual_falha.json"), "{\"preset\":\"enhanced\"}");
        var r = l.Pedir("POST", "/ajustes/visual", "{\"visualPreset\":\"enhanced\"}");
        Assert.Equal(200, r.Item1);
        Assert.StartsWith("{\"escolhido\":\"enhanced\"", r.Item2);
        Assert.StartsWith("{\"escolhido\":\"enhanced\"", l.Pedir("GET", "/ajustes/visual").Item2);
        Assert.False(File.Exists(Path.Combine(l.PastaDados, "visual_falha.json")));
    }

    [Fact]
    public void VisualRecusaOQueNaoConhece()
    {
        Assert.Equal(400, l.Pedir("POST", "/ajustes/visual", "{\"visualPreset\":\"ultra\"}").Item1);
        Assert.Equal(400, l.Pedir("POST", "/ajustes/visual", "").Item1);
        Assert.Equal(404, l.Pedir("GET", "/ajustes/outra").Item1);
    }
}
