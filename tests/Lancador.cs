// The launcher as a user runs it: run/ (laid out by stubs/iniciar.sh preparar) copied to a temporary
// folder, the stand-in server on 127.0.0.1:8080, and `mono Selvavia.exe` with its own HOME.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

[CollectionDefinition("lancador")]
public class ColecaoLancador : ICollectionFixture<Lancador> { }

public class Lancador : IDisposable
{
    public const string Servidor = "http://127.0.0.1:8080", Dominio = "selvavia.test";
    public readonly string Raiz, Tmp, App, Jogo, Dados, Home, PastaDados;
    public string Chave;
    Process servidor, lancador;

    public Lancador()
    {
        Raiz = Path.GetDirectoryName(typeof(Lancador).Assembly.Location);
        while (!File.Exists(Path.Combine(Raiz, "Selvavia.csproj"))) Raiz = Path.GetDirectoryName(Raiz.TrimEnd('/'));
        Tmp = Path.Combine(Path.GetTempPath(), "selvavia-testes-" + Process.GetCurrentProcess().Id);
        App = Path.Combine(Tmp, "app"); Jogo = Path.Combine(App, "game"); Dados = Path.Combine(Tmp, "dados");
        Home = Path.Combine(Tmp, "home"); PastaDados = Path.Combine(Home, ".local/share/Selvavia");
        Sh("rm -rf '" + Tmp + "' && mkdir -p '" + Home + "' && cp -r '" + Raiz + "/run/launcher' '" + App + "' && cp -r '" + Raiz + "/run/dados' '" + Dados + "'");
        servidor = Process.Start(new ProcessStartInfo("bash", "-c \"exec python3 -u '" + Raiz + "/stubs/servidor/servidor.py' '" + Dados + "' 8080 > '" + Tmp + "/servidor.log' 2>&1\"") { UseShellExecute = false });
        Reabrir();
    }

    // Stops the shared launcher if it runs, calls antes, and starts it again (through programa and args)
    // until it serves its key.
    public void Reabrir(Action antes = null, string programa = "mono", string args = "Selvavia.exe")
    {
        if (lancador != null) { try { lancador.Kill(); } catch { } lancador.WaitForExit(); }
        if (antes != null) antes();
        lancador = Iniciar(App, Home, programa, args);
        Chave = null;
        for (int i = 0; i < 120 && Chave == null; i++)
        {
            Thread.Sleep(500);
            try { Chave = Pedir("GET", "/chave", null, null, false).Item2.Split('"')[3]; } catch { }
        }
        Assert.NotNull(Chave);
    }

    public static Process Iniciar(string pasta, string home, string programa = "mono", string args = "Selvavia.exe")
    {
        var psi = new ProcessStartInfo(programa, args) { UseShellExecute = false, WorkingDirectory = pasta };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["HOME"] = home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local/share");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        psi.EnvironmentVariables["SteamAppId"] = "1";
        return Process.Start(psi);
    }

    public static void Sh(string comando)
    {
        using (var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + comando.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }))
            p.WaitForExit();
    }

    public Tuple<int, string> Pedir(string metodo, string rota, string corpo = null, string origem = null, bool comChave = true)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:48100" + rota);
        // A new connection each time: Mono's HttpListener can crash when a kept-alive connection
        // times out just as its next request comes.
        req.Method = metodo; req.Timeout = 120000; req.Proxy = null; req.KeepAlive = false;
        if (comChave) req.Headers["X-Ponte"] = Chave;
        if (origem != null) req.Headers["Origin"] = origem;
        if (corpo != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(corpo);
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
        using (resp)
        using (var r = new StreamReader(resp.GetResponseStream()))
            return Tuple.Create((int)resp.StatusCode, r.ReadToEnd());
    }

    public string Log { get { return File.ReadAllText(Path.Combine(Tmp, "servidor.log")); } }

    // Waits until cond holds, up to segundos.
    public static bool Esperar(Func<bool> cond, int segundos)
    {
        for (var fim = DateTime.Now.AddSeconds(segundos); DateTime.Now < fim; Thread.Sleep(250))
            try { if (cond()) return true; } catch { }
        return cond();
    }

    // /atualizacoes/aplicar (or aplicar_pequenos) and its progresso until fim.
    public string Atualizar(string rota = "/atualizacoes/aplicar")
    {
        Assert.Equal(200, Pedir("POST", rota, "").Item1);
        string p = null;
        Assert.True(Esperar(() => (p = Pedir("GET", "/atualizacoes/progresso").Item2).Contains("\"fim\":true"), 120));
        return p;
    }

    // The stand-in game's lifetime for the next launch: seconds, exit code.
    public void JogoDura(int segundos, int codigo)
    {
        File.WriteAllText(Path.Combine(Jogo, "jogo.txt"), segundos + " " + codigo);
        File.Delete(Path.Combine(Jogo, "jogo.log"));
    }

    public string JogoLog { get { return File.ReadAllText(Path.Combine(Jogo, "jogo.log")); } }

    public string Visual(string arquivo) { return File.ReadAllText(Path.Combine(PastaDados, arquivo)); }

    public bool JogoAberto()
    {
        foreach (var p in Process.GetProcessesByName("Selvavia"))
            try { if (p.MainModule.FileName == Path.Combine(Jogo, "Selvavia.exe")) return true; } catch { }
        return false;
    }

    // Game files in place, the preset chosen, and /jogar for a game that lasts segundos.
    public Tuple<int, string> Jogar(string preset, int segundos, int codigo, string token = "a1")
    {
        Atualizar();
        Assert.Equal(200, Pedir("POST", "/ajustes/visual", "{\"visualPreset\":\"" + preset + "\"}").Item1);
        JogoDura(segundos, codigo);
        var r = Pedir("POST", "/jogar", "{\"session\":\"s1\",\"access_token\":\"" + token + "\",\"refresh_token\":\"r1\"}");
        Assert.True(Esperar(() => JogoLog.Length > 0, 20));
        return r;
    }

    public void Dispose()
    {
        try { lancador.Kill(); } catch { }
        try { servidor.Kill(); } catch { }
        Sh("pkill -f '" + Tmp + "/'; pkill -x Selvavia.exe; rm -rf '" + Tmp + "'");
    }
}
