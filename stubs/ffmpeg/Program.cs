// Stand-in for the Windows ffmpeg.exe that the game server hands out at
// /download/ffmpeg: runs the machine's ffmpeg (/usr/bin/ffmpeg) with the same
// arguments, passes stdin, stdout and stderr through and exits with its code.
// A .NET exe because Mono starts one that has no run bit.
using System.Diagnostics;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        // aspas em todo argumento (Mono divide a linha como um shell)
        string linha = string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\")
            .Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\""));
        // sem redirecionar: o ffmpeg herda o stdin, o stdout e o stderr deste
        using (Process p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", linha)
            { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
