using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Selvavia
{
    /// Pastas e ajustes do launcher que varias partes usam.
    static class Pastas
    {
        //dados do launcher: chave da ponte, cache, escolhas do visual
        public static readonly string Dados = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "Selvavia");

        //porta da ponte local que a pagina do servidor chama
        public const int PortaPonte = 48100;

        //dominio do jogo ("dominio" no config.json); sem ele, o caminho normal
        public static readonly string Dominio = Config("dominio") ?? "thehunter.com";

        //valor de uma chave do config.json do launcher (o mesmo do
        //"servidor"), ou null se nao tiver
        public static string Config(string chave)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher");
                if (!Directory.Exists(dir)) dir = AppDomain.CurrentDomain.BaseDirectory;
                Match m = Regex.Match(File.ReadAllText(Path.Combine(dir, "config.json")),
                    "\"" + chave + "\"\\s*:\\s*\"([^\"]*)\"");
                if (m.Success && m.Groups[1].Value.Trim().Length > 0)
                    return m.Groups[1].Value.Trim();
            }
            catch {}
            return null;
        }
    }
}
