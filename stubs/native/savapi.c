/* Stand-in for the antivirus engine savapi.dll, which cannot be had here. It judges no licence
 * key. It does the engine's work on Linux terms: instances keep their options and the callbacks
 * registered on them; a scan reads the file and matches it against the signatures listed in
 * vdf.txt in the VDF folder ("version <a.b.c.d>" and "name|type|message|pattern" lines), reporting
 * through the callbacks; on-access instances scan the files changed in the folder named by the
 * stand-in-only environment variable SAVAPI_STUB_ONACCESS_DIR and ask whether to allow them. */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { OK = 0, BUSY = 1, BUFFER_TOO_SMALL = 2, INVALID_PARAMETER = 3, NOT_INITIALIZED = 4, NOT_FOUND = 5, ERROR = 6 };
enum { CB_FILE_STATUS, CB_ERROR, CB_PRE_SCAN, CB_ARCHIVE_OPEN, CB_PROGRESS, CB_CONTENT, CB_DETAILS, CB_OA_RESULT, CB_APC, CB_COUNT };
enum { LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR };
/* option numbers as the wrapper's Options enum has them */
enum { O_ARCHIVE_SCAN = 7, O_AVE_VERSION = 8, O_DESCR_FIRST = 9, O_DESCR_LAST = 21, O_DETECT_FIRST = 22,
       O_DETECT_ALLTYPES = 24, O_DETECT_LAST = 35, O_EXPIRE = 36, O_MALWARE_NAMES_FILE = 42, O_PID = 49,
       O_SAVAPI = 52, O_SCAN_PROGRESS = 54, O_SELECTABLE_DETECT = 57, O_VDFSIGCOUNT = 58, O_VDF_DATE = 59,
       O_VDF_VERSION = 60, OPTION_COUNT = 61 };
enum { OA_SCAN_AT_FILE_CHANGES, OA_SCAN_NETWORK_DRIVES, OA_SCAN_TIMEOUT, OA_EXCEPTED_FILES, OA_EXCEPTED_PROCESSES,
       OA_EXTENSIONS_LIST, OA_OPTION_COUNT };

static const char *option_defaults[OPTION_COUNT] = {
    "30", "", "", "0", "150", "20", "0", "1", NULL,
    "advertising and spyware", "adware", "application of dubious origin", "backdoor control software",
    "dialer", "game", "hidden extension", "joke program", "unusual runtime compression",
    "potentially fraudulent software", "phishing", "potentially unwanted application",
    "security privacy risk",
    "1", "1", "0", "1", "1", "1", "1", "1", "1", "1", "1", "1", "1", "1",
    NULL, "0", "10", "2", "1", "0", NULL, "1", "0", "0", "0", "0", "0", NULL, "0", "0", NULL,
    "smart", "0", "/tmp", "0", NULL, NULL, NULL, NULL };
/* the category codes of DETECT_ADSPY .. DETECT_SPR, in option order */
static const char *detect_codes[] = { "ADSPY", "ADWARE", "", "APPL", "BDC", "DIAL", "GAME", "HIDDENEXT", "JOKE",
                                      "PCK", "PFS", "PHISH", "PUA", "SPR" };

typedef struct {
    int type;
    void *instance;
    const char *file_name;
    int level;
    int scan_answer;
    const char *malware_name, *malware_type, *malware_message;
    int error_code;
    int progress;
    const char *text;
    void *fops_handle, *fops_context;
} callback_data;

typedef int (*callback_fn)(callback_data *);
typedef void (*log_fn)(int level, const char *message, void *user_data);
typedef int (*oa_instance_fn)(void *instance);

typedef struct instance {
    char *options[OPTION_COUNT];
    callback_fn callbacks[CB_COUNT];
    volatile int abort;
    FILE *current;
    struct instance *next;
} instance;

typedef struct { char *name, *type, *message, *pattern; } signature;

typedef struct { unsigned major, minor, build_major, build_minor; } version;
typedef struct { unsigned program_type, api_major, api_minor; const char *engine_dir, *vdf_dir, *key_file; } init_properties;
typedef struct { unsigned scm_pending_time, threads; } oa_init_data;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_rwlock_t signatures_lock = PTHREAD_RWLOCK_INITIALIZER;
static int initialized, apc_initialized, oa_initialized;
static char *vdf_dir, *names_file;
static char vdf_version[64] = "0.0.0.0", vdf_date[16] = "19700101";
static signature *signatures;
static int signature_count;
static instance *instances;
static log_fn log_callback;
static int log_level = LOG_ERROR;
static unsigned oa_threads;
static instance **oa_instances;
static int oa_count, oa_next;
static oa_instance_fn oa_uninit;
static char *oa_options[OA_OPTION_COUNT];
static pthread_t oa_thread;
static volatile int oa_running;

static void log_message(int level, const char *format, const char *arg)
{
    char message[1024];
    if (!log_callback || level < log_level)
        return;
    snprintf(message, sizeof message, format, arg);
    log_callback(level, message, NULL);
}

static void free_signatures(void)
{
    for (int i = 0; i < signature_count; i++)
        free(signatures[i].name);
    free(signatures);
    signatures = NULL;
    signature_count = 0;
}

static char *slashes(const char *path)
{
    char *copy = strdup(path ? path : "");
    for (char *c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

/* reads <dir>/vdf.txt; the signatures in use stay when the file cannot be read */
static int load_signatures(const char *dir)
{
    char *folder = slashes(dir), path[4096], line[4096];
    snprintf(path, sizeof path, "%s/vdf.txt", folder);
    free(folder);
    FILE *file = fopen(path, "r");
    if (!file) {
        log_message(LOG_ERROR, "cannot read the signatures %s", path);
        return NOT_FOUND;
    }
    struct stat info;
    fstat(fileno(file), &info);
    pthread_rwlock_wrlock(&signatures_lock);
    free_signatures();
    strftime(vdf_date, sizeof vdf_date, "%Y%m%d", localtime(&info.st_mtime));
    strcpy(vdf_version, "0.0.0.0");
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "version %63s", vdf_version) == 1 || line[0] == '#' || !line[0])
            continue;
        char *copy = strdup(line), *fields[4] = { copy, NULL, NULL, NULL };
        for (int i = 1; i < 4 && fields[i - 1]; i++)
            if ((fields[i] = strchr(fields[i - 1], '|')))
                *fields[i]++ = 0;
        if (!fields[3] || !fields[3][0]) {
            free(copy);
            continue;
        }
        signatures = realloc(signatures, (signature_count + 1) * sizeof *signatures);
        signatures[signature_count++] = (signature){ fields[0], fields[1], fields[2], fields[3] };
    }
    pthread_rwlock_unlock(&signatures_lock);
    fclose(file);
    log_message(LOG_INFO, "signatures loaded from %s", path);
    return OK;
}

static instance *find(void *handle)
{
    for (instance *i = instances; i; i = i->next)
        if (i == handle)
            return i;
    return NULL;
}

static instance *new_instance(void)
{
    instance *created = calloc(1, sizeof *created);
    for (int i = 0; i < OPTION_COUNT; i++)
        created->options[i] = strdup(option_defaults[i] ? option_defaults[i] : "");
    created->next = instances;
    instances = created;
    return created;
}

static void free_instance(instance *gone)
{
    for (instance **i = &instances; *i; i = &(*i)->next)
        if (*i == gone) {
            *i = gone->next;
            break;
        }
    for (int i = 0; i < OPTION_COUNT; i++)
        free(gone->options[i]);
    free(gone);
}

static int report(instance *inst, int type, callback_data *data)
{
    callback_fn callback = inst->callbacks[type];
    data->type = type;
    data->instance = inst;
    return callback ? callback(data) : 0;
}

/* a signature of a detection category counts only while that category is enabled */
static int detected(instance *inst, const signature *sig)
{
    if (!strcmp(inst->options[O_DETECT_ALLTYPES], "1"))
        return 1;
    for (int o = O_DETECT_FIRST; o <= O_DETECT_LAST; o++)
        if (detect_codes[o - O_DETECT_FIRST][0] && !strcasecmp(sig->type, detect_codes[o - O_DETECT_FIRST]))
            return !strcmp(inst->options[o], "1");
    return 1;
}

static int scan_file(instance *inst, const char *fileName)
{
    char *path = slashes(fileName), details[128];
    callback_data data = { 0 };
    data.file_name = fileName;
    inst->abort = 0;
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file) {
        data.error_code = errno == ENOENT ? NOT_FOUND : ERROR;
        log_message(LOG_WARNING, "cannot open %s", fileName);
        report(inst, CB_ERROR, &data);
        return data.error_code;
    }
    inst->current = file;
    data.fops_handle = file;
    data.fops_context = inst;
    if (report(inst, CB_PRE_SCAN, &data)) {
        inst->current = NULL;
        fclose(file);
        return OK;
    }
    fseek(file, 0, SEEK_SET);
    struct stat info;
    fstat(fileno(file), &info);
    size_t size = info.st_size, done = 0;
    char *content = malloc(size + 1);
    while (done < size && !inst->abort) {
        size_t chunk = fread(content + done, 1, size - done < 65536 ? size - done : 65536, file);
        if (chunk == 0)
            break;
        done += chunk;
        if (!strcmp(inst->options[O_SCAN_PROGRESS], "1")) {
            data.progress = (int)(done * 100 / size);
            report(inst, CB_PROGRESS, &data);
        }
    }
    inst->current = NULL;
    fclose(file);
    if (inst->abort) {
        free(content);
        log_message(LOG_INFO, "scan of %s aborted", fileName);
        return ERROR;
    }
    int archive = done >= 4 && !memcmp(content, "PK\3\4", 4);
    data.text = archive ? "application/zip" : memchr(content, 0, done) ? "application/octet-stream" : "text/plain";
    report(inst, CB_CONTENT, &data);
    if (archive && !strcmp(inst->options[O_ARCHIVE_SCAN], "1") && report(inst, CB_ARCHIVE_OPEN, &data)) {
        free(content);
        return OK;
    }
    pthread_rwlock_rdlock(&signatures_lock);
    const signature *match = NULL;
    for (int i = 0; i < signature_count && !match; i++)
        if (memmem(content, done, signatures[i].pattern, strlen(signatures[i].pattern)) && detected(inst, &signatures[i]))
            match = &signatures[i];
    signature found = { strdup(match ? match->name : ""), strdup(match ? match->type : ""), strdup(match ? match->message : "") };
    snprintf(details, sizeof details, "%zu bytes, %d signatures", done, signature_count);
    pthread_rwlock_unlock(&signatures_lock);
    data.text = details;
    report(inst, CB_DETAILS, &data);
    data.text = NULL;
    data.scan_answer = match ? 1 : 0;
    data.malware_name = found.name;
    data.malware_type = found.type;
    data.malware_message = found.message;
    if (match)
        log_message(LOG_WARNING, "malware found in %s", fileName);
    report(inst, CB_FILE_STATUS, &data);
    free(found.name);
    free(found.type);
    free(found.message);
    free(content);
    return OK;
}

int SAVAPI_initialize(init_properties *properties)
{
    if (!properties)
        return INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    int status = load_signatures(properties->vdf_dir);
    if (status == OK) {
        free(vdf_dir);
        vdf_dir = strdup(properties->vdf_dir);
        if (!names_file) {
            char *folder = slashes(vdf_dir);
            asprintf(&names_file, "%s/malware_names.txt", folder);
            free(folder);
        }
        initialized = 1;
        log_message(LOG_INFO, "engine initialized, key file %s not judged", properties->key_file ? properties->key_file : "");
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int SAVAPI_OA_uninitialize(void);

int SAVAPI_uninitialize(void)
{
    if (!initialized)
        return NOT_INITIALIZED;
    if (oa_initialized)
        SAVAPI_OA_uninitialize();
    pthread_mutex_lock(&lock);
    while (instances)
        free_instance(instances);
    pthread_rwlock_wrlock(&signatures_lock);
    free_signatures();
    pthread_rwlock_unlock(&signatures_lock);
    initialized = apc_initialized = 0;
    pthread_mutex_unlock(&lock);
    return OK;
}

int SAVAPI_APC_initialize(void *data)
{
    if (!initialized)
        return NOT_INITIALIZED;
    apc_initialized = 1;
    return OK;
}

int SAVAPI_APC_uninitialize(void)
{
    if (!apc_initialized)
        return NOT_INITIALIZED;
    apc_initialized = 0;
    return OK;
}

int SAVAPI_get_version(version *v)
{
    *v = (version){ 5, 3, 0, 0 };
    return OK;
}

int SAVAPI_engine_versions_get(version *engine, version *pack, version *vdf)
{
    if (!initialized)
        return NOT_INITIALIZED;
    *engine = *pack = (version){ 8, 3, 64, 0 };
    *vdf = (version){ 0, 0, 0, 0 };
    sscanf(vdf_version, "%u.%u.%u.%u", &vdf->major, &vdf->minor, &vdf->build_major, &vdf->build_minor);
    return OK;
}

int SAVAPI_reload_engine(void)
{
    if (!initialized)
        return NOT_INITIALIZED;
    return load_signatures(vdf_dir);
}

int SAVAPI_reload_engine_ex(init_properties *properties)
{
    if (!initialized)
        return NOT_INITIALIZED;
    return properties ? load_signatures(properties->vdf_dir) : INVALID_PARAMETER;
}

int SAVAPI_set_log_callback(log_fn callback, int level, int user_data)
{
    log_callback = callback;
    log_level = level;
    return OK;
}

int SAVAPI_extract_malware_names(const char *directory)
{
    char *folder = slashes(directory), *path;
    asprintf(&path, "%s/malware_names.txt", folder);
    free(folder);
    FILE *file = fopen(path, "w");
    if (!file) {
        free(path);
        return NOT_FOUND;
    }
    pthread_rwlock_rdlock(&signatures_lock);
    for (int i = 0; i < signature_count; i++)
        fprintf(file, "%s\n", signatures[i].name);
    pthread_rwlock_unlock(&signatures_lock);
    fclose(file);
    free(names_file);
    names_file = path;
    return OK;
}

int SAVAPI_create_instance(void *init, void **handle)
{
    if (!initialized)
        return NOT_INITIALIZED;
    pthread_mutex_lock(&lock);
    *handle = new_instance();
    pthread_mutex_unlock(&lock);
    return OK;
}

int SAVAPI_release_instance(void **handle)
{
    pthread_mutex_lock(&lock);
    instance *inst = find(*handle);
    if (inst)
        free_instance(inst);
    pthread_mutex_unlock(&lock);
    if (!inst)
        return INVALID_PARAMETER;
    *handle = NULL;
    return OK;
}

int SAVAPI_register_callback(void *handle, int type, callback_fn callback)
{
    instance *inst = find(handle);
    if (!inst || type < 0 || type >= CB_COUNT)
        return INVALID_PARAMETER;
    inst->callbacks[type] = callback;
    return OK;
}

int SAVAPI_unregister_callback(void *handle, int type, callback_fn callback)
{
    instance *inst = find(handle);
    if (!inst || type < 0 || type >= CB_COUNT)
        return INVALID_PARAMETER;
    if (inst->callbacks[type] != callback)
        return NOT_FOUND;
    inst->callbacks[type] = NULL;
    return OK;
}

int SAVAPI_scan(void *handle, const char *fileName)
{
    instance *inst = find(handle);
    if (!initialized)
        return NOT_INITIALIZED;
    return inst && fileName ? scan_file(inst, fileName) : INVALID_PARAMETER;
}

int SAVAPI_send_signal(void *handle, unsigned signal, void *data)
{
    instance *inst = find(handle);
    if (!inst || signal != 1)
        return INVALID_PARAMETER;
    inst->abort = 1;
    return OK;
}

static int read_only(int option)
{
    return option == O_AVE_VERSION || (option >= O_DESCR_FIRST && option <= O_DESCR_LAST) || option == O_EXPIRE ||
           option == O_MALWARE_NAMES_FILE || option == O_PID || option == O_SAVAPI || option >= O_SELECTABLE_DETECT;
}

int SAVAPI_set(void *handle, int option, const char *value)
{
    instance *inst = find(handle);
    if (!inst || option < 0 || option >= OPTION_COUNT || read_only(option) || !value)
        return INVALID_PARAMETER;
    free(inst->options[option]);
    inst->options[option] = strdup(value);
    return OK;
}

static int copy_out(const char *value, char *buffer, unsigned *size)
{
    unsigned needed = strlen(value) + 1;
    if (needed > *size) {
        *size = needed;
        return BUFFER_TOO_SMALL;
    }
    memcpy(buffer, value, needed);
    *size = needed;
    return OK;
}

int SAVAPI_get(void *handle, int option, char *buffer, unsigned *size)
{
    char value[4096];
    instance *inst = find(handle);
    if (!inst || option < 0 || option >= OPTION_COUNT)
        return INVALID_PARAMETER;
    time_t now = time(NULL);
    switch (option) {
    case O_AVE_VERSION: strcpy(value, "8.3.64.0"); break;
    case O_SAVAPI: strcpy(value, "5.3.0.0"); break;
    case O_VDF_VERSION: strcpy(value, vdf_version); break;
    case O_VDF_DATE: strcpy(value, vdf_date); break;
    case O_VDFSIGCOUNT: snprintf(value, sizeof value, "%d", signature_count); break;
    case O_PID: snprintf(value, sizeof value, "%d", (int)getpid()); break;
    /* no key is judged: it reads as ending on the day the engine runs */
    case O_EXPIRE: strftime(value, sizeof value, "%Y%m%d", localtime(&now)); break;
    case O_MALWARE_NAMES_FILE: snprintf(value, sizeof value, "%s", names_file ? names_file : ""); break;
    case O_SELECTABLE_DETECT: strcpy(value, "ADSPY;ADWARE;APPL;BDC;DIAL;GAME;HIDDENEXT;JOKE;PCK;PFS;PHISH;PUA;SPR"); break;
    default: snprintf(value, sizeof value, "%s", inst->options[option]);
    }
    return copy_out(value, buffer, size);
}

/* file operations on the file being scanned: the handle, or else the instance's current file */
static FILE *fops_file(void *handle, void *fops_handle)
{
    if (fops_handle)
        return fops_handle;
    instance *inst = find(handle);
    return inst ? inst->current : NULL;
}

int SAVAPI_fops_get_size(void *handle, void *fops, void *context, long long *size)
{
    struct stat info;
    FILE *file = fops_file(handle, fops);
    if (!file || fstat(fileno(file), &info))
        return ERROR;
    *size = info.st_size;
    return OK;
}

int SAVAPI_fops_read(void *handle, void *fops, void *context, void *buffer, unsigned long long count, unsigned long long *read)
{
    FILE *file = fops_file(handle, fops);
    if (!file)
        return ERROR;
    *read = fread(buffer, 1, count, file);
    return ferror(file) ? ERROR : OK;
}

int SAVAPI_fops_tell(void *handle, void *fops, void *context, long long *position)
{
    FILE *file = fops_file(handle, fops);
    if (!file || (*position = ftell(file)) < 0)
        return ERROR;
    return OK;
}

int SAVAPI_fops_seek(void *handle, void *fops, void *context, long long offset, int origin)
{
    FILE *file = fops_file(handle, fops);
    return file && !fseek(file, offset, origin) ? OK : ERROR;
}

int SAVAPI_fops_getc(void *handle, void *fops, void *context)
{
    FILE *file = fops_file(handle, fops);
    return file ? fgetc(file) : -1;
}

int SAVAPI_fops_putc(void *handle, void *fops, void *context, int character)
{
    FILE *file = fops_file(handle, fops);
    return file ? fputc(character, file) : -1;
}

int SAVAPI_fops_flush(void *handle, void *fops, void *context)
{
    FILE *file = fops_file(handle, fops);
    return file && !fflush(file) ? OK : ERROR;
}

/* on-access */

int SAVAPI_OA_initialize(oa_init_data *data)
{
    if (!initialized)
        return NOT_INITIALIZED;
    oa_threads = data && data->threads ? data->threads : 1;
    for (int i = 0; i < OA_OPTION_COUNT; i++) {
        free(oa_options[i]);
        oa_options[i] = strdup(i == OA_SCAN_AT_FILE_CHANGES ? "1" : i == OA_SCAN_TIMEOUT ? "0" : "");
    }
    oa_initialized = 1;
    return OK;
}

int SAVAPI_OA_set(int option, const char *value)
{
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (option < 0 || option >= OA_OPTION_COUNT || !value)
        return INVALID_PARAMETER;
    free(oa_options[option]);
    oa_options[option] = strdup(value);
    return OK;
}

int SAVAPI_OA_get(int option, char *buffer, unsigned *size)
{
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (option < 0 || option >= OA_OPTION_COUNT)
        return INVALID_PARAMETER;
    return copy_out(oa_options[option], buffer, size);
}

int SAVAPI_OA_create_instances(oa_instance_fn init, oa_instance_fn uninit)
{
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (oa_count)
        return BUSY;
    oa_instances = calloc(oa_threads, sizeof *oa_instances);
    oa_uninit = uninit;
    for (unsigned i = 0; i < oa_threads; i++) {
        pthread_mutex_lock(&lock);
        instance *inst = new_instance();
        pthread_mutex_unlock(&lock);
        if (init && init(inst)) {
            pthread_mutex_lock(&lock);
            free_instance(inst);
            pthread_mutex_unlock(&lock);
            continue;
        }
        oa_instances[oa_count++] = inst;
    }
    return oa_count ? OK : ERROR;
}

/* a path under one of the ';'-separated "folder\*.*" patterns, or with an extension off the list */
static int skipped(const char *path)
{
    char *list = slashes(oa_options[OA_EXCEPTED_FILES]), *save, *entry;
    int skip = 0;
    for (entry = strtok_r(list, ";", &save); entry && !skip; entry = strtok_r(NULL, ";", &save)) {
        size_t prefix = strcspn(entry, "*?");
        skip = prefix > 0 && !strncasecmp(path, entry, prefix);
    }
    free(list);
    const char *extension = strrchr(path, '.'), *slash = strrchr(path, '/');
    if (skip || !oa_options[OA_EXTENSIONS_LIST][0])
        return skip;
    if (!extension || (slash && extension < slash))
        return 1;
    list = strdup(oa_options[OA_EXTENSIONS_LIST]);
    skip = 1;
    for (entry = strtok_r(list, ";, ", &save); entry && skip; entry = strtok_r(NULL, ";, ", &save)) {
        while (*entry == '*' || *entry == '.')
            entry++;
        skip = strcasecmp(entry, extension + 1) != 0;
    }
    free(list);
    return skip;
}

static char *oa_folder;
static int oa_fd;

static void *watch(void *unused)
{
    char events[8192] __attribute__((aligned(8))), path[4096];
    int fd = oa_fd;
    log_message(LOG_INFO, "on-access watching %s", oa_folder);
    while (oa_running) {
        struct pollfd ready = { fd, POLLIN, 0 };
        if (poll(&ready, 1, 100) <= 0)
            continue;
        ssize_t length = read(fd, events, sizeof events);
        for (char *at = events; length > 0 && at < events + length;) {
            struct inotify_event *event = (struct inotify_event *)at;
            at += sizeof *event + event->len;
            if (!event->len || !strcmp(oa_options[OA_SCAN_AT_FILE_CHANGES], "0"))
                continue;
            snprintf(path, sizeof path, "%s/%s", oa_folder, event->name);
            if (skipped(path))
                continue;
            instance *inst = oa_instances[oa_next++ % oa_count];
            if (scan_file(inst, path) != OK)
                continue;
            callback_data data = { 0 };
            data.file_name = path;
            int deny = report(inst, CB_OA_RESULT, &data) == 1;
            log_message(deny ? LOG_WARNING : LOG_DEBUG, deny ? "on-access denied %s" : "on-access allowed %s", path);
        }
    }
    close(fd);
    return NULL;
}

int SAVAPI_OA_start_scan(void)
{
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (!oa_count)
        return ERROR;
    if (oa_running)
        return OK;
    free(oa_folder);
    oa_folder = slashes(getenv("SAVAPI_STUB_ONACCESS_DIR"));
    if (!oa_folder[0])
        return OK;
    /* the watch is in place before this returns, so no change after it is missed */
    oa_fd = inotify_init1(IN_NONBLOCK);
    if (oa_fd < 0 || inotify_add_watch(oa_fd, oa_folder, IN_CLOSE_WRITE | IN_MOVED_TO) < 0) {
        log_message(LOG_ERROR, "on-access cannot watch %s", oa_folder);
        if (oa_fd >= 0)
            close(oa_fd);
        return ERROR;
    }
    oa_running = 1;
    return pthread_create(&oa_thread, NULL, watch, NULL) ? ERROR : OK;
}

int SAVAPI_OA_stop_scan(void)
{
    if (!oa_initialized)
        return NOT_INITIALIZED;
    if (oa_running) {
        oa_running = 0;
        pthread_join(oa_thread, NULL);
    }
    return OK;
}

int SAVAPI_OA_uninitialize(void)
{
    if (!oa_initialized)
        return NOT_INITIALIZED;
    SAVAPI_OA_stop_scan();
    for (int i = 0; i < oa_count; i++) {
        if (oa_uninit)
            oa_uninit(oa_instances[i]);
        pthread_mutex_lock(&lock);
        free_instance(oa_instances[i]);
        pthread_mutex_unlock(&lock);
    }
    free(oa_instances);
    oa_instances = NULL;
    oa_count = 0;
    oa_initialized = 0;
    return OK;
}
