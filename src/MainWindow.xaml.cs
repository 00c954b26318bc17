/*
 * Converts the MP4 named on the command line to a MOV through a native converter while showing a
 * progress bar, then closes the application. The constructor validates the arguments, sets the
 * temp WAV path and checks free space, and any failure shows a message and shuts down. Once the
 * window is drawn, a worker thread starts the Proc polling task and runs the blocking conversion.
 * It then deletes the temp WAV and sets endFlag, which ends Proc's loop, before sending the
 * shutdown back to the UI thread. The close button and Alt+F4 are disabled so the user can't cut
 * the run short.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace SeldeRio
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Removes the close button and hooks the window messages, so the window can't be closed
        /// during the conversion.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window handle exists only once the source is initialized, so the hook and the
            // style change are made here rather than in the constructor.
            var handle = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(handle).AddHook(WndProc);
            var value = GetWindowLong(handle, GWL_STYLE);
             // Clearing WS_SYSMENU removes the system menu and the title bar's close button with
             // it, while WndProc blocks the keyboard route.
             value &= ~WS_SYSMENU;
             SetWindowLong(handle, GWL_STYLE, value); 
        }
        

        /// <summary>
        /// ファイル変換用インスタンス
        /// </summary>
        Mp4Converter mMp4Converter = new Mp4Converter();
        /// <summary>
        /// フォルダー名
        /// </summary>
        const String RALVIRIX_FOLDER_NAME = "RALVIRIX";
        /// <summary>
        /// アプリケーションフォルダー名
        /// </summary>
        const string APP_FOLDER_NAME = "RALVIRIX THETA Movie Converter";
        /// <summary>
        /// 一時WAVファイル名
        /// </summary>
        const string TEMP_WAV_NAME = "temp.wav";
        /// <summary>
        /// mp4ファイル名
        /// </summary>
        string mp4FileName = null;
        /// <summary>
        /// movファイル
        /// </summary>
        string movFileName = null;
        /// <summary>
        /// wavファイル名
        /// </summary>
        string wavFileName = null;

        /// <summary>
        /// 空き容量
        /// </summary>
        long AvailableFreeSpace;


        public MainWindow()
        {
            InitializeComponent();

            //アーギュメント取得
            string[] arg = Environment.GetCommandLineArgs();
            mMp4Converter = new Mp4Converter();

            //ファイル名を取得
            if (getFileName(arg) == false)
            {
                // Each check shows its own message before returning false, so the caller only
                // shuts down, and the return keeps the later steps from running after Shutdown has
                // been requested.
                app_Closed(null, null);
                return;
            }

            //一時タンポファイル名取得
            getTempWavName();

            //チェック

            if (checkHardDisk() == false)
            {
                app_Closed(null, null);
                return;
            }

            // Waiting for ContentRendered lets the window and its progress bar appear before the
            // conversion starts.
            ContentRendered += (s, e) =>
                {
                    // ConvertFile blocks until the whole conversion is done, so it runs on its own
                    // thread and leaves the UI thread free for Proc's progress updates.
                    Thread th = new Thread(() =>
                     {
                    
                        // endFlag is shared with Proc. It is reset before the task starts and set
                        // to true once the conversion and cleanup are finished, which ends the
                        // polling loop.
                        endFlag = false;
                        Task task = new Task(Proc);
                        task.Start();

                        //変換
                        int rv = mMp4Converter.ConvertFile(mp4FileName, wavFileName, movFileName);
                        // A return of 0 means success, and -1 and -2 each show their own error.
                        // Any other non-zero value closes without a message.
                        if (rv != 0)
                        {
                            if (rv == -1)
                            {
                                MessageBox.Show(SeldeRio.Properties.Resources.processErrorMessage, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                            if (rv == -2)
                            {
                                MessageBox.Show(SeldeRio.Properties.Resources.noCompatible, null, MessageBoxButton.OK, MessageBoxImage.Hand);

                            }
                        }

                        //タンポファイルの削除
                        if (File.Exists(wavFileName))
                        {
                            // The temp WAV is removed whether or not the conversion succeeded.
                            File.Delete(wavFileName);
                        }

                        endFlag = true;
                        
                        // Shutdown has to run on the UI thread, so this worker thread calls it
                        // through the dispatcher.
                        this.Dispatcher.Invoke(() =>
                        {
                            app_Closed(null, null);
                        });
                    });

                th.Start();
                };
        }

        /// <summary>
        /// Polls the converter every 10 ms until endFlag is set and pushes a 0–100 value to the
        /// progress bar. The first half comes from the play position and the second from
        /// GetFfmpegPosition, and both are measured against the duration doubled. For example, with
        /// a duration of 100, a play position of 60 gives 60 / 200 * 100 = 30. Once the count has
        /// reached 49, a GetFfmpegPosition of 100 gives 100 / 200 * 100 + 50 = 100.
        /// </summary>
        private void Proc()
        {
            Action<string> display = progressUpdate;
            int sDuration = 0;
            int progressCnt = 0;
            while (endFlag == false)
            {
                sDuration = (mMp4Converter.GetMP4Duration()*2);
                // While the duration is still 0 the division is skipped and the previous count is
                // shown again.
                if (sDuration != 0)
                {
                    // The switch happens at 49: a play position at 98% of the duration gives 49,
                    // and from the next pass on the second phase is read.
                    if (progressCnt < 49)
                    {
                        progressCnt = (int)((float)mMp4Converter.GetMP4PlayPosition() / sDuration * 100);
                    }
                    else
                    {
                        progressCnt = (int)((float)mMp4Converter.GetFfmpegPosition() / sDuration * 100) + 50;
                    }
                }

                // Invoke waits for the UI thread, so a busy UI slows the polling instead of
                // queuing updates.
                this.Dispatcher.Invoke(display, progressCnt.ToString());

                //最後にループ終了
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// プログレスバー進行
        /// </summary>
        private void progressUpdate(string message)
        {
            // The count arrives as a string through the Action<string> delegate and is parsed back
            // here on the UI thread.
            this.processPB.Value = int.Parse(message);
        }                                         

        /// <summary>
        /// ウィンドウ終了
        /// </summary>
        private void app_Closed(object sender, EventArgs e)
        {
            // Called with null arguments from the constructor and from the worker thread, and
            // Shutdown ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// ファイル名取得
        /// </summary>
        /// <returns></returns>
        private bool getFileName(string[] args)
        {
            // args[0] is the program's own path, so the input MP4 is args[1] and the optional
            // output MOV is args[2].
            if (args.Length < 2)
            {
                MessageBox.Show(SeldeRio.Properties.Resources.DragAndDropMP4, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            mp4FileName = args[1];
            // ToLower makes the check case-insensitive, so "clip.MP4" passes.
            if (Path.GetExtension(mp4FileName).ToLower() != ".mp4")
            {
                MessageBox.Show(SeldeRio.Properties.Resources.mustMP4Message, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (args.Length == 2)
            {
                string fname = Path.GetFileName(args[1]);
                // Cutting the file name off the end keeps the folder with its trailing separator.
                // "C:\v\a.MP4" gives "C:\v\" and, below, the output "C:\v\a.mov". A bare file name
                // gives an empty folder, which puts the output in the current folder.
                string folderName = args[1].Substring(0, args[1].Length - fname.Length);

                //ファイル名作成
                string outName = Path.ChangeExtension(fname, "mov");
                // An existing default output is not overwritten silently. The user picks a name in
                // a save dialog opened on the input's folder, and cancelling ends the run.
                if (File.Exists(folderName + outName) == true)
                {
                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.InitialDirectory = folderName;
                    dlg.Filter = "出力動画ファイル(.mov)|*.mov";
                    Nullable<bool> result = dlg.ShowDialog();
                    if (result == true)
                    {
                        movFileName = dlg.FileName;
                    }
                    else
                    {
                        MessageBox.Show(SeldeRio.Properties.Resources.EnterOutputFileName, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }

                    // A name typed into the dialog can carry another extension, so the extension
                    // is checked again.
                    if (Path.GetExtension(movFileName).ToLower() != ".mov")
                    {
                        MessageBox.Show(SeldeRio.Properties.Resources.mustMOVMessage, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                }
                else
                {
                    movFileName = folderName + outName;
                }
            }
            else if (args.Length == 3)
            {
                // An output path given as an argument is used even when the file exists, and only
                // its extension is checked.
                movFileName = args[2];
                if (Path.GetExtension(movFileName).ToLower() != ".mov")
                {
                    MessageBox.Show(SeldeRio.Properties.Resources.mustMOVMessage, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }
            else
            {
                // Three or more extra arguments are rejected.
                MessageBox.Show(SeldeRio.Properties.Resources.TooManyArguments, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 一時ファイル名取得
        /// </summary>
        private bool getTempWavName()
        {
            // Builds two nested folders under the roaming application data folder and creates each
            // level if it is missing. The method always returns true, and a failed folder creation
            // surfaces as an exception.
            string pname = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + RALVIRIX_FOLDER_NAME;

            //ファイルチェック
            if (Directory.Exists(pname) == false)
            {
                Directory.CreateDirectory(pname);
            }

            pname += @"\" + APP_FOLDER_NAME;

            //ファイルチェック
            if (Directory.Exists(pname) == false)
            {
                Directory.CreateDirectory(pname);
            }

            // The process ID keeps the temp WAVs of instances that convert at the same time apart.
            wavFileName = pname + @"\" + System.Diagnostics.Process.GetCurrentProcess().Id + "_" + TEMP_WAV_NAME;
            return true;
        }

        /// <summary>
        /// ディスクの容量チェック
        /// </summary>
        private bool checkHardDisk()
        {
            // Both the output drive and the temp WAV drive must each have twice the input size
            // free. A drive that is not ready skips its check and does not fail it, and so does a
            // network share (\\server\share), which DriveInfo can't take. A relative output name
            // is taken from the current folder, as the conversion takes it.
            string rootPath = Path.GetPathRoot(Path.GetFullPath(movFileName));
            string rootWavPath = Path.GetPathRoot(wavFileName);

            DriveInfo drive = rootPath.StartsWith(@"\\") ? null : new DriveInfo(rootPath);
            DriveInfo wavDrive = rootWavPath.StartsWith(@"\\") ? null : new DriveInfo(rootWavPath);

            // For example, a 1 GB input needs 2 GB free on each drive. When both paths share one
            // drive, the same 2 GB bar is applied twice and not added up to 4 GB.
            long size = new FileInfo(mp4FileName).Length;

            if (drive != null && drive.IsReady == true)
            {
                // AvailableFreeSpace keeps the figure of the last drive checked.
                AvailableFreeSpace = drive.AvailableFreeSpace;
                if (AvailableFreeSpace < (size * 2))
                {
                    MessageBox.Show(SeldeRio.Properties.Resources.InsufficientCapacity, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }
            if (wavDrive != null && wavDrive.IsReady == true)
            {
                AvailableFreeSpace = wavDrive.AvailableFreeSpace;
                if (AvailableFreeSpace < (size * 2))
                {
                    MessageBox.Show(SeldeRio.Properties.Resources.InsufficientCapacity, null, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Standard Win32 values: the window-style index for GetWindowLong, the system-menu style
        /// bit, the system-command message and its close command.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_CLOSE = 0xF060;
        /// <summary>
        /// Swallows SC_CLOSE (Alt+F4); registered as a hook on the window source in OnSourceInitialized.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the close command is marked handled. Every other message and system command
            // goes on to normal processing with handled left false.
            if (msg == WM_SYSCOMMAND)
            {
                if (wParam.ToInt32() == SC_CLOSE)
                {
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }
        /// <summary>
        /// Read and write the window style word that OnSourceInitialized changes.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// 終了確認
        /// </summary>
        private bool endFlag = false;

    }
}
