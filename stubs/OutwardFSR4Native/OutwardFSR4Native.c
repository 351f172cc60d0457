/* Stand-in for the FSR 4 native plugin (OutwardFSR4Native.dll) together with AMD's FidelityFX DLLs
 * and Direct3D (the GPU): it exports the OFSR4_ functions that the plugin imports, keeps a pretend
 * upscaler "context" sized by the frame parameters, reports a status and queues log lines. It also
 * exports LoadLibraryW, which the host maps "kernel32" to, as a dlopen() of the UTF-16 path. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* Same layout as Fsr4Native.FrameParams: 4 pointers and 16 four-byte fields (96 bytes on 64-bit). */
typedef struct FrameParams
{
    void* Color;
    void* Depth;
    void* Motion;
    void* Output;
    int32_t RenderW;
    int32_t RenderH;
    int32_t DisplayW;
    int32_t DisplayH;
    float JitterX;
    float JitterY;
    float MvScaleX;
    float MvScaleY;
    float FrameTimeMs;
    float Sharpness;
    float CameraNear;
    float CameraFar;
    float FovY;
    int32_t Reset;
    int32_t EnableSharpening;
    int32_t CreateFlags;
} FrameParams;

#define VERSION_NAME "4.0.2"
#define EVENT_FRAME 1
#define EVENT_RELEASE 2
#define LOG_LINES 32
#define LOG_LINE_SIZE 256

/* The render thread writes, the main thread reads: everything below is guarded by the mutex. */
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static char g_log[LOG_LINES][LOG_LINE_SIZE];
static int g_logHead, g_logCount;
static int g_status;
static int g_hasContext;
static int g_renderW, g_renderH, g_displayW, g_displayH;

/* Queues one line; the caller holds the lock. When the queue is full the oldest line is dropped. */
static void QueueLog(const char* text)
{
    if (g_logCount == LOG_LINES)
    {
        g_logHead = (g_logHead + 1) % LOG_LINES;
        g_logCount--;
    }
    int slot = (g_logHead + g_logCount) % LOG_LINES;
    snprintf(g_log[slot], LOG_LINE_SIZE, "%s", text);
    g_logCount++;
}

/* Copies text into a caller buffer of size chars (NUL included) and returns the length copied. */
static int CopyOut(char* buffer, int size, const char* text)
{
    if (buffer == NULL || size <= 0) return 0;
    int len = (int)strlen(text);
    if (len > size - 1) len = size - 1;
    memcpy(buffer, text, (size_t)len);
    buffer[len] = '\0';
    return len;
}

static void OnFrame(const FrameParams* p)
{
    char line[LOG_LINE_SIZE];
    const char* why = NULL;
    if (p == NULL) why = "frame without parameters";
    else if (p->Color == NULL) why = "color texture is null";
    else if (p->Output == NULL) why = "output texture is null";
    else if (p->RenderW <= 0 || p->RenderH <= 0 || p->DisplayW <= 0 || p->DisplayH <= 0) why = "zero size";
    if (why != NULL)
    {
        snprintf(line, sizeof(line), "frame rejected: %s", why);
        QueueLog(line);
        g_status = -1;
        return;
    }

    /* The context is made on the first frame and made again whenever a size changes. */
    if (!g_hasContext || p->RenderW != g_renderW || p->RenderH != g_renderH
        || p->DisplayW != g_displayW || p->DisplayH != g_displayH)
    {
        g_hasContext = 1;
        g_renderW = p->RenderW;
        g_renderH = p->RenderH;
        g_displayW = p->DisplayW;
        g_displayH = p->DisplayH;
        snprintf(line, sizeof(line), "context created: render %dx%d -> display %dx%d, flags %d",
            p->RenderW, p->RenderH, p->DisplayW, p->DisplayH, p->CreateFlags);
        QueueLog(line);
    }
    g_status = 1;
}

static void OnRenderEvent(int eventId, void* data)
{
    pthread_mutex_lock(&g_lock);
    if (eventId == EVENT_FRAME)
    {
        OnFrame((const FrameParams*)data);
    }
    else if (eventId == EVENT_RELEASE)
    {
        g_hasContext = 0;
        g_status = 0;
        QueueLog("context released");
    }
    pthread_mutex_unlock(&g_lock);
}

int OFSR4_GetParamsSize(void)
{
    return (int)sizeof(FrameParams);
}

void* OFSR4_GetRenderEventFunc(void)
{
    return (void*)&OnRenderEvent;
}

int OFSR4_GetStatus(void)
{
    pthread_mutex_lock(&g_lock);
    int status = g_status;
    pthread_mutex_unlock(&g_lock);
    return status;
}

int OFSR4_GetVersionName(char* buffer, int size)
{
    return CopyOut(buffer, size, VERSION_NAME);
}

int OFSR4_PopLog(char* buffer, int size)
{
    int len = 0;
    pthread_mutex_lock(&g_lock);
    if (g_logCount > 0)
    {
        len = CopyOut(buffer, size, g_log[g_logHead]);
        g_logHead = (g_logHead + 1) % LOG_LINES;
        g_logCount--;
    }
    pthread_mutex_unlock(&g_lock);
    return len;
}

/* kernel32's LoadLibraryW: the UTF-16 path is turned into UTF-8 and opened with dlopen(). */
void* LoadLibraryW(const uint16_t* path)
{
    char utf8[4096];
    size_t n = 0;
    if (path == NULL) return NULL;
    for (size_t i = 0; path[i] != 0; i++)
    {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (path[i + 1] - 0xDC00);
            i++;
        }
        if (n + 4 >= sizeof(utf8)) return NULL;
        if (c < 0x80)
        {
            utf8[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            utf8[n++] = (char)(0xC0 | (c >> 6));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            utf8[n++] = (char)(0xE0 | (c >> 12));
            utf8[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            utf8[n++] = (char)(0xF0 | (c >> 18));
            utf8[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            utf8[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[n] = '\0';
    return dlopen(utf8, RTLD_NOW);
}
