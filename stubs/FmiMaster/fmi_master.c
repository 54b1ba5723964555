/* Stands in for the native FMI co-simulation master libfmi2 (libfmi2.so.0) that FmiNativeBinding loads: the
 * fmiMaster_* entry points, written from FmiNativeBinding, FmiWorker and FmiStatus. It runs the FMU's own FMI 3.0
 * co-simulation binary: the model description names the binary and types each value reference, and every value
 * comes from the FMU. Built on Linux by 001_dalnebexConnect/dalnebex.Connect.csproj (cc -shared -fPIC ... -ldl). */
#include <dlfcn.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* FmiStatus: the FMI 3.0 status values, then the master's load failure. */
enum { ST_OK = 0, ST_WARNING = 1, ST_DISCARD = 2, ST_ERROR = 3, ST_FATAL = 4, ST_LOAD_FAILED = 5 };
static const char *const StatusNames[] = { "OK", "Warning", "Discard", "Error", "Fatal" };

#if defined(__aarch64__)
#define PLATFORM "aarch64-linux"
#else
#define PLATFORM "x86_64-linux"
#endif

typedef void *Instance;
typedef void (*LogMessage)(void *env, int status, const char *category, const char *message);
typedef Instance (*InstantiateFn)(const char *name, const char *token, const char *resources, bool visible,
    bool loggingOn, bool eventModeUsed, bool earlyReturnAllowed, const uint32_t *required, size_t nRequired,
    void *env, LogMessage log, void *intermediateUpdate);
typedef int (*EnterInitFn)(Instance, bool toleranceDefined, double tolerance, double startTime, bool stopDefined, double stopTime);
typedef int (*InstanceFn)(Instance);
typedef void (*FreeFn)(Instance);
typedef int (*DoStepFn)(Instance, double time, double dt, bool noSetState, bool *eventNeeded, bool *terminate,
    bool *earlyReturn, double *lastTime);
typedef int (*AccessFn)(Instance, const uint32_t *vrs, size_t nvr, void *values, size_t nValues);

/* The FMI 3.0 access functions, in the order of the Access kinds below. */
enum { F64, F32, I32, I64, BOOLEAN, STRING, ACCESS_KINDS };
static const char *const AccessTypes[ACCESS_KINDS] = { "Float64", "Float32", "Int32", "Int64", "Boolean", "String" };

typedef struct { uint32_t vr; int kind; } Variable; /* kind: the access kind; Enumeration goes through Int64 */

typedef struct {
    void *library;
    Instance instance;
    char identifier[256];
    Variable *variables;
    size_t count;
    bool initialized;
    InstantiateFn instantiate;
    EnterInitFn enterInit;
    InstanceFn exitInit, terminate;
    FreeFn freeInstance;
    DoStepFn doStep;
    AccessFn set[ACCESS_KINDS], get[ACCESS_KINDS];
} Fmu;

typedef struct {
    Fmu *fmus;
    int count;
    double time;
    bool setUp;
    char *log;
    size_t logLength, logCapacity;
} Master;

static void Log(Master *m, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    if (n < 0) return;
    if (m->logLength + (size_t)n + 2 > m->logCapacity) {
        size_t capacity = (m->logLength + (size_t)n + 2) * 2;
        char *grown = realloc(m->log, capacity);
        if (!grown) return;
        m->log = grown;
        m->logCapacity = capacity;
    }
    va_start(args, format);
    vsnprintf(m->log + m->logLength, (size_t)n + 1, format, args);
    va_end(args);
    m->logLength += (size_t)n;
    m->log[m->logLength++] = '\n';
    m->log[m->logLength] = '\0';
}

static const char *Name(int status)
{
    return status >= 0 && status <= ST_FATAL ? StatusNames[status] : "unknown status";
}

static void FmuLog(void *env, int status, const char *category, const char *message)
{
    Log((Master *)env, "[%s] %s: %s", Name(status), category ? category : "", message ? message : "");
}

/* ---- modelDescription.xml: the root's instantiationToken, CoSimulation's modelIdentifier, each variable ---- */

static char *ReadFile(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = size >= 0 ? malloc((size_t)size + 1) : NULL;
    if (text && fread(text, 1, (size_t)size, f) != (size_t)size) { free(text); text = NULL; }
    if (text) text[size] = '\0';
    fclose(f);
    return text;
}

/* The value of attribute `name` in the tag text [p, end), unescaped into out; false when absent. */
static bool Attribute(const char *p, const char *end, const char *name, char *out, size_t capacity)
{
    size_t length = strlen(name);
    while (p < end) {
        while (p < end && (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n')) p++;
        const char *key = p;
        while (p < end && *p != '=' && *p != ' ' && *p != '\t' && *p != '\r' && *p != '\n' && *p != '/' && *p != '>') p++;
        size_t keyLength = (size_t)(p - key);
        while (p < end && *p != '=' && *p != '"' && *p != '\'') { if (*p == '/' || *p == '>') return false; p++; }
        if (p >= end || *p != '=') return false;
        p++;
        while (p < end && *p != '"' && *p != '\'') p++;
        if (p >= end) return false;
        char quote = *p++;
        const char *value = p;
        while (p < end && *p != quote) p++;
        if (keyLength == length && strncmp(key, name, length) == 0) {
            size_t n = 0;
            for (const char *c = value; c < p && n + 1 < capacity; c++) {
                static const char *const Entities[][2] = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };
                bool replaced = false;
                for (size_t e = 0; e < 5 && *c == '&'; e++) {
                    size_t el = strlen(Entities[e][0]);
                    if ((size_t)(p - c) >= el && strncmp(c, Entities[e][0], el) == 0) {
                        out[n++] = Entities[e][1][0];
                        c += el - 1;
                        replaced = true;
                        break;
                    }
                }
                if (!replaced) out[n++] = *c;
            }
            out[n] = '\0';
            return true;
        }
        p++;
    }
    return false;
}

static int AccessKind(const char *element, size_t length)
{
    if (length == 11 && strncmp(element, "Enumeration", 11) == 0) return I64;
    for (int k = 0; k < ACCESS_KINDS; k++)
        if (strlen(AccessTypes[k]) == length && strncmp(element, AccessTypes[k], length) == 0) return k;
    return -1;
}

static bool ReadModelDescription(Master *m, const char *xml, Fmu *fmu, char *token, size_t tokenCapacity)
{
    int depth = 0, variablesDepth = -1;
    token[0] = '\0';
    for (const char *p = strchr(xml, '<'); p; p = strchr(p, '<')) {
        if (strncmp(p, "<!--", 4) == 0) { p = strstr(p, "-->"); if (!p) break; continue; }
        const char *end = p + 1;
        for (char quote = 0; *end && (quote || *end != '>'); end++)
            if (*end == '"' || *end == '\'') quote = quote == *end ? 0 : (quote ? quote : *end);
        if (!*end) break;
        if (p[1] == '?' || p[1] == '!') { p = end; continue; }
        if (p[1] == '/') {
            if (--depth < variablesDepth) variablesDepth = -1;
            p = end;
            continue;
        }
        const char *name = p + 1, *nameEnd = name;
        while (nameEnd < end && *nameEnd != ' ' && *nameEnd != '\t' && *nameEnd != '\r' && *nameEnd != '\n' && *nameEnd != '/') nameEnd++;
        size_t nameLength = (size_t)(nameEnd - name);
        char value[256];
        if (nameLength == 19 && strncmp(name, "fmiModelDescription", 19) == 0)
            Attribute(nameEnd, end, "instantiationToken", token, tokenCapacity);
        else if (nameLength == 12 && strncmp(name, "CoSimulation", 12) == 0)
            Attribute(nameEnd, end, "modelIdentifier", fmu->identifier, sizeof fmu->identifier);
        else if (nameLength == 14 && strncmp(name, "ModelVariables", 14) == 0)
            variablesDepth = depth + 1;
        else if (depth == variablesDepth && Attribute(nameEnd, end, "valueReference", value, sizeof value)) {
            Variable *grown = realloc(fmu->variables, (fmu->count + 1) * sizeof *grown);
            if (!grown) return false;
            fmu->variables = grown;
            fmu->variables[fmu->count].vr = (uint32_t)strtoul(value, NULL, 10);
            fmu->variables[fmu->count++].kind = AccessKind(name, nameLength);
        }
        if (end[-1] != '/') depth++;
        p = end;
    }
    if (!fmu->identifier[0]) { Log(m, "modelDescription.xml: no CoSimulation modelIdentifier"); return false; }
    return true;
}

/* ---- the entry points FmiNativeBinding binds ---- */

int64_t fmiMaster_Create(void)
{
    return (int64_t)(intptr_t)calloc(1, sizeof(Master));
}

static void Unload(Fmu *fmu)
{
    if (fmu->instance) {
        if (fmu->initialized) fmu->terminate(fmu->instance);
        fmu->freeInstance(fmu->instance);
    }
    if (fmu->library) dlclose(fmu->library);
    free(fmu->variables);
    memset(fmu, 0, sizeof *fmu);
}

int fmiMaster_Destroy(int64_t handle)
{
    Master *m = (Master *)(intptr_t)handle;
    if (!m) return ST_ERROR;
    for (int i = 0; i < m->count; i++) Unload(&m->fmus[i]);
    free(m->fmus);
    free(m->log);
    free(m);
    return ST_OK;
}

int fmiMaster_AddFmu(int64_t handle, const char *directory, int *index)
{
    Master *m = (Master *)(intptr_t)handle;
    *index = -1;
    if (!m) return ST_FATAL;
    if (m->setUp) { Log(m, "AddFmu: the master is already set up"); return ST_ERROR; }
    Fmu fmu = { 0 };
    char path[4096], token[1024];
    snprintf(path, sizeof path, "%s/modelDescription.xml", directory);
    char *xml = ReadFile(path);
    if (!xml) { Log(m, "cannot open %s", path); return ST_LOAD_FAILED; }
    bool described = ReadModelDescription(m, xml, &fmu, token, sizeof token);
    free(xml);
    if (!described) { Unload(&fmu); return ST_LOAD_FAILED; }

    snprintf(path, sizeof path, "%s/binaries/" PLATFORM "/%s.so", directory, fmu.identifier);
    fmu.library = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (!fmu.library) { Log(m, "dlopen: %s", dlerror()); Unload(&fmu); return ST_LOAD_FAILED; }
    struct { const char *name; void **target; } symbols[] = {
        { "fmi3InstantiateCoSimulation", (void **)&fmu.instantiate }, { "fmi3EnterInitializationMode", (void **)&fmu.enterInit },
        { "fmi3ExitInitializationMode", (void **)&fmu.exitInit }, { "fmi3Terminate", (void **)&fmu.terminate },
        { "fmi3FreeInstance", (void **)&fmu.freeInstance }, { "fmi3DoStep", (void **)&fmu.doStep },
    };
    for (size_t s = 0; s < sizeof symbols / sizeof *symbols; s++)
        if (!(*symbols[s].target = dlsym(fmu.library, symbols[s].name))) {
            Log(m, "%s: undefined symbol %s", path, symbols[s].name);
            Unload(&fmu);
            return ST_LOAD_FAILED;
        }
    for (int k = 0; k < ACCESS_KINDS; k++) {
        char name[32];
        snprintf(name, sizeof name, "fmi3Set%s", AccessTypes[k]);
        fmu.set[k] = (AccessFn)dlsym(fmu.library, name);
        snprintf(name, sizeof name, "fmi3Get%s", AccessTypes[k]);
        fmu.get[k] = (AccessFn)dlsym(fmu.library, name);
        if (!fmu.set[k] || !fmu.get[k]) {
            Log(m, "%s: undefined symbol fmi3Set/Get%s", path, AccessTypes[k]);
            Unload(&fmu);
            return ST_LOAD_FAILED;
        }
    }

    char resources[4096];
    snprintf(resources, sizeof resources, "%s/resources/", directory);
    fmu.instance = fmu.instantiate(fmu.identifier, token, resources, false, true, false, false, NULL, 0, m, FmuLog, NULL);
    if (!fmu.instance) {
        Log(m, "fmi3InstantiateCoSimulation of %s failed", fmu.identifier);
        Unload(&fmu);
        return ST_LOAD_FAILED;
    }
    Fmu *grown = realloc(m->fmus, (size_t)(m->count + 1) * sizeof *grown);
    if (!grown) { Unload(&fmu); return ST_FATAL; }
    m->fmus = grown;
    m->fmus[m->count] = fmu;
    *index = m->count++;
    return ST_OK;
}

int fmiMaster_Setup(int64_t handle, double startTime, double tolerance)
{
    Master *m = (Master *)(intptr_t)handle;
    if (!m) return ST_FATAL;
    if (m->count == 0) { Log(m, "Setup: no FMU was added"); return ST_ERROR; }
    for (int i = 0; i < m->count; i++) {
        Fmu *fmu = &m->fmus[i];
        int rc = fmu->enterInit(fmu->instance, tolerance > 0, tolerance, startTime, false, 0);
        if (rc == ST_OK) rc = fmu->exitInit(fmu->instance);
        if (rc != ST_OK) { Log(m, "%s: initialization ended with %s", fmu->identifier, Name(rc)); return rc; }
        fmu->initialized = true;
    }
    m->time = startTime;
    m->setUp = true;
    return ST_OK;
}

int fmiMaster_Step(int64_t handle, double dt)
{
    Master *m = (Master *)(intptr_t)handle;
    if (!m) return ST_FATAL;
    if (!m->setUp) { Log(m, "Step: the master is not set up"); return ST_ERROR; }
    for (int i = 0; i < m->count; i++) {
        bool eventNeeded = false, terminate = false, earlyReturn = false;
        double lastTime = m->time;
        int rc = m->fmus[i].doStep(m->fmus[i].instance, m->time, dt, true, &eventNeeded, &terminate, &earlyReturn, &lastTime);
        if (rc != ST_OK) { Log(m, "%s: fmi3DoStep at t=%g ended with %s", m->fmus[i].identifier, m->time, Name(rc)); return rc; }
    }
    m->time += dt;
    return ST_OK;
}

void fmiMaster_Terminate(int64_t handle)
{
    Master *m = (Master *)(intptr_t)handle;
    if (!m) return;
    for (int i = 0; i < m->count; i++)
        if (m->fmus[i].initialized) {
            int rc = m->fmus[i].terminate(m->fmus[i].instance);
            if (rc != ST_OK) Log(m, "%s: fmi3Terminate ended with %s", m->fmus[i].identifier, Name(rc));
            m->fmus[i].initialized = false;
        }
    m->setUp = false;
}

/* The FMU and the access kind of value reference vr, checked against the kinds the caller's type allows;
 * start values go in before setup only. */
static Fmu *Resolve(Master *m, int index, uint32_t vr, int first, int last, int *kind, bool start)
{
    if (!m) return NULL;
    if (start && m->setUp) { Log(m, "start value for %u after setup", vr); return NULL; }
    if (index < 0 || index >= m->count) { Log(m, "no FMU with index %d", index); return NULL; }
    Fmu *fmu = &m->fmus[index];
    for (size_t i = 0; i < fmu->count; i++)
        if (fmu->variables[i].vr == vr) {
            if (fmu->variables[i].kind < first || fmu->variables[i].kind > last) break;
            *kind = fmu->variables[i].kind;
            return fmu;
        }
    Log(m, "%s: no %s variable with value reference %u", fmu->identifier, AccessTypes[first], vr);
    return NULL;
}

static int SetReal(int64_t handle, int index, uint32_t vr, double value, bool start)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, F64, F32, &kind, start);
    if (!fmu) return ST_ERROR;
    float single = (float)value;
    return fmu->set[kind](fmu->instance, &vr, 1, kind == F64 ? (void *)&value : (void *)&single, 1);
}

static int SetInt(int64_t handle, int index, uint32_t vr, int value, bool start)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, I32, I64, &kind, start);
    if (!fmu) return ST_ERROR;
    int32_t narrow = value;
    int64_t wide = value;
    return fmu->set[kind](fmu->instance, &vr, 1, kind == I32 ? (void *)&narrow : (void *)&wide, 1);
}

static int SetBool(int64_t handle, int index, uint32_t vr, int value, bool start)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, BOOLEAN, BOOLEAN, &kind, start);
    if (!fmu) return ST_ERROR;
    bool flag = value != 0;
    return fmu->set[kind](fmu->instance, &vr, 1, &flag, 1);
}

static int SetString(int64_t handle, int index, uint32_t vr, const char *value, bool start)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, STRING, STRING, &kind, start);
    if (!fmu) return ST_ERROR;
    return fmu->set[kind](fmu->instance, &vr, 1, &value, 1);
}

int fmiMaster_SetReal(int64_t m, int fmu, uint32_t vr, double value) { return SetReal(m, fmu, vr, value, false); }
int fmiMaster_SetInt(int64_t m, int fmu, uint32_t vr, int value) { return SetInt(m, fmu, vr, value, false); }
int fmiMaster_SetBool(int64_t m, int fmu, uint32_t vr, int value) { return SetBool(m, fmu, vr, value, false); }
int fmiMaster_SetString(int64_t m, int fmu, uint32_t vr, const char *value) { return SetString(m, fmu, vr, value, false); }
int fmiMaster_SetStartReal(int64_t m, int fmu, uint32_t vr, double value) { return SetReal(m, fmu, vr, value, true); }
int fmiMaster_SetStartInt(int64_t m, int fmu, uint32_t vr, int value) { return SetInt(m, fmu, vr, value, true); }
int fmiMaster_SetStartBool(int64_t m, int fmu, uint32_t vr, int value) { return SetBool(m, fmu, vr, value, true); }
int fmiMaster_SetStartString(int64_t m, int fmu, uint32_t vr, const char *value) { return SetString(m, fmu, vr, value, true); }

int fmiMaster_GetReal(int64_t handle, int index, uint32_t vr, double *value)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, F64, F32, &kind, false);
    if (!fmu) return ST_ERROR;
    float single = 0;
    int rc = fmu->get[kind](fmu->instance, &vr, 1, kind == F64 ? (void *)value : (void *)&single, 1);
    if (kind == F32) *value = single;
    return rc;
}

int fmiMaster_GetInt(int64_t handle, int index, uint32_t vr, int *value)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, I32, I64, &kind, false);
    if (!fmu) return ST_ERROR;
    int32_t narrow = 0;
    int64_t wide = 0;
    int rc = fmu->get[kind](fmu->instance, &vr, 1, kind == I32 ? (void *)&narrow : (void *)&wide, 1);
    *value = kind == I32 ? narrow : (int)wide;
    return rc;
}

int fmiMaster_GetBool(int64_t handle, int index, uint32_t vr, int *value)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, BOOLEAN, BOOLEAN, &kind, false);
    if (!fmu) return ST_ERROR;
    bool flag = false;
    int rc = fmu->get[kind](fmu->instance, &vr, 1, &flag, 1);
    *value = flag ? 1 : 0;
    return rc;
}

/* Writes the text and its terminator into buffer; a result below -1 is the size it needs, -1 an error. */
static int CopyOut(const char *text, size_t length, char *buffer, int size)
{
    if (length + 1 > (size_t)size) return -(int)(length + 1);
    memcpy(buffer, text, length);
    buffer[length] = '\0';
    return (int)length;
}

int fmiMaster_GetString(int64_t handle, int index, uint32_t vr, char *buffer, int size)
{
    int kind;
    Fmu *fmu = Resolve((Master *)(intptr_t)handle, index, vr, STRING, STRING, &kind, false);
    if (!fmu) return -1;
    const char *value = NULL;
    int rc = fmu->get[kind](fmu->instance, &vr, 1, &value, 1);
    if (rc != ST_OK) return -1;
    return CopyOut(value ? value : "", value ? strlen(value) : 0, buffer, size);
}

int fmiMaster_DrainLog(int64_t handle, char *buffer, int size)
{
    Master *m = (Master *)(intptr_t)handle;
    if (!m || m->logLength == 0) return CopyOut("", 0, buffer, size);
    int written = CopyOut(m->log, m->logLength, buffer, size);
    if (written >= 0) m->logLength = 0;
    return written;
}
