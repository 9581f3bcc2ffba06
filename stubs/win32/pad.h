// Part of the winmm/XInput stand-ins: the pads a run asks for. AWL_PAD_FILE names one text file
// per pad (several joined with ':', pad 0 first); each is read again on every call, so a test
// can press buttons by rewriting it. Lines are key=value, all optional:
//   name=Test Pad   vid=0x045e  pid=0x028e  xinput=1  nbuttons=10  naxes=6
//   buttons=0x0001 (bit n = button n+1 down)  x= y= z= r= u= v= (0..65535, 32767 centre)
//   pov=65535 (centred; else hundredths of a degree)
// Without the variable, or for a missing file, there is no pad.
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char name[32]; int vid, pid, xinput, nbuttons, naxes, buttons, axis[6], pov; } Pad;

static int read_pad(int id, Pad *p)
{
    const char *env = getenv("AWL_PAD_FILE");
    char path[1024], line[256], k[32], v[200];
    if (!env || id < 0) return 0;
    for (; id > 0 && env; id--) if ((env = strchr(env, ':'))) env++;
    if (!env || !*env) return 0;
    snprintf(path, sizeof path, "%.*s", (int)strcspn(env, ":"), env);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    *p = (Pad){ "Stand-in pad", 0, 0, 0, 10, 6, 0, { 32767, 32767, 32767, 32767, 32767, 32767 }, 65535 };
    while (fgets(line, sizeof line, f))
        if (sscanf(line, " %31[^= ] = %199[^\r\n]", k, v) == 2) {
            int n = (int)strtol(v, 0, 0);
            const char *ax = strchr("xyzruv", k[0]);
            if (!strcmp(k, "name")) snprintf(p->name, sizeof p->name, "%.31s", v);
            else if (!strcmp(k, "vid")) p->vid = n;
            else if (!strcmp(k, "pid")) p->pid = n;
            else if (!strcmp(k, "xinput")) p->xinput = n;
            else if (!strcmp(k, "nbuttons")) p->nbuttons = n;
            else if (!strcmp(k, "naxes")) p->naxes = n;
            else if (!strcmp(k, "buttons")) p->buttons = n;
            else if (!strcmp(k, "pov")) p->pov = n;
            else if (ax && !k[1]) p->axis[ax - "xyzruv"] = n;
        }
    fclose(f);
    return 1;
}
