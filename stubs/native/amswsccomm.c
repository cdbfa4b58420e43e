/* Stand-in for the Security Center bridge amswsccomm.dll. Windows keeps a security product's
 * registration and state in the Security Center; here the bridge keeps what it is told in the
 * state file ~/.amswsccomm.state, one "name=value" line each: the authenticated process and
 * product, the registered provider, program and bundle folder, the product state, the up-to-date
 * flag, the settings substatus, the days to expiry and the uninstall steps. Calls made out of
 * order fail: everything but the log callback needs an authenticated process, unregistering needs
 * a registration. The key file must exist; its content is not judged. Every call is reported
 * through the log callback when one is set. Results: 0 done, 1 not authenticated, 2 bad argument,
 * 3 not registered. */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { const char *key_path; unsigned product_id, api_major_version, api_minor_version; } auth_data_t;
typedef struct { const char *LogFile; } log_user_data_t;
typedef void (*log_callback_t)(int level, const char *message, void *user_data);

#define MAX_ENTRIES 32
static char names[MAX_ENTRIES][64], values[MAX_ENTRIES][1024];
static int count;
static log_callback_t log_callback;
static log_user_data_t log_user_data;
static const char *state_names[] = { "ON", "OFF", "SNOOZED", "EXPIRED" };

static void state_path(char *path, size_t size)
{
    snprintf(path, size, "%s/.amswsccomm.state", getenv("HOME") ? getenv("HOME") : ".");
}

static void load(void)
{
    char path[1024], line[1200];
    state_path(path, sizeof path);
    count = 0;
    FILE *file = fopen(path, "r");
    if (!file)
        return;
    while (count < MAX_ENTRIES && fgets(line, sizeof line, file))
    {
        char *eq = strchr(line, '=');
        if (!eq)
            continue;
        *eq = 0;
        line[strcspn(line, "\n")] = 0;
        eq[1 + strcspn(eq + 1, "\n")] = 0;
        snprintf(names[count], sizeof names[count], "%s", line);
        snprintf(values[count++], sizeof values[0], "%s", eq + 1);
    }
    fclose(file);
}

static void save(void)
{
    char path[1024];
    state_path(path, sizeof path);
    FILE *file = fopen(path, "w");
    if (!file)
        return;
    for (int i = 0; i < count; i++)
        if (values[i][0])
            fprintf(file, "%s=%s\n", names[i], values[i]);
    fclose(file);
}

static const char *get(const char *name)
{
    for (int i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return values[i];
    return "";
}

static void set(const char *name, const char *format, ...)
{
    int i = 0;
    while (i < count && strcmp(names[i], name) != 0)
        i++;
    if (i == MAX_ENTRIES)
        return;
    if (i == count)
        snprintf(names[count++], sizeof names[0], "%s", name);
    va_list args;
    va_start(args, format);
    vsnprintf(values[i], sizeof values[i], format, args);
    va_end(args);
}

static int authenticated(void)
{
    return atoi(get("authenticated_pid")) == (int)getpid();
}

/* Saves the state and reports the call's result through the log callback. */
static int done(const char *call, int result)
{
    char message[256];
    save();
    snprintf(message, sizeof message, "%s result %d", call, result);
    if (log_callback)
        log_callback(0, message, &log_user_data);
    return result;
}

void AMSWSC_set_log_callback(log_callback_t callback, int level, log_user_data_t user_data)
{
    (void)level;
    log_callback = callback;
    log_user_data = user_data;
}

int AMSWSC_authenticate(auth_data_t *data)
{
    load();
    if (!data || !data->key_path || access(data->key_path, R_OK) != 0 || data->api_major_version != 1)
        return done("authenticate", 2);
    set("authenticated_pid", "%d", (int)getpid());
    set("product_id", "%u", data->product_id);
    return done("authenticate", 0);
}

int AMSWSC_register_remediation(const char *exe_path, const char *provider_name, const char *bundle_folder)
{
    load();
    if (!authenticated())
        return done("register_remediation", 1);
    if (!exe_path || !provider_name || !*provider_name || !bundle_folder)
        return done("register_remediation", 2);
    set("provider", "%s", provider_name);
    set("exe", "%s", exe_path);
    set("bundle", "%s", bundle_folder);
    return done("register_remediation", 0);
}

int AMSWSC_unregister_remediation(void)
{
    load();
    if (!authenticated())
        return done("unregister_remediation", 1);
    if (!*get("provider"))
        return done("unregister_remediation", 3);
    set("provider", "");
    set("exe", "");
    set("bundle", "");
    return done("unregister_remediation", 0);
}

int AMSWSC_update_status(int state, int up_to_date)
{
    load();
    if (!authenticated())
        return done("update_status", 1);
    if (state < 0 || state > 3)
        return done("update_status", 2);
    set("state", "%s", state_names[state]);
    set("up_to_date", "%d", up_to_date != 0);
    return done("update_status", 0);
}

int AMSWSC_update_settings_substatus(int substatus)
{
    load();
    if (!authenticated())
        return done("update_settings_substatus", 1);
    set("substatus", "%d", substatus);
    return done("update_settings_substatus", 0);
}

int AMSWSC_notify_expiration(int days)
{
    load();
    if (!authenticated())
        return done("notify_expiration", 1);
    set("expiration_days", "%d", days);
    return done("notify_expiration", 0);
}

int AMSWSC_prepare_uninstall(void)
{
    load();
    if (!authenticated())
        return done("prepare_uninstall", 1);
    set("uninstall_prepared", "1");
    return done("prepare_uninstall", 0);
}

int AMSWSC_shutdown_protected_service(void)
{
    load();
    if (!authenticated())
        return done("shutdown_protected_service", 1);
    set("protected_service", "stopped");
    return done("shutdown_protected_service", 0);
}
