/*
 * Stand-in for the fingerprint reader's native SDK ("ValviVio"), built as libValviVio.so.
 * It is not the SDK: it plays a reader that is present from the start, so that the service's
 * code runs end to end. It exports the functions ValviVio.cs imports with the same struct
 * layouts (a C# bool is a 4-byte int here, strings are char*). KeepAlive asks the management
 * server named by the environment variable VALVIVIO_SERVER (http://host:port or https://...)
 * for GET /heartbeat through the send/receive callback, and raises each line of the answer,
 * "<event number> <details>", as that SDK event; 100 (added) only while the reader is absent and
 * 101 (removed) only while it is present, as a change of state.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { NotInitialized, Ready, NotReady, Used };
enum { DeviceAdded = 100, DeviceRemoved = 101, DeviceRotateKeysStart = 120, DeviceRotateKeysFinish = 121 };
enum { LogError = 1, LogInformation = 3 };

typedef int (*LogProc)(int type, const char *message, void *param);
typedef int (*EventProc)(int type, const char *details, void *param);
typedef int (*SendReceiveProc)(void *packet, void *response, void *param);

typedef struct {
    int eEnvironment;
    const char *szPlatformId, *szPlatformName, *szPlatformVersion, *szDpId, *szRdsId, *szRdsVer;
    const char *szPublicKeyFolder, *szPrivateKeyFolder;
    /* the rest of the service info is not read here */
} ServiceInfo;

typedef struct {
    LogProc pLogProc; void *pLogProcParam;
    EventProc pEventProc; void *pEventProcParam;
    SendReceiveProc pSendReceiveProc; void *pSendReceiveProcParam;
    void *pPreviewProc, *pPreviewProcParam, *pCheckSafetyNetProc, *pCheckSafetyNetParam;
    void *pCaptureFaceProc, *pCaptureFaceProcParam;
} CallbackInfo;

typedef struct { const char *s[11]; } PersonalInformation;
typedef struct { const char *s[13]; } PersonalAddress;
typedef struct { const char *s[5]; } PersonalFullAddress;
typedef struct {
    const char *szLang;
    PersonalInformation sPi;
    PersonalAddress sPa;
    PersonalFullAddress sPfa;
} Demographics;

typedef struct {
    int eEnvironment;
    const char *szPidVer;
    Demographics sDemo;
    int32_t iTimeout;
    int32_t areFingerPositions[10];
    uint32_t uiFingerPositionsCount;
    int32_t eFingerTemplateFormat;
    uint32_t uiFaceCount;
    int32_t eFaceTemplateFormat;
    int32_t ePidFormat;
    const char *szOtp, *szWadh;
} CaptureInfo;

typedef struct { const char *szHeader, *szValue; } Header;

typedef struct {
    int32_t eProtocol;
    const char *szHost, *szPath;
    int32_t eMethod;
    const char *szContentType;
    Header *arsHeaders;
    uint32_t uiHeaderCount;
    const void *pData;
    size_t stDataSize;
} SendPacket;

/* The response record handed to the send/receive and face callbacks, filled by the Create calls. */
typedef struct {
    uint32_t uiStatusCode;
    char *szStatusReason, *szContentType;
    char *pData;
    size_t stDataSize;
} Response;

static CallbackInfo callbacks;
static char dpId[64], rdsId[64], rdsVer[64];
static int status = NotInitialized, present;
static char serialNo[32];

static char *copy(const char *s) { return s ? strdup(s) : NULL; }

static void logf_(int type, const char *format, ...) {
    char line[512];
    va_list args;
    va_start(args, format);
    vsnprintf(line, sizeof line, format, args);
    va_end(args);
    if (callbacks.pLogProc) callbacks.pLogProc(type, line, callbacks.pLogProcParam);
}

static void raise_(int type, const char *details) {
    if (callbacks.pEventProc) callbacks.pEventProc(type, details, callbacks.pEventProcParam);
}

static void raiseSerial(int type) {
    char details[64];
    snprintf(details, sizeof details, "{\"serialNo\":\"%s\"}", serialNo);
    raise_(type, details);
}

int ValviVioInitializeA(const ServiceInfo *info, void *customInterface, const CallbackInfo *callbackInfo, uint32_t flags) {
    (void)customInterface; (void)flags;
    callbacks = *callbackInfo;
    snprintf(dpId, sizeof dpId, "%s", info->szDpId ? info->szDpId : "");
    snprintf(rdsId, sizeof rdsId, "%s", info->szRdsId ? info->szRdsId : "");
    snprintf(rdsVer, sizeof rdsVer, "%s", info->szRdsVer ? info->szRdsVer : "");
    snprintf(serialNo, sizeof serialNo, "VV%08lu", strtoul(info->szPlatformId ? info->szPlatformId : "0", NULL, 10) % 100000000UL);
    present = 1;
    status = Ready;
    logf_(LogInformation, "ValviVio stand-in initialized on %s %s (platform id %s, environment %d)",
          info->szPlatformName, info->szPlatformVersion, info->szPlatformId, info->eEnvironment);
    raiseSerial(DeviceAdded);
    return 0;
}

int ValviVioGetStatus(int *value) { *value = status; return 0; }

int ValviVioTerminate(void) {
    memset(&callbacks, 0, sizeof callbacks);
    status = NotInitialized;
    return 0;
}

int ValviVioReset(void) {
    if (present) status = Ready;
    logf_(LogInformation, "ValviVio stand-in reset");
    return 0;
}

int ValviVioRotateKeys(void) {
    raiseSerial(DeviceRotateKeysStart);
    raiseSerial(DeviceRotateKeysFinish);
    return 0;
}

static void raiseLines(char *text) {
    for (char *line = strtok(text, "\r\n"); line; line = strtok(NULL, "\r\n")) {
        char *details = NULL;
        long type = strtol(line, &details, 10);
        while (*details == ' ') details++;
        if ((type == DeviceAdded || type == DeviceRemoved) && present == (type == DeviceAdded)) continue;
        if (type == DeviceAdded) { present = 1; status = Ready; }
        if (type == DeviceRemoved) { present = 0; status = NotReady; }
        if (type > 0) raise_((int)type, details);
    }
}

int ValviVioKeepAlive(int forceHeartbeat) {
    const char *server = getenv("VALVIVIO_SERVER");
    logf_(LogInformation, "keep-alive%s", forceHeartbeat ? " (forced heartbeat)" : "");
    if (!server || !*server) return 0;
    if (!callbacks.pSendReceiveProc) return 2;

    int https = strncmp(server, "https://", 8) == 0;
    const char *host = strstr(server, "://");
    SendPacket packet = { https, host ? host + 3 : server, "/heartbeat", 0, "text/plain", NULL, 0, NULL, 0 };
    Response response = { 0 };
    int result = callbacks.pSendReceiveProc(&packet, &response, callbacks.pSendReceiveProcParam);
    if (result == 0 && response.uiStatusCode / 100 == 2) {
        char *text = calloc(1, response.stDataSize + 1);
        if (response.pData) memcpy(text, response.pData, response.stDataSize);
        raiseLines(text);
        free(text);
    } else {
        logf_(LogError, "heartbeat to %s failed: %u %s", server, response.uiStatusCode,
              response.szStatusReason ? response.szStatusReason : "");
        if (result == 0) result = 3;
    }
    free(response.szStatusReason);
    free(response.szContentType);
    free(response.pData);
    return result;
}

static char *deviceInfoXml(void) {
    char *xml = malloc(1024);
    if (!present) {
        snprintf(xml, 1024, "<DeviceInfo dpId=\"%s\" rdsId=\"%s\" rdsVer=\"%s\" error=\"No device is connected\" />",
                 dpId, rdsId, rdsVer);
    } else {
        snprintf(xml, 1024,
                 "<DeviceInfo dpId=\"%s\" rdsId=\"%s\" rdsVer=\"%s\" dc=\"%s-DC\" mi=\"VV-L0\" mc=\"MC%s\">"
                 "<additional_info><Param name=\"serialNo\" value=\"%s\" /></additional_info></DeviceInfo>",
                 dpId, rdsId, rdsVer, serialNo, serialNo, serialNo);
    }
    return xml;
}

int ValviVioGetDeviceInfoA(char **result) {
    if (status == NotInitialized) return 1;
    *result = deviceInfoXml();
    return 0;
}

static unsigned long checksum(const char *text) {
    unsigned long sum = 5381;
    while (*text) sum = sum * 33 + (unsigned char)*text++;
    return sum;
}

int ValviVioCaptureA(const CaptureInfo *info, char **result) {
    char *xml = malloc(4096);
    if (!present) {
        snprintf(xml, 4096, "<PidData><Resp errCode=\"720\" errInfo=\"Device not ready\" /></PidData>");
        *result = xml;
        return 0;
    }
    status = Used;
    char data[512], positions[64] = "";
    for (uint32_t i = 0; i < info->uiFingerPositionsCount && i < 10; i++)
        snprintf(positions + strlen(positions), sizeof positions - strlen(positions), "%s%d", i ? "," : "",
                 info->areFingerPositions[i]);
    snprintf(data, sizeof data, "pidVer=%s;env=%d;timeout=%d;pos=%s;wadh=%s",
             info->szPidVer ? info->szPidVer : "", info->eEnvironment, info->iTimeout, positions,
             info->szWadh ? info->szWadh : "");
    char *deviceInfo = deviceInfoXml();
    snprintf(xml, 4096,
             "<PidData><Resp errCode=\"0\" errInfo=\"Success\" fCount=\"%u\" fType=\"%d\" nmPoints=\"30\" qScore=\"80\" />"
             "%s<Skey ci=\"20991231\">%016lx</Skey><Hmac>%016lx</Hmac><Data type=\"%s\">%s</Data></PidData>",
             info->uiFingerPositionsCount, info->eFingerTemplateFormat, deviceInfo, checksum(serialNo),
             checksum(data), info->ePidFormat ? "P" : "X", data);
    free(deviceInfo);
    *result = xml;
    status = Ready;
    return 0;
}

int ValviVioReceivePacketCreateA(uint32_t statusCode, const char *statusReason, const char *contentType,
                                 const char *data, size_t size, Response *response) {
    response->uiStatusCode = statusCode;
    response->szStatusReason = copy(statusReason);
    response->szContentType = copy(contentType);
    response->pData = malloc(size + 1);
    if (size) memcpy(response->pData, data, size);
    response->stDataSize = size;
    return 0;
}

int ValviVioCaptureFaceResponseCreateA(uint32_t statusCode, const char *statusReason, const char *faceData,
                                       size_t size, Response *response) {
    return ValviVioReceivePacketCreateA(statusCode, statusReason, NULL, faceData, size, response);
}

int ValviVioFree(void *pointer) {
    free(pointer);
    return 0;
}
