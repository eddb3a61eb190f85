/*
 * A tela Ajustes do launcher (rotas /ajustes/*) e as opcoes do jogo: Selvavia.cfg na pasta do
 * jogo, com os padroes do servidor em Selvavia.padrao.cfg (como o ReShade.padrao.ini do visual).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Selvavia
{
    static class AjustesLocais
    {
        static Func<string> pastaJogo;
        static Func<bool> jogoRodando;

        public static void Init(Func<string> pasta, Func<bool> rodando)
        {
            pastaJogo = pasta;
            jogoRodando = rodando;
        }

        public static bool Eh(string rota)
        {
            return rota != null && rota.StartsWith("/ajustes/");
        }

        static string Erro(string t)
        {
            return "{\"erro\":\"" + (t ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"}";
        }

        /// Rotas /ajustes/*. codigo fica 200 a menos que um erro mude.
        public static string Rota(string rota, string metodo, string corpo, out int codigo)
        {
            codigo = 200;
            try
            {
                if (rota == "/ajustes/visual" && metodo == "POST")
                {
                    if (jogoRodando()) { codigo = 409; return Erro("Feche o jogo antes de trocar o visual."); }
                    Match m = Regex.Match(corpo ?? "", "\"visualPreset\"\\s*:\\s*\"([^\"]*)\"");
                    if (!PresetsVisuais.Valido(m.Groups[1].Value)) { codigo = 400; return Erro("Preset desconhecido."); }
                    PresetsVisuais.Salvar(m.Groups[1].Value);
                    return PresetsVisuais.Estado(pastaJogo());
                }
                if (rota == "/ajustes/visual") return PresetsVisuais.Estado(pastaJogo());
                codigo = 404;
                return "{\"erro\":\"rota desconhecida\"}";
            }
            catch (Exception e)
            {
                codigo = 500;
                return Erro(e.Message);
            }
        }

        static string Cfg() { return Path.Combine(pastaJogo(), "Selvavia.cfg"); }

        //primeira vez: copia as opcoes padrao do servidor; o arquivo do
        //jogador nunca e sobrescrito
        public static void OpcoesPadraoClassic()
        {
            try
            {
                string padrao = Path.Combine(pastaJogo(), "Selvavia.padrao.cfg");
                if (!File.Exists(Cfg()) && File.Exists(padrao)) File.Copy(padrao, Cfg(), false);
            }
            catch {}
        }

        //as linhas da secao [Video] do Selvavia.cfg, ou null sem o arquivo
        public static string[] LinhasDeVideo()
        {
            try
            {
                List<string> linhas = new List<string>();
                bool video = false;
                foreach (string raw in File.ReadAllLines(Cfg()))
                {
                    string l = raw.Trim();
                    if (l.StartsWith("[")) video = string.Equals(l, "[Video]", StringComparison.OrdinalIgnoreCase);
                    else if (video && l.Length > 0) linhas.Add(l);
                }
                return linhas.ToArray();
            }
            catch { return null; }
        }
    }
}
