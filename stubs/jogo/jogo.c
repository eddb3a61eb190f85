/* Stand-in for the game (game\Selvavia.exe) that the launcher starts on /jogar.
 * Appends its arguments and the Vulkan/ReShade/Steam variables it got to jogo.log beside
 * itself, then stays the seconds given first in jogo.txt beside itself and exits with the
 * code given second (3600 and 0 without the file). Build: gcc -O2 -o Selvavia.exe jogo.c */
#define _POSIX_C_SOURCE 200809L
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    static const char *vars[] = { "VK_LAYER_PATH", "VK_INSTANCE_LAYERS",
                                  "RESHADE_BASE_PATH_OVERRIDE", "SteamAppId" };
    char dir[4096], arq[4200];
    ssize_t n = readlink("/proc/self/exe", dir, sizeof dir - 1);
    dir[n > 0 ? n : 0] = 0;
    char *barra = strrchr(dir, '/');
    if (barra) *barra = 0; else strcpy(dir, ".");

    snprintf(arq, sizeof arq, "%s/jogo.log", dir);
    FILE *f = fopen(arq, "a");
    if (f) {
        for (int i = 1; i < argc; i++) fprintf(f, "%s%s", i > 1 ? " " : "", argv[i]);
        for (int i = 0; i < 4; i++) {
            const char *v = getenv(vars[i]);
            if (v) fprintf(f, " %s=%s", vars[i], v);
        }
        fputc('\n', f);
        fclose(f);
    }

    unsigned segundos = 3600; int codigo = 0;
    snprintf(arq, sizeof arq, "%s/jogo.txt", dir);
    f = fopen(arq, "r");
    if (f) {
        if (fscanf(f, "%u %d", &segundos, &codigo) < 1) segundos = 3600;
        fclose(f);
    }
    sleep(segundos);
    return codigo;
}
