/*
 * Stand-in for Windows, the host of SpareMeshCpu, on Linux. It is not Windows: it holds only the
 * functions that src/ imports, so that the program's own code runs unchanged. .NET loads it for
 * [DllImport("kernel32.dll")], "user32.dll" and "wtsapi32.dll" from kernel32.dll.so, user32.dll.so
 * and wtsapi32.dll.so beside the program; the build compiles this file under those three names.
 *
 * Handles are file descriptors above 2, and a failure sets errno to the Windows error code, which
 * Marshal.GetLastWin32Error reads. Processes are pidfds and a suspended child waits on a pipe, its
 * thread handle, until ResumeThread. Job objects keep the limits that are set and give them back,
 * but enforce none: throttling is Windows' own work. Closing a kill-on-close job kills the
 * processes created in it. The file named by SPAREMESH_STANDIN_SESSION stands for the user's
 * session: its modification time is the last input, and lines locked=0|1 and ac=0|1 give the lock
 * state and the AC line. Without it those calls fail, or answer unknown where a line is missing.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t HANDLE;
typedef uint32_t DWORD;
typedef int BOOL;
typedef uint16_t WCHAR;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define STILL_ACTIVE 259
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF
#define CREATE_SUSPENDED 0x4
#define EXTENDED_STARTUPINFO_PRESENT 0x80000
#define STARTF_USESTDHANDLES 0x100
#define ATTRIBUTE_HANDLE_LIST 0x20002
#define ATTRIBUTE_JOB_LIST 0x2000D
#define JOB_EXTENDED_LIMITS 9
#define JOB_CPU_RATE 15
#define LIMIT_FLAGS_OFFSET 16
#define KILL_ON_JOB_CLOSE 0x2000
#define MAX_JOBS 16
#define MAX_JOB_PROCESSES 64
#define MAX_INFO 256
#define SESSION_FILE "SPAREMESH_STANDIN_SESSION"

typedef struct {
    DWORD size;
    WCHAR *reserved, *desktop, *title;
    DWORD x, y, xSize, ySize, xCountChars, yCountChars, fillAttribute, flags;
    uint16_t showWindow, reservedLength;
    uint8_t *reservedBytes;
    HANDLE input, output, error;
} STARTUPINFOW;

/* What UpdateProcThreadAttribute was given: pointers into the caller's pinned arrays. */
struct attributes {
    HANDLE *jobs, *handles;
    size_t jobCount, handleCount;
};

typedef struct {
    STARTUPINFOW info;
    struct attributes *attributes;
} STARTUPINFOEXW;

typedef struct {
    HANDLE process, thread;
    DWORD processId, threadId;
} PROCESS_INFORMATION;

typedef struct {
    DWORD size, time;
} LASTINPUTINFO;

typedef struct {
    uint8_t acLineStatus, batteryFlag, batteryLifePercent, systemStatusFlag;
    DWORD batteryLifeTime, batteryFullLifeTime;
} SYSTEM_POWER_STATUS;

/* A job handle is an eventfd; info[0] keeps the extended limits, info[1] the CPU rate. */
struct job {
    HANDLE handle;
    unsigned char info[2][MAX_INFO];
    pid_t processes[MAX_JOB_PROCESSES];
    size_t count;
};

static struct job jobs[MAX_JOBS];
extern char **environ;

static BOOL fail(int code) {
    errno = code;
    return 0;
}

/* Moves a new descriptor above 2, where .NET and the program never take it for a standard stream. */
static HANDLE above2(int fd) {
    int moved = fcntl(fd, F_DUPFD_CLOEXEC, 3);
    if (fd >= 0) close(fd);
    return moved;
}

static struct job *find_job(HANDLE handle) {
    for (int i = 0; i < MAX_JOBS; i++)
        if (jobs[i].handle == handle) return &jobs[i];
    return NULL;
}

/* .NET hands UTF-16 strings; Linux paths and arguments are UTF-8. The caller frees the result. */
static char *narrow(const WCHAR *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; out && i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    if (out) *p = 0;
    return out;
}

/* Splits a command line by the Windows rules: 2n backslashes before a quote give n and the quote
   opens or closes quoting, 2n+1 give n and a literal quote, other backslashes stay as they are. */
static char **split(const char *in) {
    size_t length = strlen(in), count = 0;
    char **argv = calloc(length / 2 + 2, sizeof *argv), *out = malloc(2 * length + 2);
    if (!argv || !out) return NULL;
    for (;;) {
        while (*in == ' ' || *in == '\t') in++;
        if (!*in) return argv;
        argv[count++] = out;
        for (int quoted = 0; *in && (quoted || (*in != ' ' && *in != '\t'));) {
            size_t slashes = 0;
            while (*in == '\\') {
                slashes++;
                in++;
            }
            if (*in == '"') {
                memset(out, '\\', slashes / 2);
                out += slashes / 2;
                if (slashes % 2) *out++ = '"';
                else quoted = !quoted;
                in++;
            } else {
                memset(out, '\\', slashes);
                out += slashes;
                if (!slashes) *out++ = *in++;
            }
        }
        *out++ = 0;
    }
}

static int listed(const struct attributes *list, HANDLE handle) {
    if (!list->handles) return 1;
    for (size_t i = 0; i < list->handleCount; i++)
        if (list->handles[i] == handle) return 1;
    return 0;
}

/* The process a pidfd refers to, from the "Pid:" line of its fdinfo. */
static pid_t pid_of(HANDLE process) {
    char path[64], line[128];
    int pid = -1;
    snprintf(path, sizeof path, "/proc/self/fdinfo/%d", (int)process);
    FILE *file = fopen(path, "r");
    while (file && fgets(line, sizeof line, file)) sscanf(line, "Pid: %d", &pid);
    if (file) fclose(file);
    return pid;
}

/* A line key=N of the session file: N, -1 when the line is missing, -2 without a file. */
static int session_value(const char *key) {
    const char *name = getenv(SESSION_FILE);
    char line[128], format[32];
    int value = -1;
    FILE *file = name ? fopen(name, "r") : NULL;
    if (!file) return -2;
    snprintf(format, sizeof format, "%s=%%d", key);
    while (fgets(line, sizeof line, file)) sscanf(line, format, &value);
    fclose(file);
    return value;
}

static uint64_t milliseconds(clockid_t clock) {
    struct timespec now;
    clock_gettime(clock, &now);
    return now.tv_sec * 1000ull + now.tv_nsec / 1000000;
}

HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD processId) {
    int fd = syscall(SYS_pidfd_open, (pid_t)processId, 0);
    if (fd < 0) return fail(errno == EPERM ? ERROR_ACCESS_DENIED : ERROR_INVALID_PARAMETER) - 1;
    return above2(fd);
}

DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds) {
    struct pollfd wait = { (int)handle, POLLIN, 0 };
    int ready;
    do ready = poll(&wait, 1, milliseconds == INFINITE ? -1 : (int)milliseconds);
    while (ready < 0 && errno == EINTR);
    if (ready < 0 || (wait.revents & POLLNVAL)) return fail(ERROR_INVALID_HANDLE) + WAIT_FAILED;
    return ready ? 0 : WAIT_TIMEOUT;
}

/* WNOWAIT leaves the child a zombie, so its pid is not reused while a job may still kill it. */
BOOL GetExitCodeProcess(HANDLE process, DWORD *exitCode) {
    siginfo_t info = { 0 };
    if (waitid(P_PIDFD, (id_t)process, &info, WEXITED | WNOHANG | WNOWAIT) != 0) return fail(ERROR_INVALID_HANDLE);
    *exitCode = info.si_pid ? (DWORD)info.si_status : STILL_ACTIVE;
    return 1;
}

DWORD ResumeThread(HANDLE thread) {
    if (write((int)thread, "", 1) != 1) return fail(ERROR_INVALID_HANDLE) - 1;
    return 1;
}

BOOL InitializeProcThreadAttributeList(struct attributes *list, DWORD count, DWORD flags, size_t *size) {
    if (!list || *size < sizeof *list) {
        *size = sizeof *list;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    memset(list, 0, sizeof *list);
    return 1;
}

BOOL UpdateProcThreadAttribute(struct attributes *list, DWORD flags, uintptr_t attribute, HANDLE *value,
    size_t bytes, void *previousValue, size_t *returnLength) {
    if (attribute == ATTRIBUTE_JOB_LIST) {
        list->jobs = value;
        list->jobCount = bytes / sizeof *value;
    } else if (attribute == ATTRIBUTE_HANDLE_LIST) {
        list->handles = value;
        list->handleCount = bytes / sizeof *value;
    } else {
        return fail(ERROR_NOT_SUPPORTED);
    }
    return 1;
}

void DeleteProcThreadAttributeList(struct attributes *list) {
    memset(list, 0, sizeof *list);
}

HANDLE GetCurrentProcess(void) {
    return -1;
}

/* Standard input is descriptor 0, which Windows code takes for a missing handle, so each standard
   stream is handed out as a copy above 2, made once; -1 where the stream is closed. */
HANDLE GetStdHandle(int identifier) {
    static HANDLE copies[3];
    int stream = -10 - identifier;
    if (stream < 0 || stream > 2) return -1;
    if (!copies[stream]) copies[stream] = fcntl(stream, F_DUPFD_CLOEXEC, 3);
    return copies[stream];
}

BOOL DuplicateHandle(HANDLE sourceProcess, HANDLE source, HANDLE targetProcess, HANDLE *target, DWORD access,
    BOOL inherit, DWORD options) {
    int fd = fcntl((int)source, F_DUPFD_CLOEXEC, 3);
    if (fd < 0) return fail(ERROR_INVALID_HANDLE);
    *target = fd;
    return 1;
}

HANDLE CreateFileW(const WCHAR *path, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags,
    HANDLE template) {
    char *name = narrow(path);
    int mode = (access & 0x80000000) && (access & 0x40000000) ? O_RDWR : access & 0x40000000 ? O_WRONLY : O_RDONLY;
    if (!name) return fail(ERROR_NOT_ENOUGH_MEMORY) - 1;
    int fd = open(strcmp(name, "NUL") ? name : "/dev/null", mode | O_CLOEXEC);
    free(name);
    if (fd < 0) return fail(errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED) - 1;
    return above2(fd);
}

/* The child waits for a byte on the gate pipe before it places its standard handles and executes
   the application; the write end is its thread handle. A gate closed without a byte ends it. */
BOOL CreateProcessW(const WCHAR *application, WCHAR *commandLine, void *processSecurity, void *threadSecurity,
    BOOL inheritHandles, DWORD flags, void *environment, const WCHAR *directory, STARTUPINFOEXW *startup,
    PROCESS_INFORMATION *child) {
    struct attributes none = { 0 };
    struct attributes *list = (flags & EXTENDED_STARTUPINFO_PRESENT) && startup->attributes ? startup->attributes : &none;
    struct job *job = list->jobCount ? find_job(list->jobs[0]) : NULL;
    if (list->jobCount && (!job || job->count == MAX_JOB_PROCESSES)) return fail(ERROR_INVALID_HANDLE);
    char *path = narrow(application), *line = narrow(commandLine), *cwd = directory ? narrow(directory) : NULL;
    char **argv = line ? split(line) : NULL;
    int gate[2];
    if (!path || !argv) return fail(ERROR_NOT_ENOUGH_MEMORY);
    if (access(path, X_OK) != 0) return fail(errno == ENOENT ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED);
    if (pipe2(gate, O_CLOEXEC) != 0) return fail(ERROR_NOT_ENOUGH_MEMORY);
    pid_t pid = fork();
    if (pid == 0) {
        HANDLE streams[3] = { startup->info.input, startup->info.output, startup->info.error };
        char go;
        close(gate[1]);
        if ((flags & CREATE_SUSPENDED) && read(gate[0], &go, 1) != 1) _exit(1);
        for (int i = 0; i < 3; i++)
            if ((startup->info.flags & STARTF_USESTDHANDLES) && inheritHandles && listed(list, streams[i]))
                dup2((int)streams[i], i);
        if (cwd && chdir(cwd) != 0) _exit(127);
        execve(path, argv, environ);
        _exit(127);
    }
    close(gate[0]);
    free(path);
    free(line);
    free(cwd);
    free(argv[0]);
    free(argv);
    if (pid < 0) {
        close(gate[1]);
        return fail(ERROR_NOT_ENOUGH_MEMORY);
    }
    if (job) job->processes[job->count++] = pid;
    child->process = above2(syscall(SYS_pidfd_open, pid, 0));
    child->thread = above2(gate[1]);
    child->processId = child->threadId = pid;
    return 1;
}

/* Windows returns NULL, not -1, when it cannot make a job. */
HANDLE CreateJobObjectW(void *security, const WCHAR *name) {
    struct job *job = find_job(0);
    if (!job) return fail(ERROR_NOT_ENOUGH_MEMORY);
    memset(job, 0, sizeof *job);
    job->handle = above2(eventfd(0, EFD_CLOEXEC));
    if (job->handle < 0) return job->handle = 0, fail(ERROR_NOT_ENOUGH_MEMORY);
    return job->handle;
}

static unsigned char *job_info(HANDLE handle, int infoClass, DWORD length) {
    struct job *job = find_job(handle);
    if (!job || handle <= 0) return fail(ERROR_INVALID_HANDLE), NULL;
    if ((infoClass != JOB_EXTENDED_LIMITS && infoClass != JOB_CPU_RATE) || length > MAX_INFO)
        return fail(ERROR_INVALID_PARAMETER), NULL;
    return job->info[infoClass == JOB_CPU_RATE];
}

BOOL SetInformationJobObject(HANDLE handle, int infoClass, const void *info, DWORD length) {
    unsigned char *kept = job_info(handle, infoClass, length);
    if (kept) memcpy(kept, info, length);
    return kept != NULL;
}

BOOL QueryInformationJobObject(HANDLE handle, int infoClass, void *info, DWORD length, DWORD *returnLength) {
    unsigned char *kept = job_info(handle, infoClass, length);
    if (kept) memcpy(info, kept, length);
    if (kept && returnLength) *returnLength = length;
    return kept != NULL;
}

BOOL IsProcessInJob(HANDLE process, HANDLE handle, BOOL *result) {
    struct job *job = find_job(handle);
    pid_t pid = pid_of(process);
    if (!job || handle <= 0 || pid <= 0) return fail(ERROR_INVALID_HANDLE);
    *result = 0;
    for (size_t i = 0; i < job->count; i++)
        if (job->processes[i] == pid) *result = 1;
    return 1;
}

BOOL CloseHandle(HANDLE handle) {
    struct job *job = handle > 0 ? find_job(handle) : NULL;
    if (job) {
        DWORD limits;
        memcpy(&limits, job->info[0] + LIMIT_FLAGS_OFFSET, sizeof limits);
        for (size_t i = 0; (limits & KILL_ON_JOB_CLOSE) && i < job->count; i++) kill(job->processes[i], SIGKILL);
        job->handle = 0;
    }
    return close((int)handle) == 0 || fail(ERROR_INVALID_HANDLE);
}

DWORD GetTickCount(void) {
    return (DWORD)milliseconds(CLOCK_BOOTTIME);
}

/* The last input is the session file's modification time, on the tick count's clock. */
BOOL GetLastInputInfo(LASTINPUTINFO *info) {
    const char *name = getenv(SESSION_FILE);
    struct stat status;
    if (!name || stat(name, &status) != 0) return fail(ERROR_FILE_NOT_FOUND);
    uint64_t input = status.st_mtim.tv_sec * 1000ull + status.st_mtim.tv_nsec / 1000000;
    info->time = GetTickCount() - (DWORD)(milliseconds(CLOCK_REALTIME) - input);
    return 1;
}

/* Answers WTSINFOEXW level 1 with SessionFlags, at byte 16, the only field filled: 0 locked,
   1 unlocked, 0xFFFFFFFF unknown. */
BOOL WTSQuerySessionInformationW(HANDLE server, DWORD sessionId, int infoClass, void **buffer, DWORD *bytes) {
    int locked = session_value("locked");
    DWORD *info;
    if (infoClass != 25) return fail(ERROR_INVALID_PARAMETER);
    if (locked == -2) return fail(ERROR_FILE_NOT_FOUND);
    if (!(info = calloc(6, sizeof *info))) return fail(ERROR_NOT_ENOUGH_MEMORY);
    info[0] = 1;
    info[4] = locked == 1 ? 0 : locked == 0 ? 1 : 0xFFFFFFFF;
    *buffer = info;
    *bytes = 6 * sizeof *info;
    return 1;
}

void WTSFreeMemory(void *memory) {
    free(memory);
}

/* Every field but the AC line is 0xFF, unknown; so is the AC line without its line in the file. */
BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *status) {
    int ac = session_value("ac");
    if (ac == -2) return fail(ERROR_FILE_NOT_FOUND);
    memset(status, 0xFF, sizeof *status);
    if (ac >= 0) status->acLineStatus = ac;
    return 1;
}
