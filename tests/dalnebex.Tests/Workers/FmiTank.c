/* A tank as an FMI 3.0 co-simulation binary, for the FMU that FmiWorkerTests builds: the level y integrates the
 * inflow u; count adds k * mode each step; full follows the input on; echo passes the string label through.
 * A negative inflow fails the step. With resources/one-instance it allows one live instance per process. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*LogMessage)(void *env, int status, const char *category, const char *message);
typedef struct {
    double u, y, h;
    int32_t k, count;
    int64_t mode;
    bool on, full;
    char label[256], echo[256];
    void *env;
    LogMessage log;
} Tank;

static int live;
static bool onePerProcess;

void *fmi3InstantiateCoSimulation(const char *name, const char *token, const char *resources, bool visible,
    bool loggingOn, bool eventModeUsed, bool earlyReturnAllowed, const uint32_t *required, size_t nRequired,
    void *env, LogMessage log, void *intermediateUpdate)
{
    char path[4096];
    snprintf(path, sizeof path, "%sone-instance", resources ? resources : "");
    FILE *marker = fopen(path, "r");
    if (marker) { fclose(marker); onePerProcess = true; }
    if (onePerProcess && live > 0) { log(env, 3, "logStatusError", "There has already been one created"); return NULL; }
    Tank *t = calloc(1, sizeof *t);
    t->u = 2; t->k = 3; t->mode = 1;
    strcpy(t->label, "tank-1");
    t->env = env;
    t->log = log;
    live++;
    return t;
}

int fmi3EnterInitializationMode(void *i, bool toleranceDefined, double tolerance, double start, bool stopDefined, double stop) { return 0; }

int fmi3ExitInitializationMode(void *i)
{
    Tank *t = i;
    t->full = t->on;
    strcpy(t->echo, t->label);
    return 0;
}

int fmi3DoStep(void *i, double time, double dt, bool noSetState, bool *eventNeeded, bool *terminate, bool *earlyReturn, double *last)
{
    Tank *t = i;
    if (t->u < 0) { t->log(t->env, 3, "logStatusError", "negative inflow"); return 3; }
    t->y += t->u * dt;
    t->count += t->k * (int32_t)t->mode;
    t->full = t->on;
    strcpy(t->echo, t->label);
    *last = time + dt;
    return 0;
}

int fmi3Terminate(void *i) { return 0; }
void fmi3FreeInstance(void *i) { free(i); live--; }

/* Values by value reference: 0 u, 1 y, 8 h (Float64); 2 k, 3 count (Int32); 7 mode (Enumeration, Int64);
 * 4 on, 5 full (Boolean); 6 label, 9 echo (String). Another reference or type is an error. */
static double *Float64(Tank *t, uint32_t vr) { return vr == 0 ? &t->u : vr == 1 ? &t->y : vr == 8 ? &t->h : NULL; }
static int32_t *Int32(Tank *t, uint32_t vr) { return vr == 2 ? &t->k : vr == 3 ? &t->count : NULL; }
static bool *Boolean(Tank *t, uint32_t vr) { return vr == 4 ? &t->on : vr == 5 ? &t->full : NULL; }
static char *String(Tank *t, uint32_t vr) { return vr == 6 ? t->label : vr == 9 ? t->echo : NULL; }

int fmi3SetFloat64(void *i, const uint32_t *vr, size_t n, const double *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { double *f = Float64(i, vr[j]); if (!f) return 3; *f = v[j]; } return 0; }
int fmi3GetFloat64(void *i, const uint32_t *vr, size_t n, double *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { double *f = Float64(i, vr[j]); if (!f) return 3; v[j] = *f; } return 0; }
int fmi3SetInt32(void *i, const uint32_t *vr, size_t n, const int32_t *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { int32_t *f = Int32(i, vr[j]); if (!f) return 3; *f = v[j]; } return 0; }
int fmi3GetInt32(void *i, const uint32_t *vr, size_t n, int32_t *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { int32_t *f = Int32(i, vr[j]); if (!f) return 3; v[j] = *f; } return 0; }
int fmi3SetInt64(void *i, const uint32_t *vr, size_t n, const int64_t *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { if (vr[j] != 7) return 3; ((Tank *)i)->mode = v[j]; } return 0; }
int fmi3GetInt64(void *i, const uint32_t *vr, size_t n, int64_t *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { if (vr[j] != 7) return 3; v[j] = ((Tank *)i)->mode; } return 0; }
int fmi3SetBoolean(void *i, const uint32_t *vr, size_t n, const bool *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { bool *f = Boolean(i, vr[j]); if (!f) return 3; *f = v[j]; } return 0; }
int fmi3GetBoolean(void *i, const uint32_t *vr, size_t n, bool *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { bool *f = Boolean(i, vr[j]); if (!f) return 3; v[j] = *f; } return 0; }
int fmi3SetString(void *i, const uint32_t *vr, size_t n, const char *const *v, size_t nv)
{ for (size_t j = 0; j < n; j++) { char *f = String(i, vr[j]); if (!f) return 3; snprintf(f, 256, "%s", v[j]); } return 0; }
int fmi3GetString(void *i, const uint32_t *vr, size_t n, const char **v, size_t nv)
{ for (size_t j = 0; j < n; j++) { char *f = String(i, vr[j]); if (!f) return 3; v[j] = f; } return 0; }

/* The model has no Float32 variables. */
int fmi3SetFloat32(void *i, const uint32_t *vr, size_t n, const float *v, size_t nv) { return n ? 3 : 0; }
int fmi3GetFloat32(void *i, const uint32_t *vr, size_t n, float *v, size_t nv) { return n ? 3 : 0; }
