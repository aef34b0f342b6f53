/*
 * Stand-in for the maker's native download engine peldaroM3u8Download.dll
 * (imported by M3u8Wrapper.cs). It downloads an HLS playlist over plain HTTP
 * with raw sockets: it fetches the .m3u8, then fetches its segments one after
 * another on the caller's thread, each into a file beside the save file
 * ("<saveFile>.<n>"), and joins them into the save file at the end, reporting
 * through the message callback with the DOWNLOADSTATUS codes. A run started
 * again for the same save file (after a pause, a failure or a restart) keeps
 * the segment files already complete and fetches only the others.
 * No https, no encrypted playlists, no master playlists, no transcoding.
 * Message texts are UTF-8 in this file; on Windows they are turned into the
 * ANSI code page, since the app reads them with Marshal.PtrToStringAnsi.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <winsock2.h>
#include <ws2tcpip.h>
#include <windows.h>
#define EXPORT __declspec(dllexport)
#define CALLCONV __stdcall
#define INCREMENT(p) InterlockedIncrement(p)
#define MSG_NOSIGNAL 0
typedef SOCKET sock_t;
#else
#include <netdb.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>
#define EXPORT __attribute__((visibility("default")))
#define CALLCONV
#define INCREMENT(p) __sync_add_and_fetch(p, 1)
#define INVALID_SOCKET (-1)
#define closesocket close
typedef int sock_t;
typedef int BOOL;
typedef long LONG;
#endif

/* M3U8Wrapper.DOWNLOADSTATUS */
enum { ST_INFO, ST_ERROR, ST_AVG_SPEED, ST_TOTAL_SPEED, ST_PROGRESS, ST_DOWNLOAD_TASKID,
       ST_COMBINE_TRANSCODE, ST_SYNC_TRANSCODE, ST_404_JUMP };

/* fetch() results besides an HTTP status code */
enum { FETCH_OK = 0, FETCH_NOT_HTTP = -1, FETCH_HTTPS = -2, FETCH_RESOLVE = -3, FETCH_CONNECT = -4, FETCH_IO = -5,
       FETCH_STOPPED = -6, FETCH_WRITE = -7 };

typedef void (CALLCONV *message_callback)(int taskId, int status, int exValue, const char *msg);

#define MAX_TASKS 64
static message_callback g_callback;
/* Per task id: bumped by pause/stop and by each new run; a run goes on only while it is unchanged. */
static volatile LONG g_generation[MAX_TASKS];
/* Per task id: current speed in bytes/s of a running task, 0 otherwise. */
static double g_speed[MAX_TASKS];

typedef struct {
    int task;
    LONG generation;
    FILE *out;
    long long written;          /* bytes fetched this run, then bytes joined into the save file */
    long long windowBytes;      /* bytes since the last speed report */
    unsigned long long windowStart;
} run_t;

static int slot(int task) { return (int)((unsigned)task % MAX_TASKS); }

static int stopped(const run_t *r) { return g_generation[slot(r->task)] != r->generation; }

static unsigned long long now_ms(void)
{
#ifdef _WIN32
    return GetTickCount64();
#else
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (unsigned long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
#endif
}

static void report(int task, int status, int exValue, const char *format, ...)
{
    char msg[2048];
    va_list ap;
    const char *fmt = format;
#ifdef _WIN32
    wchar_t wide[1024];
    char ansi[2048];
    MultiByteToWideChar(CP_UTF8, 0, format, -1, wide, 1024);
    WideCharToMultiByte(CP_ACP, 0, wide, -1, ansi, sizeof ansi, NULL, NULL);
    fmt = ansi;
#endif
    va_start(ap, format);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    if (g_callback)
        g_callback(task, status, exValue, msg);
}

/* Sends this task's speed (status 2) and the sum over all running tasks (status 3), as "<number> <unit>". */
static void report_speed(run_t *r)
{
    unsigned long long now = now_ms();
    double elapsed = now > r->windowStart ? (double)(now - r->windowStart) : 1.0;
    double bps = r->windowBytes * 1000.0 / elapsed, total = 0;
    int i;
    if (r->windowBytes == 0)
        return; /* nothing since the last report: the program takes no progress while its speed is 0 */
    g_speed[slot(r->task)] = bps;
    for (i = 0; i < MAX_TASKS; i++)
        total += g_speed[i];
    if (bps < 1024.0 * 1024)
        report(r->task, ST_AVG_SPEED, (int)(bps / 1024), "%.2f Kb/s", bps / 1024);
    else
        report(r->task, ST_AVG_SPEED, (int)(bps / 1024), "%.2f Mb/s", bps / (1024 * 1024));
    if (total < 1024.0 * 1024)
        report(r->task, ST_TOTAL_SPEED, (int)(total / 1024), "%.2f Kb/s", total / 1024);
    else
        report(r->task, ST_TOTAL_SPEED, (int)(total / 1024), "%.2f Mb/s", total / (1024 * 1024));
    r->windowBytes = 0;
    r->windowStart = now;
}

/* Splits "http://host[:port]/path" into its parts. */
static int parse_url(const char *url, char *host, size_t hostSize, char *port, size_t portSize, const char **path)
{
    const char *p, *end;
    size_t n;
    if (strncmp(url, "https://", 8) == 0)
        return FETCH_HTTPS;
    if (strncmp(url, "http://", 7) != 0)
        return FETCH_NOT_HTTP;
    p = url + 7;
    end = p + strcspn(p, ":/?");
    n = (size_t)(end - p);
    if (n == 0 || n >= hostSize)
        return FETCH_NOT_HTTP;
    memcpy(host, p, n);
    host[n] = 0;
    snprintf(port, portSize, "80");
    if (*end == ':') {
        p = end + 1;
        end = p + strcspn(p, "/?");
        n = (size_t)(end - p);
        if (n == 0 || n >= portSize)
            return FETCH_NOT_HTTP;
        memcpy(port, p, n);
        port[n] = 0;
    }
    *path = end;
    return FETCH_OK;
}

static int starts_with_nocase(const char *s, const char *prefix)
{
    for (; *prefix; s++, prefix++)
        if ((*s | 0x20) != *prefix)
            return 0;
    return 1;
}

/*
 * GET url with HTTP/1.0 (so no chunked encoding), reading the body up to
 * Content-Length or to the close of the connection. The body goes into *mem
 * (malloc'd, 0-terminated) when mem is given, else it is appended to r->out.
 * Returns FETCH_OK, an FETCH_ error, or the HTTP status when it is not 200.
 */
static int fetch(run_t *r, const char *url, char **mem, size_t *memLen)
{
    char host[256], port[8], buf[16384];
    const char *path, *body;
    struct addrinfo hints, *res, *ai;
    sock_t s = INVALID_SOCKET;
    int rc, n, have = 0, code;
    long long length = -1, got = 0;
    size_t cap = 0;
    char *headerEnd, *line;
#ifdef _WIN32
    DWORD timeout = 20000;
#else
    struct timeval timeout = { 20, 0 };
#endif

    rc = parse_url(url, host, sizeof host, port, sizeof port, &path);
    if (rc != FETCH_OK)
        return rc;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0)
        return FETCH_RESOLVE;
    for (ai = res; ai; ai = ai->ai_next) {
        s = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (s == INVALID_SOCKET)
            continue;
        if (connect(s, ai->ai_addr, (int)ai->ai_addrlen) == 0)
            break;
        closesocket(s);
        s = INVALID_SOCKET;
    }
    freeaddrinfo(res);
    if (s == INVALID_SOCKET)
        return FETCH_CONNECT;
    setsockopt(s, SOL_SOCKET, SO_RCVTIMEO, (const char *)&timeout, sizeof timeout);

    n = snprintf(buf, sizeof buf, "GET %s%s HTTP/1.0\r\nHost: %s%s%s\r\nUser-Agent: peldaroM3u8Download\r\n"
                 "Accept: */*\r\nConnection: close\r\n\r\n",
                 *path == '/' ? "" : "/", path, host, strcmp(port, "80") ? ":" : "", strcmp(port, "80") ? port : "");
    if (n <= 0 || n >= (int)sizeof buf || send(s, buf, n, MSG_NOSIGNAL) != n) {
        closesocket(s);
        return FETCH_IO;
    }

    /* headers */
    for (;;) {
        if (stopped(r)) {
            closesocket(s);
            return FETCH_STOPPED;
        }
        n = recv(s, buf + have, (int)(sizeof buf - 1 - have), 0);
        if (n <= 0) {
            closesocket(s);
            return stopped(r) ? FETCH_STOPPED : FETCH_IO;
        }
        have += n;
        buf[have] = 0;
        if ((headerEnd = strstr(buf, "\r\n\r\n")) != NULL)
            break;
        if (have == (int)sizeof buf - 1) {
            closesocket(s);
            return FETCH_IO;
        }
    }
    *headerEnd = 0;
    if (sscanf(buf, "HTTP/%*d.%*d %d", &code) != 1) {
        closesocket(s);
        return FETCH_IO;
    }
    if (code != 200) {
        closesocket(s);
        return code;
    }
    for (line = strstr(buf, "\r\n"); line; line = strstr(line + 2, "\r\n"))
        if (starts_with_nocase(line + 2, "content-length:"))
            length = atoll(line + 2 + 15);

    /* body: what came with the headers, then the rest */
    body = headerEnd + 4;
    n = have - (int)(body - buf);
    if (mem)
        *mem = NULL, *memLen = 0;
    for (;;) {
        if (length >= 0 && got + n > length)
            n = (int)(length - got);
        if (n > 0) {
            if (stopped(r)) {
                closesocket(s);
                return FETCH_STOPPED;
            }
            if (mem) {
                if (*memLen + n + 1 > cap) {
                    cap = (*memLen + n + 1) * 2;
                    *mem = realloc(*mem, cap);
                }
                memcpy(*mem + *memLen, body, n);
                *memLen += n;
                (*mem)[*memLen] = 0;
            } else {
                if (fwrite(body, 1, n, r->out) != (size_t)n) {
                    closesocket(s);
                    return FETCH_WRITE;
                }
                r->written += n;
                r->windowBytes += n;
                if (now_ms() - r->windowStart >= 1000)
                    report_speed(r);
            }
            got += n;
        }
        if (length >= 0 && got >= length)
            break;
        if (stopped(r)) {
            closesocket(s);
            return FETCH_STOPPED;
        }
        n = recv(s, buf, (int)sizeof buf, 0);
        if (n == 0 && length < 0)
            break;
        if (n <= 0) {
            closesocket(s);
            return stopped(r) ? FETCH_STOPPED : FETCH_IO;
        }
        body = buf;
    }
    closesocket(s);
    if (mem && *mem == NULL)
        *mem = calloc(1, 1);
    return FETCH_OK;
}

/* Makes an absolute URL of a playlist entry: absolute, "//host/...", "/path" or relative to the playlist. */
static void resolve(const char *base, const char *ref, char *out, size_t size)
{
    const char *hostEnd, *dirEnd;
    if (strstr(ref, "://"))
        snprintf(out, size, "%s", ref);
    else if (ref[0] == '/' && ref[1] == '/')
        snprintf(out, size, "http:%s", ref);
    else if (ref[0] == '/') {
        hostEnd = base + 7 + strcspn(base + 7, "/?");
        snprintf(out, size, "%.*s%s", (int)(hostEnd - base), base, ref);
    } else {
        hostEnd = base + 7 + strcspn(base + 7, "/?");
        dirEnd = base + strcspn(base, "?");
        while (dirEnd > hostEnd && dirEnd[-1] != '/')
            dirEnd--;
        if (dirEnd == hostEnd)
            snprintf(out, size, "%.*s/%s", (int)(hostEnd - base), base, ref);
        else
            snprintf(out, size, "%.*s%s", (int)(dirEnd - base), base, ref);
    }
}

/* "<saveFile>.<index>", the file of one segment; "<saveFile>.<index>.part" while it is being fetched. */
static void segment_path(const char *saveFile, size_t index, const char *suffix, char *out, size_t size)
{
    snprintf(out, size, "%s.%d%s", saveFile, (int)index, suffix);
}

/* Joins the complete segment files, in order, into the save file; removes them after when deleteTempTs is set. */
static int join_segments(run_t *r, const char *saveFile, size_t count, BOOL deleteTempTs)
{
    char path[4096], buf[16384];
    size_t i, n;
    FILE *in;
    int rc = FETCH_OK;
    r->out = fopen(saveFile, "wb");
    if (!r->out)
        return FETCH_WRITE;
    r->written = 0;
    for (i = 0; i < count && rc == FETCH_OK; i++) {
        segment_path(saveFile, i, "", path, sizeof path);
        in = fopen(path, "rb");
        if (!in)
            continue; /* skipped with 404 */
        while ((n = fread(buf, 1, sizeof buf, in)) > 0 && rc == FETCH_OK) {
            if (fwrite(buf, 1, n, r->out) != n)
                rc = FETCH_WRITE;
            r->written += (long long)n;
        }
        fclose(in);
    }
    if (fclose(r->out) != 0)
        rc = FETCH_WRITE;
    r->out = NULL;
    for (i = 0; i < count && rc == FETCH_OK && deleteTempTs; i++) {
        segment_path(saveFile, i, "", path, sizeof path);
        remove(path);
    }
    return rc;
}

/* Ends a run: silently when it was paused/stopped, else with an error message (status 1). */
static int finish_with_error(run_t *r, int rc)
{
    int task = r->task;
    if (r->out)
        fclose(r->out);
    r->out = NULL;
    g_speed[slot(task)] = 0;
    if (rc == FETCH_STOPPED || stopped(r))
        return 1;
    switch (rc) {
    case FETCH_HTTPS: report(task, ST_ERROR, rc, "下载失败，不支持 https 地址"); break;
    case FETCH_NOT_HTTP: report(task, ST_ERROR, rc, "下载失败，无效的下载地址"); break;
    case FETCH_RESOLVE: report(task, ST_ERROR, rc, "下载失败，无法解析服务器地址"); break;
    case FETCH_CONNECT: report(task, ST_ERROR, rc, "下载失败，无法连接服务器"); break;
    case FETCH_IO: report(task, ST_ERROR, rc, "下载失败，网络连接中断或超时"); break;
    case FETCH_WRITE: report(task, ST_ERROR, rc, "下载失败，写入文件失败"); break;
    default: report(task, ST_ERROR, rc, "下载失败，服务器返回 HTTP %d", rc); break;
    }
    return -1;
}

EXPORT void CALLCONV initM3u8Download(void)
{
#ifdef _WIN32
    WSADATA wsa;
    WSAStartup(MAKEWORD(2, 2), &wsa);
#endif
}

EXPORT void CALLCONV setM3u8DownloadMessageCallBack(message_callback callback)
{
    g_callback = callback;
}

EXPORT void CALLCONV pauseM3u8Download(int taskId)
{
    INCREMENT(&g_generation[slot(taskId)]);
}

EXPORT void CALLCONV stopM3u8Download(int taskId)
{
    INCREMENT(&g_generation[slot(taskId)]);
}

EXPORT BOOL CALLCONV isSupportHardwareTranscode(void)
{
    return 0;
}

/*
 * Downloads url into saveFile on the calling thread. Returns 0 when done,
 * 1 when paused/stopped, -1 on error (reported through the callback).
 * deleteTempTs removes the segment files once joined; threads and forceCombine
 * have nothing to act on here (one connection at a time, the segments are
 * always joined); softEncode needs transcoding.
 */
EXPORT int CALLCONV runM3u8Download(int taskId, const char *url, const char *saveFile, BOOL deleteTempTs,
                                    int threads, BOOL forceCombine, BOOL toMp4, BOOL fpsSync, BOOL softEncode)
{
    run_t r;
    char *playlist = NULL, *line, *next, **segments = NULL, segmentUrl[4096], part[4096], done[4096];
    size_t playlistLen, count = 0, i;
    int rc, percent;

    memset(&r, 0, sizeof r);
    r.task = taskId;
    r.generation = INCREMENT(&g_generation[slot(taskId)]);
    r.windowStart = now_ms();
    (void)threads, (void)forceCombine, (void)softEncode;

    report(taskId, ST_DOWNLOAD_TASKID, taskId, "开始下载任务 %d", taskId);
    if (toMp4 || fpsSync)
        report(taskId, ST_INFO, 0, "本下载模块不做转码，视频保存为 .ts 文件");
    report(taskId, ST_INFO, 0, "正在获取播放列表：%s", url);
    rc = fetch(&r, url, &playlist, &playlistLen);
    if (rc != FETCH_OK) {
        free(playlist);
        return finish_with_error(&r, rc);
    }

    for (line = playlist; line && *line; line = next) {
        next = strchr(line, '\n');
        if (next)
            *next++ = 0;
        while (*line == ' ' || *line == '\t')
            line++;
        line[strcspn(line, "\r")] = 0;
        if (*line == 0 || *line == '#')
            continue;
        segments = realloc(segments, (count + 1) * sizeof *segments);
        segments[count++] = line;
    }
    if (count == 0) {
        free(playlist);
        g_speed[slot(taskId)] = 0;
        report(taskId, ST_ERROR, 0, "下载失败，播放列表中没有视频片段");
        return -1;
    }
    report(taskId, ST_INFO, (int)count, "播放列表共 %d 个视频片段", (int)count);

    for (i = 0; i < count; i++) {
        if (stopped(&r)) {
            rc = FETCH_STOPPED;
            break;
        }
        segment_path(saveFile, i, "", done, sizeof done);
        if ((r.out = fopen(done, "rb")) != NULL) {
            /* complete from an earlier run */
            fclose(r.out);
            r.out = NULL;
            rc = FETCH_OK;
            continue;
        }
        segment_path(saveFile, i, ".part", part, sizeof part);
        r.out = fopen(part, "wb");
        if (!r.out) {
            free(segments);
            free(playlist);
            g_speed[slot(taskId)] = 0;
            report(taskId, ST_ERROR, 0, "下载失败，无法创建文件：%s", part);
            return -1;
        }
        resolve(url, segments[i], segmentUrl, sizeof segmentUrl);
        rc = fetch(&r, segmentUrl, NULL, NULL);
        if (fclose(r.out) != 0 && rc == FETCH_OK)
            rc = FETCH_WRITE;
        r.out = NULL;
        if (rc == FETCH_OK && rename(part, done) != 0)
            rc = FETCH_WRITE;
        if (rc != FETCH_OK)
            remove(part);
        if (rc == 404) {
            report(taskId, ST_404_JUMP, 404, "视频片段 %d 不存在(404)，已跳过", (int)i + 1);
            continue;
        }
        if (rc != FETCH_OK)
            break;
        report_speed(&r);
        percent = (int)((i + 1) * 100 / count);
        report(taskId, ST_PROGRESS, percent < 100 ? percent : 99, "%d", percent < 100 ? percent : 99);
    }
    free(segments);
    free(playlist);
    if (rc != FETCH_OK && rc != 404)
        return finish_with_error(&r, rc);
    rc = join_segments(&r, saveFile, count, deleteTempTs);
    if (rc != FETCH_OK)
        return finish_with_error(&r, rc);
    g_speed[slot(taskId)] = 0;
    if (r.written == 0) {
        report(taskId, ST_ERROR, 0, "下载失败，没有下载到任何视频片段");
        return -1;
    }
    report(taskId, ST_INFO, 0, "下载完成，共 %lld 字节", r.written);
    report(taskId, ST_PROGRESS, 100, "100");
    return 0;
}
