/*
 * Describes the visual presets, decides which one can run on this machine, and keeps the small
 * JSON files for the player's choice, the active preset, a recorded failure and a warning. Motivo
 * is the single gate, checking files, the server switch and video memory. Escolhido, Recomendado
 * and Estado build on it and on PlacaMb, which reads video memory from the registry once and
 * caches it. JSON is written with Js and read back one field at a time with a regular expression.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Selvavia
{
    internal static class PresetsVisuais
    {
        /// <summary>Os presets do Visual Selvavia, do mais simples ao mais pesado. original = sem ReShade; classic_hd = .ini do servidor; enhanced e nextgen = presets\&lt;id&gt;.ini.</summary>
    public static readonly string[] Ids = { "original", "classic_hd", "enhanced", "nextgen" };
    /// <summary>
    /// Nomes and Descricoes are indexed in parallel with Ids, so all three must keep the same order
    /// and length.
    /// </summary>
    static readonly string[] Nomes = { "Selvavia", "Selvavia HD", "Selvavia Enhanced", "Selvavia Nextgen" };
    static readonly string[] Descricoes =
    {
        "O visual do jogo como ele é, sem nenhum filtro.",
        "Mais nítido e com cores mais vivas, sem mudar a identidade do jogo.",
        "Sombras de contato, neblina de distância, brilho suave e cor de cinema. Pede uma placa de 1 GB.",
        "Tudo do Selvavia Enhanced, mais raios de sol entre as árvores e sombras mais fundas. Pede uma placa de 3 GB."
    };
        /// <summary>
        /// Unknown ids are returned unchanged.
        /// </summary>
        public static string Nome(string id) { int i = Array.IndexOf(Ids, id); return i >= 0 ? Nomes[i] : id; }
    /// <summary>O que fazer quando o visual escolhido nao sobe: desce um degrau. Se nada sobe, tudo original.</summary>
    public static string Recuo(string id) { return id == "nextgen" ? "enhanced" : (id == "enhanced" ? "classic_hd" : "original"); }

        // Memoria de video minima de cada preset, em MB.
        static int VramMinima(string id) { return id == "nextgen" ? 3072 : (id == "enhanced" ? 1024 : 0); }
        /// <summary>
        /// -1 means not read yet. PlacaMb caches its result here, and placaNome holds the
        /// DriverDesc of the subkey with the most memory.
        /// </summary>
        static long placaMb = -1;
        static string placaNome;

        public static long PlacaMb()
        {
            if (placaMb >= 0) return placaMb;
            // Set to 0 before the scan, so a failed read is cached as unknown and not retried.
            placaMb = 0;
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (k != null) foreach (string s in k.GetSubKeyNames())
                    {
                        // Only numerically named subkeys are considered.
                        int n; if (!int.TryParse(s, out n)) continue;
                        try
                        {
                            using (var d = k.OpenSubKey(s))
                            {
                                if (d == null) continue;
                                long mb = 0;
                                object q = d.GetValue("HardwareInformation.qwMemorySize");
                                // The 64-bit size value is preferred; the 32-bit one may be stored
                                // either as a DWORD or as binary data.
                                if (q is long) mb = (long)q;
                                else { object m = d.GetValue("HardwareInformation.MemorySize"); if (m is int) mb = (uint)(int)m; else if (m is byte[] && ((byte[])m).Length >= 4) mb = BitConverter.ToUInt32((byte[])m, 0); }
                                mb = mb / 1048576;
                                // With several subkeys, the one with the most memory wins.
                                if (mb > placaMb) { placaMb = mb; placaNome = d.GetValue("DriverDesc") as string; }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return placaMb;
        }

        /// <summary>Classic HD quando a memoria da placa e desconhecida; senao o preset mais pesado que ela aguenta com folga.</summary>
        public static string Recomendado() { long mb = PlacaMb(); if (mb <= 0) return "classic_hd"; return mb >= 3584 ? "nextgen" : (mb >= 1536 ? "enhanced" : "classic_hd"); }

        /// <summary>Registro do lancamento anterior: se aquele visual terminou o jogo em poucos segundos, nao repetimos.</summary>
        public static string Falha() { return LerCampo(Path.Combine(Pasta(), "visual_falha.json"), "preset"); }
        public static void MarcarFalha(string id, int codigo)
        {
            // Records the preset, the exit code and the local time. Salvar deletes this file,
            // which clears the record.
            try { File.WriteAllText(Path.Combine(Pasta(), "visual_falha.json"), "{\"preset\":" + Js(id) + ",\"codigo\":" + codigo + ",\"quando\":" + Js(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "}", new UTF8Encoding(false)); }
            catch { }
        }
        public static void Avisar(string aviso)
        {
            try
            {
                string arq = Path.Combine(Pasta(), "visual_ativo.json");
                string txt = File.ReadAllText(arq).TrimEnd();
                // Adds the warning before the final brace, and only once per file.
                if (txt.EndsWith("}") && txt.IndexOf("\"aviso\"") < 0) File.WriteAllText(arq, txt.Substring(0, txt.Length - 1) + ",\"aviso\":" + Js(aviso) + "}", new UTF8Encoding(false));
            }
            catch { }
        }

        static string Pasta() { return Pastas.Dados; }
        /// <summary>
        /// Quotes a string for JSON, escaping backslashes and quotes and turning line breaks into
        /// spaces; null gives an empty string literal.
        /// </summary>
        static string Js(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\""; }
        static string LerCampo(string arquivo, string campo)
        {
            // Captures the text between the quotes that follow "campo":, so only string values are
            // found. Numeric fields such as codigo, a missing file or any read error all give
            // null.
            try { if (!File.Exists(arquivo)) return null; Match m = Regex.Match(File.ReadAllText(arquivo), "\"" + campo + "\"\\s*:\\s*\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : null; }
            catch { return null; }
        }
        public static bool Valido(string id) { return Array.IndexOf(Ids, id) >= 0; }

        /// <summary>O ini do preset dentro das pastas. classic_hd usa o .ini que vem no proprio servidor (Selvavia_Visual.ini); enhanced e nextgen vem em presets\&lt;id&gt;.ini.</summary>
        public static string ArquivoPreset(string id)
        {
            // Returns null for original and unknown ids; Motivo filters those out before combining
            // this into a path.
            if (id == "classic_hd") return "Selvavia_Visual.ini";
            if (id == "enhanced" || id == "nextgen") return "presets\\" + id + ".ini";
            return null;
        }
        /// <summary>Por que um preset nao pode ser usado AGORA (vazio = pode). Texto pronto pra entrar no aviso "visual nao instalado" ja existente.</summary>
        public static string Motivo(string pastaJogo, string id)
        {
            // The checks run in order and the first failure is returned, so a missing install is
            // reported ahead of too little memory.
            if (id == "original") return "";
            if (!Valido(id)) return "Preset desconhecido.";
            string pr = Path.Combine(pastaJogo ?? "", "reshade_vk");
            if (!File.Exists(Path.Combine(pr, "ReShade32.json")) || !File.Exists(Path.Combine(pr, "ReShade32.dll"))) return "Os arquivos do Visual Selvavia não estão instalados. Clique em ATUALIZAR.";
            if (!File.Exists(Path.Combine(pr, "ligado.txt"))) return "O Visual Selvavia está desligado pelo servidor no momento.";
            // Estado matches this exact not-yet-released text to show a preset as coming soon, so
            // the string must stay identical in both places.
            if (!File.Exists(Path.Combine(pr, ArquivoPreset(id)))) return (id == "classic_hd" ? "O arquivo do Selvavia HD está faltando. Clique em ATUALIZAR." : "Este preset ainda não foi lançado.");
            if (VramMinima(id) > 0 && !File.Exists(Path.Combine(pr, @"reshade-shaders\Shaders\Selvavia\Selvavia.fx"))) return "Os efeitos do Selvavia estão faltando. Clique em ATUALIZAR.";
            // Unknown memory (0) never blocks a preset. For example 2048 MB blocks nextgen, which
            // needs 3072, but not enhanced, which needs 1024.
            long mb = PlacaMb(); if (mb > 0 && mb < VramMinima(id)) return "A placa de vídeo deste PC (" + (placaNome ?? "?") + ", " + mb + " MB) tem menos memória do que o " + Nome(id) + " pede.";
            return "";
        }
        public static string Escolhido(string pastaJogo)
        {
            // A saved choice is used only when it is a known id. Otherwise the result is
            // classic_hd when the server switch file exists, and original when it does not.
            string v = LerCampo(Path.Combine(Pasta(), "visual_preset.json"), "visualPreset");
            if (Valido(v)) return v;
            return File.Exists(Path.Combine(pastaJogo ?? "", "reshade_vk", "ligado.txt")) ? "classic_hd" : "original";
        }
        public static void Salvar(string id)
        {
            // Unlike the other writers, this method has no try around its write, so a failure
            // reaches the caller.
            Directory.CreateDirectory(Pasta());
            File.WriteAllText(Path.Combine(Pasta(), "visual_preset.json"), "{\"visualPreset\":" + Js(id) + "}", new UTF8Encoding(false));
            // Choosing a preset again clears the failure record, which lets Aplicar try it once
            // more.
            try { File.Delete(Path.Combine(Pasta(), "visual_falha.json")); } catch { }
        }
        public static void RegistrarAtivo(string pedido, string ativo, string motivo)
        {
            try
            {
                Directory.CreateDirectory(Pasta());
                // Replaces the whole file, so a warning Avisar added for an earlier launch does
                // not survive.
                File.WriteAllText(Path.Combine(Pasta(), "visual_ativo.json"), "{\"pedido\":" + Js(pedido) + ",\"ativo\":" + Js(ativo) + ",\"motivo\":" + Js(motivo) + ",\"quando\":" + Js(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "}", new UTF8Encoding(false));
            }
            catch { }
        }
        public static string Estado(string pastaJogo)
        {
            var sb = new StringBuilder();
            sb.Append("{\"escolhido\":" + Js(Escolhido(pastaJogo)) + ",\"presets\":[");
            for (int i = 0; i < Ids.Length; i++)
            {
                string m = Motivo(pastaJogo, Ids[i]);
                // True unless the preset is only unreleased. A refused preset then shows as
                // indisponivel, an unreleased one as em_breve, and one with an empty reason as
                // instalado.
                bool lancado = (m != "Este preset ainda não foi lançado.");
                if (i > 0) sb.Append(",");
                sb.Append("{\"id\":" + Js(Ids[i]) + ",\"nome\":" + Js(Nomes[i]) + ",\"descricao\":" + Js(Descricoes[i]) + ",\"estado\":" + Js(m.Length == 0 ? "instalado" : (lancado ? "indisponivel" : "em_breve")) + ",\"motivo\":" + Js(m) + "}");
            }
            // Recomendado gives classic_hd when memory is unknown, nextgen from 3584 MB and
            // enhanced from 1536 MB, each 512 MB above that preset's minimum; a 2048 MB card
            // therefore gets enhanced.
            sb.Append("],\"recomendado\":" + Js(Recomendado()));
            long mb = PlacaMb(); if (mb > 0) sb.Append(",\"placa\":{\"nome\":" + Js(placaNome) + ",\"mb\":" + mb + "}");
            string aviso = LerCampo(Path.Combine(Pasta(), "visual_ativo.json"), "aviso");
            string ativo = Path.Combine(Pasta(), "visual_ativo.json");
            // The last launch is included only when visual_ativo.json has an ativo field.
            if (LerCampo(ativo, "ativo") != null)
                sb.Append(",\"ultimo\":{\"pedido\":" + Js(LerCampo(ativo, "pedido")) + ",\"ativo\":" + Js(LerCampo(ativo, "ativo")) + ",\"motivo\":" + Js(LerCampo(ativo, "motivo")) + ",\"quando\":" + Js(LerCampo(ativo, "quando")) + (aviso != null ? ",\"aviso\":" + Js(aviso) : "") + "}");
            sb.Append("}");
            return sb.ToString();
        }
    }
}
