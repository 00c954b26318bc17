/*
 * Mp4ConverterLib 代替 (stand-in)
 * The native Mp4ConverterLib.dll can't be had here. This small replacement exports the six functions
 * that src/Mp4Converter.cs calls and hands the real work to Debian's ffmpeg and ffprobe programs,
 * run as child processes without a shell. Build (Linux):
 *   gcc -shared -fPIC -o Mp4ConverterLib.dll.so Mp4ConverterLib.c
 * Times are in milliseconds.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

/* 進捗 (別スレッドから読まれる) */
static volatile int mp4Duration = 0;
static volatile int mp4PlayPosition = 0;
static volatile int ffmpegPosition = 0;

/*
 * Runs argv[0] with stdout on a pipe. Each "out_time_us=" line (ffmpeg -progress pipe:1) sets *position
 * in milliseconds; other output is kept in out when given. Returns the exit code, -1 when it can't run.
 */
static int run(char *const argv[], volatile int *position, char *out, size_t outSize)
{
    int fd[2];
    if (pipe(fd) != 0)
        return -1;
    pid_t pid = fork();
    if (pid < 0)
    {
        close(fd[0]);
        close(fd[1]);
        return -1;
    }
    if (pid == 0)
    {
        dup2(fd[1], STDOUT_FILENO);
        close(fd[0]);
        close(fd[1]);
        execvp(argv[0], argv);
        _exit(127);
    }
    close(fd[1]);

    FILE *fp = fdopen(fd[0], "r");
    char line[256];
    size_t used = 0;
    if (out != NULL)
        out[0] = '\0';
    while (fgets(line, sizeof line, fp) != NULL)
    {
        if (position != NULL && strncmp(line, "out_time_us=", 12) == 0)
        {
            long long us = atoll(line + 12);
            if (us > 0)
                *position = (int)(us / 1000);
        }
        else if (out != NULL && used + strlen(line) < outSize)
        {
            strcpy(out + used, line);
            used += strlen(line);
        }
    }
    fclose(fp);

    int status;
    if (waitpid(pid, &status, 0) < 0 || !WIFEXITED(status))
        return -1;
    return WEXITSTATUS(status);
}

int InitializeFfmpeg(void)
{
    mp4Duration = 0;
    mp4PlayPosition = 0;
    ffmpegPosition = 0;
    return 0;
}

/* MP4の映像とWAVの音声をMOVに書き出す */
int ffmpegMuxer(const char *mp4Name, const char *wavName, const char *movName)
{
    char *const argv[] = { "ffmpeg", "-nostdin", "-v", "error", "-y", "-i", (char *)mp4Name, "-i", (char *)wavName,
                           "-map", "0:v:0", "-map", "1:a:0", "-c", "copy", "-f", "mov",
                           "-progress", "pipe:1", "-nostats", (char *)movName, NULL };
    ffmpegPosition = 0;
    if (run(argv, &ffmpegPosition, NULL, 0) != 0)
        return -1;
    ffmpegPosition = mp4Duration;
    return 0;
}

/* MP4の音声を一時WAVに書き出してからMOVを作る */
int Convert(const char *mp4Name, const char *wavName, const char *movName)
{
    char *const probe[] = { "ffprobe", "-v", "error", "-show_entries", "format=duration:stream=codec_type",
                            "-of", "default=noprint_wrappers=1", (char *)mp4Name, NULL };
    char info[4096];
    InitializeFfmpeg();
    if (run(probe, NULL, info, sizeof info) != 0)
        return -2;
    if (strstr(info, "codec_type=video") == NULL || strstr(info, "codec_type=audio") == NULL)
        return -2;
    char *duration = strstr(info, "duration=");
    if (duration == NULL)
        return -2;
    mp4Duration = (int)(atof(duration + 9) * 1000);

    char *const extract[] = { "ffmpeg", "-nostdin", "-v", "error", "-y", "-i", (char *)mp4Name,
                              "-map", "0:a:0", "-c:a", "pcm_s16le", "-f", "wav",
                              "-progress", "pipe:1", "-nostats", (char *)wavName, NULL };
    if (run(extract, &mp4PlayPosition, NULL, 0) != 0)
        return -1;
    mp4PlayPosition = mp4Duration;

    return ffmpegMuxer(mp4Name, wavName, movName);
}

int getMP4Duration(void)
{
    return mp4Duration;
}

int getMP4PlayPosition(void)
{
    return mp4PlayPosition;
}

int getFfmpegPosition(void)
{
    return ffmpegPosition;
}
