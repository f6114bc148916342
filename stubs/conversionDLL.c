/*
 * Stand-in for the native half of conversionDLL, which was compiled into the Windows DLL and is
 * not in the repository: the video reader, the splitter, the ASF (Windows Media) muxer, the AVCHD
 * encoder, the logger, the camera tables and date strings, and the trial cut-off. The media work
 * is handed on to Debian's ffprobe and ffmpeg. Built as libconversionDLL.so beside Voltaic.exe.
 *
 * Paths arrive in Windows form: a backslash means a slash, a drive letter is dropped, and
 * \\.\pipe\NAME or pipe\NAME name the FIFO pipe/NAME under the working directory.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define MAX_CODECS 8
#define MAX_ARGS 64

typedef struct {
    char codec_id_name[255];
    char codec_type_name[265];
    int width, height;
    int bit_rate;
    int duration;
    int nFrames;
    int reserved;
    double fps;
    char interlaced;
    char pad[3];
    int aspect_num, aspect_den;
    int channels, sample_rate;
    int reserved2;
} VDCodecInfo;

typedef struct {
    int nCodecs;
    int duration;
    int bit_rate;
    int reserved;
    long long file_size;
    int maker, model;
    long long datetime;
    VDCodecInfo codecs[MAX_CODECS];
} VDVideoInfo;

typedef struct {
    VDVideoInfo info;
} VDMovieDesc;

typedef struct {
    int seqSize;
    int reserved[2];
    int count;
    char files[1][512];
} VideoReader;

typedef struct {
    uint64_t startMs, endMs;
} VDTrimDetails;

/* The layout the managed side reads (NativeAVCHD.cs, Module1.VideoReaderGetFileName). */
_Static_assert(sizeof(VDCodecInfo) == 576, "codec record");
_Static_assert(__builtin_offsetof(VDCodecInfo, width) == 520, "width");
_Static_assert(__builtin_offsetof(VDCodecInfo, fps) == 544, "fps");
_Static_assert(__builtin_offsetof(VDCodecInfo, interlaced) == 552, "interlaced");
_Static_assert(__builtin_offsetof(VDCodecInfo, aspect_num) == 556, "aspect");
_Static_assert(__builtin_offsetof(VDVideoInfo, file_size) == 16, "file size");
_Static_assert(__builtin_offsetof(VDVideoInfo, codecs) == 40, "codecs");
_Static_assert(sizeof(VDVideoInfo) == 4648, "details block");
_Static_assert(sizeof(VideoReader) == 528, "reader");

/* ---------------------------------------------------------------- the library's globals */

/*
 * The abort flag, set by Module1.doabort when the user stops, and the percentage of the running
 * stage, read by the program's progress display. Module1 reads and writes both in place, at the
 * addresses these give.
 */
volatile int g_received_sigterm;
volatile double g_percentage = -1.0;

volatile int *getReceivedSigtermAddress(void) { return &g_received_sigterm; }
volatile double *getPercentageAddress(void) { return &g_percentage; }

/* ---------------------------------------------------------------- log */

static pthread_mutex_t log_lock = PTHREAD_MUTEX_INITIALIZER;
static char *log_text;
static size_t log_len, log_cap;
static FILE *log_file;
static __thread char *log_snapshot;

void internal_log(const char *text)
{
    size_t n = strlen(text);
    pthread_mutex_lock(&log_lock);
    if (log_len + n + 1 > log_cap) {
        log_cap = (log_len + n + 1) * 2;
        log_text = realloc(log_text, log_cap);
    }
    memcpy(log_text + log_len, text, n + 1);
    log_len += n;
    if (log_file) {
        fputs(text, log_file);
        fflush(log_file);
    }
    pthread_mutex_unlock(&log_lock);
}

static void logf_(const char *format, ...)
{
    char text[2048];
    va_list args;
    va_start(args, format);
    vsnprintf(text, sizeof text, format, args);
    va_end(args);
    internal_log(text);
}

/* A copy of the log, valid until this thread asks again. */
char *get_log_raw(void)
{
    pthread_mutex_lock(&log_lock);
    free(log_snapshot);
    log_snapshot = strdup(log_text ? log_text : "");
    pthread_mutex_unlock(&log_lock);
    return log_snapshot;
}

void clear_log(void)
{
    pthread_mutex_lock(&log_lock);
    log_len = 0;
    if (log_text)
        log_text[0] = 0;
    pthread_mutex_unlock(&log_lock);
}

/* ---------------------------------------------------------------- paths and processes */

static void native_path(const char *in, char *out, size_t size)
{
    size_t i = 0;
    if (strncmp(in, "\\\\.\\", 4) == 0)
        in += 4;
    else if (isalpha((unsigned char)in[0]) && in[1] == ':')
        in += 2;
    for (; *in && i + 1 < size; in++)
        out[i++] = *in == '\\' ? '/' : *in;
    out[i] = 0;
    if (strncmp(out, "pipe/", 5) == 0) {
        mkdir("pipe", 0755);
        if (access(out, F_OK) != 0)
            mkfifo(out, 0644);
    }
}

static int file_exists(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0;
}

/* Sets the percentage from an "out_time_us=N" line of ffmpeg's -progress report. */
static void progress_line(const char *line, double seconds)
{
    if (strncmp(line, "out_time_us=", 12) == 0 && isdigit((unsigned char)line[12])) {
        double percentage = atoll(line + 12) / 10000.0 / seconds;
        g_percentage = percentage > 100 ? 100 : percentage;
    }
}

/*
 * Runs argv[0] from the PATH with no input. Its standard error goes to the log; its standard
 * output is returned in *output when asked for (free it), is read as ffmpeg's -progress report of
 * an output of progress_seconds when that is above 0, or goes to the log too. An abortable run is
 * sent SIGTERM once the abort flag is set, on which ffmpeg stops and still closes its output as a
 * readable file. Returns the exit status, or -1 when it could not run or was stopped.
 */
static int run(char *const argv[], char **output, int abortable, double progress_seconds)
{
    int out_pipe[2], err_pipe[2];
    if (pipe(out_pipe) != 0)
        return -1;
    if (pipe(err_pipe) != 0) {
        close(out_pipe[0]);
        close(out_pipe[1]);
        return -1;
    }
    pid_t pid = fork();
    if (pid == 0) {
        int null = open("/dev/null", O_RDONLY);
        dup2(null, 0);
        dup2(out_pipe[1], 1);
        dup2(err_pipe[1], 2);
        for (int fd = 3; fd < 1024; fd++)
            close(fd);
        execvp(argv[0], argv);
        _exit(127);
    }
    close(out_pipe[1]);
    close(err_pipe[1]);
    if (pid < 0) {
        close(out_pipe[0]);
        close(err_pipe[0]);
        return -1;
    }
    char *text = NULL, line[256];
    size_t len = 0, line_len = 0;
    int killed = 0;
    struct pollfd fds[2] = { { out_pipe[0], POLLIN, 0 }, { err_pipe[0], POLLIN, 0 } };
    int open_fds = 2;
    while (open_fds > 0) {
        if (abortable && g_received_sigterm && !killed)
            killed = kill(pid, SIGTERM) == 0;
        if (poll(fds, 2, abortable ? 100 : -1) < 0) {
            if (errno == EINTR)
                continue;
            break;
        }
        for (int i = 0; i < 2; i++) {
            if (fds[i].fd < 0 || !(fds[i].revents & (POLLIN | POLLHUP | POLLERR)))
                continue;
            char buffer[4096];
            ssize_t n = read(fds[i].fd, buffer, sizeof buffer - 1);
            if (n <= 0) {
                close(fds[i].fd);
                fds[i].fd = -1;
                open_fds--;
            } else if (i == 0 && output) {
                text = realloc(text, len + n + 1);
                memcpy(text + len, buffer, n);
                len += n;
                text[len] = 0;
            } else if (i == 0 && progress_seconds > 0) {
                for (ssize_t j = 0; j < n; j++) {
                    if (buffer[j] != '\n' && line_len + 1 < sizeof line) {
                        line[line_len++] = buffer[j];
                    } else if (buffer[j] == '\n') {
                        line[line_len] = 0;
                        progress_line(line, progress_seconds);
                        line_len = 0;
                    }
                }
            } else {
                buffer[n] = 0;
                internal_log(buffer);
            }
        }
    }
    int status = 0;
    while (waitpid(pid, &status, 0) < 0 && errno == EINTR)
        ;
    if (output)
        *output = text ? text : strdup("");
    return WIFEXITED(status) && !killed ? WEXITSTATUS(status) : -1;
}

typedef struct {
    char *argv[MAX_ARGS];
    char text[MAX_ARGS][1100];
    int argc;
} Args;

static void arg(Args *a, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(a->text[a->argc], sizeof a->text[0], format, args);
    va_end(args);
    a->argv[a->argc] = a->text[a->argc];
    a->argv[++a->argc] = NULL;
}

static void ffmpeg_args(Args *a)
{
    a->argc = 0;
    arg(a, "ffmpeg");
    arg(a, "-nostdin");
    arg(a, "-y");
    arg(a, "-v");
    arg(a, "error");
}

/* Runs ffmpeg, logged, and ends it when the user stops. */
static int run_logged(Args *a, double progress_seconds)
{
    internal_log("Running:");
    for (int i = 0; i < a->argc; i++)
        logf_(" %s", a->argv[i]);
    internal_log("\n");
    return run(a->argv, NULL, 1, progress_seconds);
}

/* ---------------------------------------------------------------- trial cut-off */

static unsigned cutoff_ms;

void setDemoCutoff(unsigned ms)
{
    cutoff_ms = ms;
}

/*
 * Bounds an output at the cut-off: the -t of the trial, or of the trim when that is shorter.
 * Returns that bound, or 0 when there is none.
 */
static double duration_limit(Args *a, double seconds)
{
    if (cutoff_ms && (seconds <= 0 || seconds > cutoff_ms / 1000.0))
        seconds = cutoff_ms / 1000.0;
    if (seconds > 0) {
        arg(a, "-t");
        arg(a, "%.3f", seconds);
    }
    return seconds > 0 ? seconds : 0;
}

/* Joins the finished output and the new part into the output (stream copy). */
static int append_part(const char *out, const char *part, const char *format)
{
    char list[1100], joined[1100];
    snprintf(list, sizeof list, "%s.concat.txt", out);
    snprintf(joined, sizeof joined, "%s.joined", out);
    FILE *f = fopen(list, "w");
    if (!f)
        return -1;
    char cwd[512] = "";
    if (!getcwd(cwd, sizeof cwd))
        cwd[0] = 0;
    fprintf(f, "file '%s%s%s'\nfile '%s%s%s'\n", out[0] == '/' ? "" : cwd, out[0] == '/' ? "" : "/", out,
            part[0] == '/' ? "" : cwd, part[0] == '/' ? "" : "/", part);
    fclose(f);
    Args a;
    ffmpeg_args(&a);
    arg(&a, "-f");
    arg(&a, "concat");
    arg(&a, "-safe");
    arg(&a, "0");
    arg(&a, "-i");
    arg(&a, "%s", list);
    arg(&a, "-c");
    arg(&a, "copy");
    duration_limit(&a, 0);
    if (strcmp(format, "mpegts") == 0) {
        arg(&a, "-mpegts_m2ts_mode");
        arg(&a, "1");
    }
    arg(&a, "-f");
    arg(&a, "%s", format);
    arg(&a, "%s", joined);
    int result = run_logged(&a, 0);
    unlink(list);
    unlink(part);
    if (result == 0)
        result = rename(joined, out);
    return result == 0 ? 0 : -1;
}

/* ---------------------------------------------------------------- camera tables and dates */

static const char *makers[] = { "Unknown", "Canon", "Sony", "Panasonic", "JVC", "Samsung", "Hitachi" };
static const char *models[][6] = {
    { "Unknown" },
    { "Unknown", "HF100", "HF10", "HG10", "HG20", "HV30" },
    { "Unknown", "HDR-SR11", "HDR-SR12", "HDR-CX12", "HDR-HC9", "HDR-UX20" },
    { "Unknown", "HDC-SD9", "HDC-HS9", "HDC-SD100", "AG-HMC150", "HDC-SX5" },
    { "Unknown", "GZ-HD7", "GZ-HD40", "GZ-HM200", "GZ-HD300", "GZ-HD10" },
    { "Unknown", "SC-HMX20", "VP-HMX10", "HMX-H100", "HMX-H200", "SC-HMX10" },
    { "Unknown", "DZ-BD70", "DZ-BD7H", "DZ-HS300", "DZ-HS500", "DZ-BD10H" },
};
#define N_MAKERS (int)(sizeof makers / sizeof makers[0])

const char *getMakerName(unsigned maker)
{
    return maker < N_MAKERS ? makers[maker] : makers[0];
}

const char *getModelName(unsigned maker, unsigned model)
{
    if (maker >= N_MAKERS || model >= 6 || !models[maker][model])
        return "Unknown";
    return models[maker][model];
}

static __thread char date_text[128];

const char *getDateTimeLongString(uint64_t datetime)
{
    time_t t = (time_t)datetime;
    struct tm tm;
    gmtime_r(&t, &tm);
    strftime(date_text, sizeof date_text, "%A, %d %B %Y %H:%M:%S", &tm);
    return date_text;
}

/* ---------------------------------------------------------------- video reader */

/* Value of KEY in ffprobe's flat output, unquoted, or "" when absent. */
static const char *probe_value(const char *probe, const char *key, char *value, size_t size)
{
    size_t n = strlen(key);
    value[0] = 0;
    for (const char *line = probe; line && *line; line = strchr(line, '\n') ? strchr(line, '\n') + 1 : NULL) {
        if (strncmp(line, key, n) != 0 || line[n] != '=')
            continue;
        const char *v = line + n + 1;
        size_t i = 0;
        if (*v == '"')
            v++;
        for (; *v && *v != '\n' && i + 1 < size; v++) {
            if (*v == '\\' && v[1])
                v++;
            else if (*v == '"' && (v[1] == '\n' || !v[1]))
                break;
            value[i++] = *v;
        }
        value[i] = 0;
        break;
    }
    return value;
}

static const char *stream_value(const char *probe, int stream, const char *field, char *value, size_t size)
{
    char key[128];
    snprintf(key, sizeof key, "streams_stream_%d_%s", stream, field);
    return probe_value(probe, key, value, size);
}

static double rational(const char *text)
{
    int num = 0, den = 0;
    if (sscanf(text, "%d/%d", &num, &den) == 2)
        return den ? (double)num / den : 0;
    return atof(text);
}

static char *probe_file(const char *file)
{
    char *const argv[] = { "ffprobe", "-v", "error", "-of", "flat=s=_", "-show_format", "-show_streams", (char *)file, NULL };
    char *output = NULL;
    if (run(argv, &output, 0, 0) != 0) {
        free(output);
        return NULL;
    }
    return output;
}

VideoReader *VideoReaderCtor(VideoReader *reader, const char *file, int seqSize, void *logger)
{
    char value[64];
    memset(reader, 0, sizeof *reader);
    reader->seqSize = seqSize;
    native_path(file, reader->files[0], sizeof reader->files[0]);
    internal_log("Initialising MultiStream\n");
    char *probe = probe_file(reader->files[0]);
    if (!probe)
        return reader;
    for (int i = 0; *stream_value(probe, i, "codec_type", value, sizeof value); i++) {
        if (strcmp(value, "video") == 0)
            reader->count = 1;
    }
    if (!reader->count)
        logf_("%s: no video stream found\n", reader->files[0]);
    free(probe);
    return reader;
}

VDMovieDesc *MovieDescCtor(VDMovieDesc *desc)
{
    memset(desc, 0, sizeof *desc);
    return desc;
}

/* The codec name as the program reads it. */
static void codec_id_name(const char *codec, const char *tag, char *out, size_t size)
{
    if (strcmp(codec, "ac3") == 0)
        snprintf(out, size, "AC3");
    else if (strcmp(codec, "pcm_bluray") == 0 || strcmp(codec, "pcm_dvd") == 0 || strcmp(tag, "lpcm") == 0)
        snprintf(out, size, "LPCM");
    else if (strncmp(codec, "pcm_", 4) == 0)
        snprintf(out, size, "%s", strcmp(tag, "sowt") == 0 || strcmp(tag, "twos") == 0 ? tag : "WAV");
    else if (strcmp(codec, "adpcm_ms") == 0)
        snprintf(out, size, "ms");
    else if (strncmp(codec, "adpcm_", 6) == 0)
        snprintf(out, size, "ADPCM");
    else {
        size_t i = 0;
        for (; codec[i] && i + 1 < size; i++)
            out[i] = toupper((unsigned char)codec[i]);
        out[i] = 0;
    }
}

static int lookup(const char *const names[], int n, const char *name)
{
    for (int i = 1; i < n && *name; i++) {
        if (names[i] && strncasecmp(name, names[i], strlen(names[i])) == 0)
            return i;
    }
    return 0;
}

static void fill_codec(VDCodecInfo *c, const char *probe, int stream, double file_duration)
{
    char value[256], tag[64];
    stream_value(probe, stream, "codec_type", value, sizeof value);
    snprintf(c->codec_type_name, sizeof c->codec_type_name, "%c%s", toupper((unsigned char)value[0]), value[0] ? value + 1 : "");
    stream_value(probe, stream, "codec_tag_string", tag, sizeof tag);
    codec_id_name(stream_value(probe, stream, "codec_name", value, sizeof value), tag, c->codec_id_name, sizeof c->codec_id_name);
    c->width = atoi(stream_value(probe, stream, "width", value, sizeof value));
    c->height = atoi(stream_value(probe, stream, "height", value, sizeof value));
    c->bit_rate = atoi(stream_value(probe, stream, "bit_rate", value, sizeof value));
    double duration = atof(stream_value(probe, stream, "duration", value, sizeof value));
    if (duration <= 0)
        duration = file_duration;
    c->duration = (int)(duration * 1000);
    c->fps = rational(stream_value(probe, stream, "avg_frame_rate", value, sizeof value));
    if (c->fps <= 0)
        c->fps = rational(stream_value(probe, stream, "r_frame_rate", value, sizeof value));
    c->nFrames = atoi(stream_value(probe, stream, "nb_frames", value, sizeof value));
    if (c->nFrames <= 0)
        c->nFrames = (int)(duration * c->fps + 0.5);
    stream_value(probe, stream, "field_order", value, sizeof value);
    c->interlaced = *value && strcmp(value, "progressive") != 0 && strcmp(value, "unknown") != 0;
    if (sscanf(stream_value(probe, stream, "display_aspect_ratio", value, sizeof value), "%d:%d", &c->aspect_num, &c->aspect_den) != 2) {
        c->aspect_num = c->width;
        c->aspect_den = c->height;
    }
    c->channels = atoi(stream_value(probe, stream, "channels", value, sizeof value));
    c->sample_rate = atoi(stream_value(probe, stream, "sample_rate", value, sizeof value));
}

/* Reads the clip: its streams (video first, then audio, then the rest), size, length, camera, date. */
void VideoReaderGetMovieDesc(VideoReader *reader, VDMovieDesc *desc)
{
    VDVideoInfo *info = &desc->info;
    char value[256];
    char *probe = probe_file(reader->files[0]);
    if (!probe)
        return;
    double duration = atof(probe_value(probe, "format_duration", value, sizeof value));
    info->duration = (int)(duration * 1000);
    info->bit_rate = atoi(probe_value(probe, "format_bit_rate", value, sizeof value));
    info->file_size = atoll(probe_value(probe, "format_size", value, sizeof value));
    const char *order[] = { "video", "audio", NULL };
    for (int pass = 0; pass < 3; pass++) {
        for (int i = 0; *stream_value(probe, i, "codec_type", value, sizeof value) && info->nCodecs < MAX_CODECS; i++) {
            int known = strcmp(value, "video") == 0 || strcmp(value, "audio") == 0;
            if (pass < 2 ? strcmp(value, order[pass]) != 0 : known)
                continue;
            fill_codec(&info->codecs[info->nCodecs++], probe, i, duration);
        }
    }
    if (!*probe_value(probe, "format_tags_make", value, sizeof value))
        probe_value(probe, "format_tags_com_apple_quicktime_make", value, sizeof value);
    info->maker = lookup(makers, N_MAKERS, value);
    if (!*probe_value(probe, "format_tags_model", value, sizeof value))
        probe_value(probe, "format_tags_com_apple_quicktime_model", value, sizeof value);
    info->model = info->maker ? lookup(models[info->maker], 6, value) : 0;
    struct tm tm;
    memset(&tm, 0, sizeof tm);
    if (strptime(probe_value(probe, "format_tags_creation_time", value, sizeof value), "%Y-%m-%dT%H:%M:%S", &tm))
        info->datetime = timegm(&tm);
    free(probe);
}

void MovieDescToVideoInfo(VDMovieDesc *desc, VDVideoInfo *info)
{
    memcpy(info, &desc->info, sizeof *info);
}

/*
 * Writes the elementary video (H.264) to video and the first audio stream to audio. The trim's
 * start is sought by decoding from the clip's start (a seek in the input may land on a later key
 * frame), and a trimmed video is encoded anew, so that it starts there even where no key frame is.
 */
void VideoReaderSplitTrimmed(VideoReader *reader, const char *video, const char *audio, VDTrimDetails *trim)
{
    char video_path[1024], audio_path[1024];
    native_path(video, video_path, sizeof video_path);
    native_path(audio, audio_path, sizeof audio_path);
    for (int pass = 0; pass < 2; pass++) {
        Args a;
        ffmpeg_args(&a);
        arg(&a, "-i");
        arg(&a, "%s", reader->files[0]);
        if (trim) {
            arg(&a, "-ss");
            arg(&a, "%.3f", trim->startMs / 1000.0);
        }
        duration_limit(&a, trim ? (trim->endMs - trim->startMs) / 1000.0 : 0);
        arg(&a, "-map");
        arg(&a, pass == 0 ? "0:v:0" : "0:a:0");
        if (pass == 0) {
            arg(&a, "-c:v");
            arg(&a, trim ? "libx264" : "copy");
            if (trim) {
                arg(&a, "-preset");
                arg(&a, "veryfast");
                arg(&a, "-crf");
                arg(&a, "12");
            }
            arg(&a, "-f");
            arg(&a, "h264");
            arg(&a, "%s", video_path);
        } else {
            int wav = strlen(audio_path) > 4 && strcasecmp(audio_path + strlen(audio_path) - 4, ".wav") == 0;
            arg(&a, "-c:a");
            arg(&a, wav ? "pcm_s16le" : "copy");
            arg(&a, "-f");
            arg(&a, wav ? "wav" : "ac3");
            arg(&a, "%s", audio_path);
        }
        if (run_logged(&a, 0) != 0 && pass == 1)
            unlink(audio_path);
    }
}

/* ---------------------------------------------------------------- thumbnail */

int createThumbnail(const char *in, const char *out, int width, int height)
{
    char in_path[1024], out_path[1024];
    native_path(in, in_path, sizeof in_path);
    native_path(out, out_path, sizeof out_path);
    Args a;
    ffmpeg_args(&a);
    arg(&a, "-i");
    arg(&a, "%s", in_path);
    arg(&a, "-frames:v");
    arg(&a, "1");
    arg(&a, "-vf");
    arg(&a, "scale=%d:%d", width, height);
    arg(&a, "%s", out_path);
    return run_logged(&a, 0) == 0 ? 0 : -1;
}

/* ---------------------------------------------------------------- ASF muxer */

typedef struct {
    int used;
    int deinterlace;
    int width, height;
    int complexity, qp, keyframe_seconds, bframes;
    int pulldown, dof, appending;
    char title[512];
    VDTrimDetails trim;
    int show_timecode;
    long long datetime;
    char setup_file[1024];
} Muxer;

static Muxer muxers[16];

static Muxer *muxer(int handle)
{
    return handle > 0 && handle <= 16 && muxers[handle - 1].used ? &muxers[handle - 1] : &muxers[15];
}

int dllAsfCreate(void)
{
    for (int i = 0; i < 15; i++) {
        if (!muxers[i].used) {
            memset(&muxers[i], 0, sizeof muxers[i]);
            muxers[i].used = 1;
            muxers[i].width = muxers[i].height = -1;
            muxers[i].qp = 4;
            muxers[i].keyframe_seconds = 6;
            return i + 1;
        }
    }
    return 16;
}

void dllAsfRelease(int h) { if (h > 0 && h < 16) muxers[h - 1].used = 0; }
void dllAsfInitFullConversion(int h) { internal_log("ASF: starting a conversion\n"); }
void dllAsfEndFullConversion(int h) { internal_log("ASF: conversion finished\n"); }
void dllAsfSetDeinterlaceType(int h, int type) { muxer(h)->deinterlace = type; }
void dllAsfSetDisplaySize(int h, int width, int height) { muxer(h)->width = width; muxer(h)->height = height; }
void dllAsfSetPulldown(int h, unsigned char b) { muxer(h)->pulldown = b; }
void dllAsfSetDOFAdjustment(int h, unsigned char b) { muxer(h)->dof = b; }
void dllAsfSetAppending(int h, unsigned char b) { muxer(h)->appending = b; }
void dllAsfSetTrimDetails(int h, VDTrimDetails *trim) { muxer(h)->trim = *trim; }

void dllAsfSetQuality(int h, int complexity, int qp, int keyframe_seconds, int bframes)
{
    Muxer *m = muxer(h);
    m->complexity = complexity;
    m->qp = qp;
    m->keyframe_seconds = keyframe_seconds;
    m->bframes = bframes;
}

void dllAsfSetTitle(int h, const char *title)
{
    snprintf(muxer(h)->title, sizeof muxer(h)->title, "%s", title);
}

void dllAsfSetShowTimeCode(int h, unsigned char show, int maker, int model, uint64_t datetime, const char *setup_file)
{
    Muxer *m = muxer(h);
    m->show_timecode = show;
    m->datetime = (long long)datetime;
    native_path(setup_file, m->setup_file, sizeof m->setup_file);
}

/* The date and time of recording, as the first line of the setup file formats it. */
static void timecode_filter(Muxer *m, char *filter, size_t size)
{
    char format[128] = "%Y-%m-%d %H:%M:%S", escaped[256];
    FILE *f = fopen(m->setup_file, "r");
    if (f) {
        if (fgets(format, sizeof format, f))
            format[strcspn(format, "\r\n")] = 0;
        fclose(f);
    }
    size_t j = 0;
    /* A colon of the format is escaped for the option parser and again for drawtext. */
    for (size_t i = 0; format[i] && j + 5 < sizeof escaped; i++) {
        if (format[i] == '\'' || format[i] == '\\')
            continue;
        if (format[i] == ':') {
            memcpy(escaped + j, "\\\\\\", 3);
            j += 3;
        }
        escaped[j++] = format[i];
    }
    escaped[j] = 0;
    snprintf(filter, size, "drawtext=text='%%{pts\\:gmtime\\:%lld\\:%s}':x=16:y=h-th-16:fontsize=h/20:fontcolor=white:box=1:boxcolor=black@0.5",
             m->datetime + (long long)(m->trim.startMs / 1000), escaped);
}

/*
 * Encodes the raw YUV 4:2:0 video (a file or the pipe) and the WAV audio into Windows Media:
 * the size and rate come from the clip details; deinterlacing, inverse telecine, the DOF
 * adapter's upside-down picture, the output size, quality, title and time code from the
 * settings. When appending, the clip is added to the end of an existing output. 0 is success.
 */
int dllAsfConvert(int h, const char *yuv, const char *wav, VDVideoInfo *info, const char *out)
{
    Muxer *m = muxer(h);
    VDCodecInfo *video = NULL;
    for (int i = 0; i < info->nCodecs && i < MAX_CODECS; i++) {
        if (strcmp(info->codecs[i].codec_type_name, "Video") == 0)
            video = &info->codecs[i];
    }
    if (!video)
        return -1;
    char in_path[1024], wav_path[1024], out_path[1024], target[1100], filters[1024] = "", filter[512];
    native_path(yuv, in_path, sizeof in_path);
    native_path(out, out_path, sizeof out_path);
    int append = m->appending && file_exists(out_path);
    snprintf(target, sizeof target, append ? "%s.part" : "%s", out_path);
    double fps = m->pulldown ? 30000.0 / 1001 : video->fps;

    Args a;
    ffmpeg_args(&a);
    arg(&a, "-f");
    arg(&a, "rawvideo");
    arg(&a, "-pix_fmt");
    arg(&a, "yuv420p");
    arg(&a, "-s");
    arg(&a, "%dx%d", video->width, video->height == 1088 ? 1080 : video->height);
    arg(&a, "-r");
    arg(&a, "%.5f", fps);
    arg(&a, "-i");
    arg(&a, "%s", in_path);
    if (wav) {
        native_path(wav, wav_path, sizeof wav_path);
        arg(&a, "-i");
        arg(&a, "%s", wav_path);
    }
    if (m->deinterlace)
        strcat(filters, m->deinterlace == 1 ? ",yadif" : ",bwdif");
    if (m->pulldown)
        strcat(filters, ",fieldmatch,decimate");
    if (m->dof)
        strcat(filters, ",hflip,vflip");
    if (m->width > 0 && m->height > 0) {
        snprintf(filter, sizeof filter, ",scale=%d:%d", m->width, m->height);
        strcat(filters, filter);
    }
    if (m->show_timecode) {
        timecode_filter(m, filter, sizeof filter);
        strcat(filters, ",");
        strcat(filters, filter);
    }
    if (*filters) {
        arg(&a, "-vf");
        arg(&a, "%s", filters + 1);
    }
    arg(&a, "-c:v");
    arg(&a, "wmv2");
    arg(&a, "-q:v");
    arg(&a, "%d", m->qp < 2 ? 2 : m->qp > 31 ? 31 : m->qp);
    arg(&a, "-g");
    arg(&a, "%d", (int)(m->keyframe_seconds * (m->pulldown ? 24000.0 / 1001 : fps) + 0.5));
    if (wav) {
        arg(&a, "-c:a");
        arg(&a, "wmav2");
        arg(&a, "-b:a");
        arg(&a, "192k");
    }
    if (*m->title) {
        arg(&a, "-metadata");
        arg(&a, "title=%s", m->title);
    }
    duration_limit(&a, 0);
    arg(&a, "-f");
    arg(&a, "asf");
    arg(&a, "%s", target);
    if (run_logged(&a, 0) != 0)
        return -1;
    return append ? append_part(out_path, target, "asf") : 0;
}

/* ---------------------------------------------------------------- AVCHD converter */

typedef struct {
    char in[1024], out[1024];
    VDTrimDetails trim;
    int appending;
} VideoConverter;

void *createVideoConverter(const char *in, const char *out, void *logger)
{
    VideoConverter *c = calloc(1, sizeof *c);
    native_path(in, c->in, sizeof c->in);
    native_path(out, c->out, sizeof c->out);
    return c;
}

VDTrimDetails setConverterTrimPoints(void *converter, uint64_t startMs, uint64_t endMs)
{
    VideoConverter *c = converter;
    c->trim.startMs = startMs;
    c->trim.endMs = endMs;
    return c->trim;
}

void setConverterAppending(void *converter, unsigned char appending)
{
    ((VideoConverter *)converter)->appending = appending;
}

void freeVideoConverter(void *converter)
{
    free(converter);
}

/*
 * Encodes the clip (or its trimmed part) to H.264 with AC-3 audio in a Blu-ray transport stream,
 * setting the percentage as it goes.
 */
int encode_to_avchd(void *converter)
{
    VideoConverter *c = converter;
    char target[1100];
    int append = c->appending && file_exists(c->out);
    int trimmed = c->trim.endMs > c->trim.startMs;
    snprintf(target, sizeof target, append ? "%s.part" : "%s", c->out);
    Args a;
    ffmpeg_args(&a);
    arg(&a, "-i");
    arg(&a, "%s", c->in);
    if (trimmed) {
        arg(&a, "-ss");
        arg(&a, "%.3f", c->trim.startMs / 1000.0);
    }
    double seconds = duration_limit(&a, trimmed ? (c->trim.endMs - c->trim.startMs) / 1000.0 : 0);
    if (seconds <= 0) {
        char *probe = probe_file(c->in), value[64];
        seconds = probe ? atof(probe_value(probe, "format_duration", value, sizeof value)) : 0;
        free(probe);
    }
    const char *options[] = { "-map", "0:v:0", "-map", "0:a:0?", "-c:v", "libx264", "-preset", "veryfast", "-profile:v", "high",
                              "-level", "4.1", "-pix_fmt", "yuv420p", "-b:v", "15M", "-maxrate", "24M", "-bufsize", "9M",
                              "-c:a", "ac3", "-b:a", "256k", "-mpegts_m2ts_mode", "1", "-f", "mpegts", "-progress", "pipe:1", NULL };
    for (int i = 0; options[i]; i++)
        arg(&a, "%s", options[i]);
    arg(&a, "%s", target);
    if (run_logged(&a, seconds) != 0)
        return -1;
    return append ? append_part(c->out, target, "mpegts") : 0;
}

/* ---------------------------------------------------------------- file logging */

int start_file_logging(const char *path)
{
    char native[1024];
    native_path(path, native, sizeof native);
    pthread_mutex_lock(&log_lock);
    if (log_file)
        fclose(log_file);
    log_file = fopen(native, "a");
    pthread_mutex_unlock(&log_lock);
    return log_file ? 0 : -1;
}

void end_file_logging(void)
{
    pthread_mutex_lock(&log_lock);
    if (log_file)
        fclose(log_file);
    log_file = NULL;
    pthread_mutex_unlock(&log_lock);
}
