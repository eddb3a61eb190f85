using System.IO;
using System.Threading;
using Xunit;

[Collection("lancador")]
public class AutoAtualizarTestes
{
    readonly Lancador l;
    public AutoAtualizarTestes(Lancador l) { this.l = l; }

    [Fact]
    public void LauncherSeTrocaPelaVersaoDoServidor()
    {
        // a second launcher in a folder of its own; the shared one keeps the bridge's port
        string pasta = Path.Combine(l.Tmp, "outro"), exe = Path.Combine(pasta, "Selvavia.exe");
        Lancador.Sh("cp -r '" + l.App + "' '" + pasta + "'");
        byte[] novo = File.ReadAllBytes(exe);
        novo = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(novo, new byte[] { 1 }));
        Directory.CreateDirectory(Path.Combine(l.Dados, "launcher"));
        File.WriteAllBytes(Path.Combine(l.Dados, "launcher/Selvavia.exe"), novo);
        var p = Lancador.Iniciar(pasta, Path.Combine(l.Tmp, "home2"));
        try
        {
            Assert.True(Lancador.Esperar(() => File.Exists(exe + ".velho"), 30));
            Assert.Equal(novo, File.ReadAllBytes(exe));
            Assert.True(p.WaitForExit(20000));
            // the new start removes the .velho
            Assert.True(Lancador.Esperar(() => !File.Exists(exe + ".velho"), 30));
        }
        finally
        {
            File.Delete(Path.Combine(l.Dados, "launcher/Selvavia.exe"));
            Lancador.Sh("pkill -f '" + pasta + "'; sleep 1");
        }
    }
}
