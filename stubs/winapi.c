/* Stand-in for the Windows API that RDSSessionManager calls (wtsapi32, netapi32, credui, advapi32, mpr,
 * kernel32), which these machines lack. It serves one emulated Remote Desktop Session Host described by
 * the data file that RDS_DATA names (see stubs/localhost.tsv): session changes are written back to it,
 * and sent messages are appended to RDS_DATA.messages. Built as libwtsapi32.so, libnetapi32.so, ...:
 * Mono loads "wtsapi32.dll" as libwtsapi32.so. errno is the Win32 error that GetLastWin32Error reads. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define MAX_LINES 512
#define RPC_S_SERVER_UNAVAILABLE 1722
#define ERROR_CTX_WINSTATION_NOT_FOUND 7022

typedef struct { int SessionId; char *WinStationName; int State; } SessionInfo;
typedef struct { int State; int SessionId; int Counters[6]; char WinStationName[32]; char Domain[17]; char UserName[21];
                 long long ConnectTime, DisconnectTime, LastInputTime, LogonTime, CurrentTime; } SessionInfoEx;
typedef struct { int SessionId; int ProcessId; char *ProcessName; void *UserSid; } ProcessInfo;
typedef struct { int Scope, Type, DisplayType, Usage; char *LocalName, *RemoteName, *Comment, *Provider; } NetResource;

static const char *states[] = { "Active", "Connected", "ConnectQuery", "Shadow", "Disconnected", "Idle", "Listen", "Reset", "Down", "Init" };
static char *lines[MAX_LINES];
static int line_count;

/* Reads the data file into lines. */
static void load(void)
{
    char buffer[2048];
    const char *path = getenv("RDS_DATA");
    FILE *file = path ? fopen(path, "r") : NULL;
    while (line_count > 0)
        free(lines[--line_count]);
    while (file && line_count < MAX_LINES && fgets(buffer, sizeof buffer, file))
        lines[line_count++] = strdup(buffer);
    if (file)
        fclose(file);
}

static void save(void)
{
    char temporary[4096];
    snprintf(temporary, sizeof temporary, "%s.new", getenv("RDS_DATA"));
    FILE *file = fopen(temporary, "w");
    for (int index = 0; index < line_count; index++)
        fputs(lines[index], file);
    fclose(file);
    rename(temporary, getenv("RDS_DATA"));
}

/* Copies field number (0 = the kind) of line into out; "-" gives "". */
static const char *field(const char *line, int number, char *out, size_t size)
{
    const char *start = line;
    for (int index = 0; index < number && start; index++)
        start = strchr(start, '\t') ? strchr(start, '\t') + 1 : NULL;
    size_t length = start ? strcspn(start, "\t\r\n") : 0;
    if (length >= size)
        length = size - 1;
    memcpy(out, start ? start : "", length);
    out[length] = 0;
    if (strcmp(out, "-") == 0)
        out[0] = 0;
    return out;
}

/* The index of the first record of that kind whose first value is key (any, when key is NULL), or -1. */
static int find(const char *kind, const char *key)
{
    char value[256];
    for (int index = 0; index < line_count; index++)
        if (strcmp(field(lines[index], 0, value, sizeof value), kind) == 0
            && (!key || strcmp(field(lines[index], 1, value, sizeof value), key) == 0))
            return index;
    return -1;
}

/* Loads the data and checks that it names this server: the handle is the server's name. */
static int open_server(const char *server)
{
    char name[256];
    load();
    int record = find("server", NULL);
    if (record < 0 || !server || strcasecmp(field(lines[record], 1, name, sizeof name), server) != 0)
    {
        errno = RPC_S_SERVER_UNAVAILABLE;
        return 0;
    }
    return 1;
}

static int find_session(const char *server, int session_id)
{
    char key[32];
    if (!open_server(server))
        return -1;
    snprintf(key, sizeof key, "%d", session_id);
    int record = find("session", key);
    if (record < 0)
        errno = ERROR_CTX_WINSTATION_NOT_FOUND;
    return record;
}

static long long file_time(const char *line, int number)
{
    char minutes[32];
    if (!*field(line, number, minutes, sizeof minutes))
        return 0;
    return ((long long)time(NULL) - atoll(minutes) * 60) * 10000000LL + 116444736000000000LL;
}

static int state_of(const char *line)
{
    char name[32];
    field(line, 2, name, sizeof name);
    for (int index = 0; index < 10; index++)
        if (strcmp(states[index], name) == 0)
            return index;
    return 9;
}

void *WTSOpenServer(const char *server)
{
    return strdup(server ? server : "");
}

void WTSCloseServer(void *server)
{
    free(server);
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

int WTSEnumerateSessions(const char *server, int reserved, int version, SessionInfo **sessions, int *count)
{
    char id[32];
    if (!open_server(server))
        return 0;
    *count = 0;
    for (int index = 0; index < line_count; index++)
        *count += strncmp(lines[index], "session\t", 8) == 0;
    /* one block: the array, then each station name */
    SessionInfo *result = malloc(*count * (sizeof(SessionInfo) + 32) + 1);
    char *names = (char *)(result + *count);
    for (int index = 0, slot = 0; index < line_count; index++)
    {
        if (strncmp(lines[index], "session\t", 8) != 0)
            continue;
        result[slot].SessionId = atoi(field(lines[index], 1, id, sizeof id));
        result[slot].State = state_of(lines[index]);
        result[slot].WinStationName = names + slot * 32;
        snprintf(result[slot].WinStationName, 32, "RDP-Tcp#%d", result[slot].SessionId);
        slot++;
    }
    *sessions = result;
    return 1;
}

int WTSQuerySessionInformation(const char *server, int session_id, int info_class, void **buffer, unsigned *bytes)
{
    char value[256];
    int record = find_session(server, session_id);
    *buffer = NULL;
    *bytes = 0;
    if (record < 0)
        return 0;
    const char *line = lines[record];
    if (info_class == 5 || info_class == 7 || info_class == 10)
    {
        *buffer = strdup(field(line, info_class == 5 ? 4 : info_class == 7 ? 3 : 5, value, sizeof value));
        *bytes = strlen(*buffer) + 1;
        return 1;
    }
    if (info_class != 24)
    {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    SessionInfoEx *info = calloc(1, sizeof(SessionInfoEx));
    info->State = state_of(line);
    info->SessionId = session_id;
    snprintf(info->WinStationName, sizeof info->WinStationName, "RDP-Tcp#%d", session_id);
    snprintf(info->Domain, sizeof info->Domain, "%s", field(line, 3, value, sizeof value));
    snprintf(info->UserName, sizeof info->UserName, "%s", field(line, 4, value, sizeof value));
    info->LogonTime = file_time(line, 6);
    info->ConnectTime = file_time(line, 7);
    info->DisconnectTime = file_time(line, 8);
    info->LastInputTime = file_time(line, 9);
    info->CurrentTime = ((long long)time(NULL)) * 10000000LL + 116444736000000000LL;
    *buffer = info;
    *bytes = sizeof(SessionInfoEx);
    return 1;
}

int WTSDisconnectSession(const char *server, int session_id, int wait)
{
    char value[10][256];
    char line[2048];
    int record = find_session(server, session_id);
    if (record < 0)
        return 0;
    for (int index = 0; index < 10; index++)
        field(lines[record], index, value[index], sizeof value[index]);
    snprintf(line, sizeof line, "session\t%s\tDisconnected\t%s\t%s\t%s\t%s\t%s\t0\t%s\n", value[1], value[3], value[4], value[5],
             *value[6] ? value[6] : "-", *value[7] ? value[7] : "-", *value[9] ? value[9] : "-");
    free(lines[record]);
    lines[record] = strdup(line);
    save();
    return 1;
}

int WTSLogoffSession(const char *server, int session_id, int wait)
{
    char value[32];
    int record = find_session(server, session_id);
    if (record < 0)
        return 0;
    /* the session goes, and its processes with it */
    int kept = 0;
    for (int index = 0; index < line_count; index++)
    {
        int gone = index == record || (strncmp(lines[index], "process\t", 8) == 0 && atoi(field(lines[index], 1, value, sizeof value)) == session_id);
        if (gone)
            free(lines[index]);
        else
            lines[kept++] = lines[index];
    }
    line_count = kept;
    save();
    return 1;
}

int WTSSendMessage(const char *server, int session_id, const char *title, int title_length, const char *message,
                   int message_length, int style, int timeout, int *response, int wait)
{
    char path[4096];
    if (find_session(server, session_id) < 0)
        return 0;
    snprintf(path, sizeof path, "%s.messages", getenv("RDS_DATA"));
    FILE *file = fopen(path, "a");
    fprintf(file, "%d\t%.*s\t%.*s\n", session_id, title_length, title, message_length, message);
    fclose(file);
    *response = wait ? 1 : 32001; /* IDOK, or IDASYNC when not waiting */
    return 1;
}

int WTSEnumerateProcesses(const char *server, int reserved, int version, ProcessInfo **processes, int *count)
{
    char value[256];
    if (!open_server(server))
        return 0;
    ProcessInfo *result = malloc(line_count * (sizeof(ProcessInfo) + 256) + 1);
    char *names = (char *)(result + line_count);
    *count = 0;
    for (int index = 0; index < line_count; index++)
    {
        if (strncmp(lines[index], "process\t", 8) != 0)
            continue;
        result[*count].SessionId = atoi(field(lines[index], 1, value, sizeof value));
        result[*count].ProcessId = atoi(field(lines[index], 2, value, sizeof value));
        result[*count].ProcessName = strcpy(names + *count * 256, field(lines[index], 3, value, sizeof value));
        result[*count].UserSid = NULL;
        (*count)++;
    }
    *processes = result;
    return 1;
}

/* netapi32: joined to the data's domain, else to a workgroup. */
int NetGetJoinInformation(const char *server, char **name, int *status)
{
    char domain[256];
    load();
    int record = find("domain", NULL);
    field(record >= 0 ? lines[record] : "", 1, domain, sizeof domain);
    *status = *domain ? 3 : 2; /* NetSetupDomainName, NetSetupWorkgroupName */
    *name = strdup(*domain ? domain : "WORKGROUP");
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}

/* credui: stands in for the credentials dialog. The user's answer is RDS_CREDENTIALS (DOMAIN\user:password);
 * with none, the user cancelled. */
int CredUIPromptForWindowsCredentials(void *info, int auth_error, unsigned *package, void *in_buffer, unsigned in_size,
                                      void **out_buffer, unsigned *out_size, int *save, int flags)
{
    const char *answer = getenv("RDS_CREDENTIALS");
    *out_buffer = NULL;
    *out_size = 0;
    if (!answer || !*answer)
        return 1223; /* ERROR_CANCELLED */
    *out_buffer = strdup(answer);
    *out_size = strlen(answer) + 1;
    return 0;
}

static int copy_out(char *target, int *length, const char *value, size_t value_length)
{
    if ((int)value_length + 1 > *length)
    {
        *length = value_length + 1;
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    memcpy(target, value, value_length);
    target[value_length] = 0;
    *length = value_length + 1;
    return 1;
}

int CredUnPackAuthenticationBuffer(int flags, const char *buffer, unsigned size, char *user, int *user_length,
                                   char *domain, int *domain_length, char *password, int *password_length)
{
    const char *colon = buffer ? strchr(buffer, ':') : NULL;
    if (!colon)
    {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    return copy_out(user, user_length, buffer, colon - buffer) && copy_out(domain, domain_length, "", 0)
           && copy_out(password, password_length, colon + 1, strlen(colon + 1));
}

/* advapi32: LOGON32_LOGON_NEW_CREDENTIALS takes any name, as Windows does; they are checked where used. */
int LogonUser(const char *user, const char *domain, const char *password, int type, int provider, intptr_t *token)
{
    static intptr_t tokens;
    *token = ++tokens;
    return 1;
}

int ImpersonateLoggedOnUser(intptr_t token)
{
    return 1;
}

int RevertToSelf(void)
{
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}

/* mpr: a connection to the data's server only. */
int WNetAddConnection2(NetResource *resource, const char *password, const char *user, int flags)
{
    char server[256];
    const char *start = resource->RemoteName ? resource->RemoteName + strspn(resource->RemoteName, "\\") : "";
    snprintf(server, sizeof server, "%.*s", (int)strcspn(start, "\\"), start);
    return open_server(server) ? 0 : 53; /* ERROR_BAD_NETPATH */
}
