/* Stand-in for the kernel32.dll and ntdll.dll calls of QualeTor (GameList, Core), built by
 * stubs/start and mapped by QualeTor.exe.config. Processes are read from /proc: the process
 * name is the file name of /proc/PID/exe (not the 15-character comm); suspend / resume are
 * SIGSTOP / SIGCONT. Snapshot handles are heap pointers, process handles are odd numbers. */
#include <dirent.h>
#include <stdio.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t dwSize, cntUsage, th32ProcessID; uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID; int32_t pcPriClassBase;
    uint32_t dwFlags; uint16_t szExeFile[260]; } PROCESSENTRY32W;
typedef struct { int count, next; int pids[]; } Snapshot;

static int exe_path(int pid, char *buf, size_t size)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, buf, size - 1);
    if (n < 0) return 0;
    buf[n] = 0;
    char *del = strstr(buf, " (deleted)");
    if (del) *del = 0;
    return 1;
}

static void widen(const char *s, uint16_t *out, size_t max)
{
    size_t i = 0;
    for (; s[i] && i + 1 < max; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    DIR *d = opendir("/proc");
    if (!d) return (void *)(intptr_t)-1;
    int cap = 256;
    Snapshot *s = malloc(sizeof(Snapshot) + cap * sizeof(int));
    s->count = s->next = 0;
    struct dirent *e;
    while ((e = readdir(d))) {
        int p = atoi(e->d_name);
        if (p <= 0) continue;
        if (s->count == cap) { cap *= 2; s = realloc(s, sizeof(Snapshot) + cap * sizeof(int)); }
        s->pids[s->count++] = p;
    }
    closedir(d);
    return s;
}

int Process32NextW(Snapshot *s, PROCESSENTRY32W *pe)
{
    char path[4096];
    while (s->next < s->count) {
        int pid = s->pids[s->next++];
        if (!exe_path(pid, path, sizeof path)) continue;   /* kernel threads, gone, no access */
        const char *name = strrchr(path, '/');
        pe->th32ProcessID = pid;
        widen(name ? name + 1 : path, pe->szExeFile, 260);
        return 1;
    }
    return 0;
}

int Process32FirstW(Snapshot *s, PROCESSENTRY32W *pe) { s->next = 0; return Process32NextW(s, pe); }

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    return kill(pid, 0) == 0 ? (void *)(((intptr_t)pid << 1) | 1) : NULL;
}

int CloseHandle(void *h)
{
    if (!((intptr_t)h & 1)) free(h);
    return 1;
}

int QueryFullProcessImageNameW(void *h, uint32_t flags, uint16_t *name, uint32_t *size)
{
    char path[4096];
    if (!exe_path((int)((intptr_t)h >> 1), path, sizeof path) || strlen(path) + 1 > *size) return 0;
    widen(path, name, *size);
    *size = strlen(path);
    return 1;
}

int NtSuspendProcess(void *h) { return kill((int)((intptr_t)h >> 1), SIGSTOP) == 0 ? 0 : -1; }
int NtResumeProcess(void *h) { return kill((int)((intptr_t)h >> 1), SIGCONT) == 0 ? 0 : -1; }
