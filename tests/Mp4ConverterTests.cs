/*
 * Tests Mp4Converter end to end. Each test uses the ffmpeg lavfi sources to generate two-second
 * clips in its own temporary directory, runs the conversion or mux, and then checks the output's
 * stream types with ffprobe. xUnit builds a new instance for every test, so the constructor and
 * Dispose create and delete a fresh directory each time.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SeldeRio.Tests
{
    /// <summary>
    /// Mp4Converter を通した変換のテスト。入力動画は ffmpeg の lavfi で毎回作る。
    /// </summary>
    public class Mp4ConverterTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives a GUID with no hyphens, so parallel runs never share a directory;
        /// the space in the name means the converter is only tested with paths that contain spaces.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "SeldeRio tests " + Guid.NewGuid().ToString("N"));

        public Mp4ConverterTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static string Run(string program, params string[] args)
        {
            var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args)
            {
                info.ArgumentList.Add(a);
            }
            using (var p = Process.Start(info))
            {
                // stdout is the result; stderr is read and discarded, and only then is the exit
                // code checked.
                string output = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                // Any nonzero exit from ffmpeg or ffprobe fails the test here instead of leaving a
                // missing file for a later step.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        /// <summary>
        /// 2秒の動画を作る。audio が false なら音声なし。
        /// </summary>
        string MakeMp4(string name, bool audio)
        {
            string path = Path.Combine(dir, name);
            if (audio)
            {
                Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=160x120:rate=10",
                    "-f", "lavfi", "-i", "sine=duration=2", "-c:v", "mpeg4", "-c:a", "aac", path);
            }
            else
            {
                Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=160x120:rate=10",
                    "-c:v", "mpeg4", path);
            }
            return path;
        }

        static string Streams(string path)
        {
            // csv=p=0 prints one codec_type per stream per line, so "video\naudio\n" becomes
            // "video audio".
            return Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_type", "-of", "csv=p=0", path).Replace("\n", " ").Trim();
        }

        [Fact]
        public void ConvertFileWritesMovWithVideoAndAudio()
        {
            string mp4 = MakeMp4("in put.mp4", true);
            string mov = Path.Combine(dir, "out put.mov");
            var converter = new Mp4Converter();

            Assert.Equal(0, converter.ConvertFile(mp4, Path.Combine(dir, "temp.wav"), mov));

            Assert.Equal("video audio", Streams(mov));
            // The source clip is two seconds long, so the reported duration must fall between 1900
            // and 2100.
            Assert.InRange(converter.GetMP4Duration(), 1900, 2100);
            // Both positions equal the duration, which shows that playback and ffmpeg reached the
            // end of the clip.
            Assert.Equal(converter.GetMP4Duration(), converter.GetMP4PlayPosition());
            Assert.Equal(converter.GetMP4Duration(), converter.GetFfmpegPosition());
        }

        [Fact]
        public void FfmpegMuxerJoinsMp4VideoAndWavAudio()
        {
            string mp4 = MakeMp4("video.mp4", false);
            string wav = Path.Combine(dir, "audio.wav");
            Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=2", wav);
            string mov = Path.Combine(dir, "muxed.mov");

            Assert.Equal(0, new Mp4Converter().FfmpegMuxer(mp4, wav, mov));

            Assert.Equal("video audio", Streams(mov));
        }

        [Fact]
        public void ConvertFileReportsUnsupportedInputAndFailedOutput()
        {
            var converter = new Mp4Converter();
            string wav = Path.Combine(dir, "temp.wav");

            string text = Path.Combine(dir, "text.mp4");
            File.WriteAllText(text, "not a movie");
            Assert.Equal(-2, converter.ConvertFile(text, wav, Path.Combine(dir, "a.mov")));

            string silent = MakeMp4("silent.mp4", false);
            Assert.Equal(-2, converter.ConvertFile(silent, wav, Path.Combine(dir, "b.mov")));

            string mp4 = MakeMp4("movie.mp4", true);
            // The "missing" subdirectory is never created, so writing the output fails and
            // ConvertFile returns -1.
            Assert.Equal(-1, converter.ConvertFile(mp4, wav, Path.Combine(dir, "missing", "c.mov")));
        }
    }
}
