/*
 * Wraps the exports of the native Mp4ConverterLib library so the window can start a conversion and
 * poll its progress. Each instance initializes the library in its constructor. ConvertFile then
 * blocks until the native conversion returns its status code, and MainWindow calls the progress
 * getters from another thread during that call. File names are marshalled as ANSI strings, the
 * default when no CharSet is given, and every import uses the cdecl convention.
 */
using System;
using System.Runtime.InteropServices;

namespace SeldeRio
{
    class Mp4Converter
    {
        /// <summary>
        /// ffmpeg初期化
        /// </summary>
        [DllImport("Mp4ConverterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int InitializeFfmpeg();

        /// <summary>
        /// ファイル変換
        /// </summary>
        [DllImport("Mp4ConverterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int Convert(String mp4Name, String wavName, string movName);

        /// <summary>
        /// muxerファイル
        /// </summary>
        [DllImport("Mp4ConverterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int ffmpegMuxer(String mp4Name, String wavName, string movName);

        /// <summary>
        /// MP4時間取得
        /// </summary>
        [DllImport("Mp4ConverterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int getMP4Duration();

        /// <summary>
        /// mp4再生位置を取得
        /// </summary>
        [DllImport("Mp4ConverterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int getMP4PlayPosition();

        /// <summary>
        /// ffmpeg再生位置を取得
        /// </summary>
        [DllImport("Mp4ConverterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int getFfmpegPosition();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Mp4Converter()
        {
            // Runs on each construction, so the library is initialized again for every instance
            // created.
            InitializeFfmpeg();
        }

        /// <summary>
        /// ファイルを変換
        /// </summary>
        public int ConvertFile(String mp4Name, String wavName, string movName)
        {
            // Passes the native status code through unchanged; MainWindow reads 0 as success and
            // -1 and -2 as distinct errors.
            return Convert(mp4Name, wavName, movName);
        }

        /// <summary>
        /// ファイルを変換
        /// </summary>
        public int FfmpegMuxer(String mp4Name, String wavName, string movName)
        {
            // Passes the same three file names to the muxer export and returns its status
            // unchanged.
            return ffmpegMuxer(mp4Name, wavName, movName);
        }

        #region プログレス作成用


        /// <summary>
        /// MP4時間を取得
        /// </summary>
        public int GetMP4Duration()
        {
            // The progress getters read the native side's current values on each call, with
            // nothing cached here, and MainWindow doubles this duration before dividing each
            // position by it.
            return getMP4Duration();
        }

        /// <summary>
        /// 再生位置を取得
        /// </summary>
        public int GetMP4PlayPosition()
        {
            return getMP4PlayPosition();
        }

        /// <summary>
        /// FFMPEG位置を取得
        /// </summary>
        public int GetFfmpegPosition()
        {
            return getFfmpegPosition();
        }
        #endregion
    }
}
