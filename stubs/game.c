/* Stand-in for the game client: it writes its arguments to game-args.txt in the folder it is
   started in (the launcher starts it in its own folder), then stays up 20 seconds, so that the
   launcher's wait for the game has a process to find. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    FILE *f = fopen("game-args.txt", "w");
    if (f == NULL)
        return 1;
    for (int i = 1; i < argc; i++)
        fprintf(f, "%s%s", i > 1 ? " " : "", argv[i]);
    fputc('\n', f);
    fclose(f);
    sleep(20);
    return 0;
}
