/* Stand-in for the Windows shell's SHGetKnownFolderPath (shell32.dll), for Mono on Linux: for
   FOLDERID_Downloads it gives $HOME/Downloads as a UTF-16 string from malloc (FreeCoTaskMem frees
   it with free); any other id fails. Bytes are widened one to one, so HOME is taken as ASCII. */
#include <stdlib.h>
#include <string.h>

int SHGetKnownFolderPath(const unsigned char *id, unsigned flags, void *token, unsigned short **path)
{
    static const unsigned char downloads[16] = { 0x90, 0xE2, 0x4D, 0x37, 0x3F, 0x12, 0x65, 0x45, 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B };
    const char *home = getenv("HOME"), *suffix = "/Downloads";
    size_t length, total, i;
    if (memcmp(id, downloads, 16) != 0 || home == NULL) return (int)0x80004005;
    length = strlen(home);
    total = length + strlen(suffix);
    *path = malloc((total + 1) * sizeof **path);
    for (i = 0; i <= total; i++) (*path)[i] = (unsigned char)(i < length ? home[i] : suffix[i - length]);
    return 0;
}
