/*
 * Picks the preset for a launch and sets the game's environment so it loads the ReShade Vulkan
 * layer. It then watches the running game for shader compile failures and quick crashes. Aplicar
 * stores the preset it actually enabled in ultimoAtivo and Vigiar reads that value, so Aplicar
 * must run before Vigiar for the same launch.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Selvavia
{
    internal static class VisualSelvavia
    {
    /// <summary>Liga o visual que o jogador escolheu em Ajustes; o registro fica em visual_ativo.json.</summary>
    public static void Aplicar(ProcessStartInfo psi, string pastaJogo)
    {
        // Steps down from the chosen preset with Recuo until Motivo allows one that is not the
        // preset recorded as failed. The first refusal reason is kept for the record. For example,
        // with nextgen chosen and a 2048 MB card, nextgen is refused for memory and enhanced is
        // used if its files are present.
        string escolhido = PresetsVisuais.Escolhido(pastaJogo);
        string rs = Path.Combine(pastaJogo, "reshade_vk");
        string tentar = escolhido, motivo = "";
        string falho = PresetsVisuais.Falha();
        // Reset first, so an early return leaves the original look recorded as active.
        ultimoAtivo = "original";
        // nunca repetimos um visual que acabou de falhar, a menos que o jogador tenha escolhido ele de novo depois disso
        for (; tentar != "original"; tentar = PresetsVisuais.Recuo(tentar))
        {
            string m = PresetsVisuais.Motivo(pastaJogo, tentar);
            if (m.Length == 0 && tentar == falho) m = "na última vez o jogo fechou logo depois de abrir com " + PresetsVisuais.Nome(tentar) + ". Escolha " + PresetsVisuais.Nome(tentar) + " de novo em Ajustes > Visual para tentar outra vez.";
            if (m.Length == 0) break;
            if (motivo.Length == 0) motivo = m;
        }
        // When every step is refused, no layer variables are set and the game starts without
        // ReShade.
        if (tentar == "original") { PresetsVisuais.RegistrarAtivo(escolhido, "original", motivo); return; }
        // Restores ReShade.ini from ReShade.padrao.ini when that file exists, then points its
        // PresetPath line at the chosen preset file. Errors here are ignored and the layer is
        // still enabled.
        try { Directory.CreateDirectory(Path.Combine(rs, "cache")); string padrao = Path.Combine(rs, "ReShade.padrao.ini"), alvo = Path.Combine(rs, "ReShade.ini"); if (File.Exists(padrao)) File.Copy(padrao, alvo, true); if (File.Exists(alvo)) { string[] l = File.ReadAllLines(alvo); for (int i = 0; i < l.Length; i++) if (l[i].StartsWith("PresetPath=")) l[i] = "PresetPath=.\\" + PresetsVisuais.ArquivoPreset(tentar); File.WriteAllLines(alvo, l); } } catch { }
        // These variables apply only to the process started from psi.
        psi.EnvironmentVariables["VK_LAYER_PATH"] = rs;
        psi.EnvironmentVariables["VK_INSTANCE_LAYERS"] = "VK_LAYER_reshade";
        psi.EnvironmentVariables["RESHADE_BASE_PATH_OVERRIDE"] = rs;
        PresetsVisuais.RegistrarAtivo(escolhido, tentar, motivo);
        ultimoAtivo = tentar;
    }
        /// <summary>
        /// Holds the preset Aplicar enabled for the latest launch; original whenever no layer was
        /// set up.
        /// </summary>
        static string ultimoAtivo = "original";
        public static string UltimoAtivo { get { return ultimoAtivo; } }

    /// <summary>Enquanto o jogo roda, fica de olho no log do ReShade. Se os efeitos do Selvavia nao compilam, o ReShade
    /// desliga os efeitos e segue; aqui so registramos um aviso, sem interromper o jogo. Se o jogo fecha com erro
    /// em menos de 60s, o preset fica marcado como falho.</summary>
    public static void Vigiar(Process proc, string pastaJogo)
    {
        if (proc == null) return;
        // o preset ativo agora, nao o escolhido
        string preset = ultimoAtivo;
        // Only the two heavier presets are watched.
        if (preset != "enhanced" && preset != "nextgen") return;
        new Thread(delegate()
        {
            DateTime inicio = DateTime.Now;
            bool avisado = false;
            string logReshade = Path.Combine(pastaJogo, "reshade_vk", "ReShade.log");
            try
            {
                while (!proc.WaitForExit(5000))
                {
                    // Polls every five seconds. The ReShade log is read once, after 45 seconds,
                    // and avisado is set before the read, so a missing log is not retried.
                    if (avisado || (DateTime.Now - inicio).TotalSeconds < 45) continue;
                    avisado = true;
                    try
                    {
                        string txt;
                        using (var fs = new FileStream(logReshade, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var sr = new StreamReader(fs)) txt = sr.ReadToEnd();
                        if (System.Text.RegularExpressions.Regex.IsMatch(txt, @"Failed to compile '[^']*Selvavia\.fx'"))
                            PresetsVisuais.Avisar("O ReShade não conseguiu compilar os efeitos do Selvavia neste PC; o visual ficou incompleto.");
                    }
                    catch { }
                }
                // jogo fechado: se durou menos de 60s, o visual pode ter sido a causa
                if (proc.ExitCode != 0 && (DateTime.Now - inicio).TotalSeconds < 60)
                    PresetsVisuais.MarcarFalha(preset, proc.ExitCode);
            }
            catch { }
        }) { IsBackground = true }.Start();
    }
    }
}
