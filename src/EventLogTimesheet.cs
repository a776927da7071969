/*
 * Starts the desktop app, installs shared handling for unhandled exceptions and keeps it to a
 * single instance. The constructor hooks up ErrorReporter before Startup runs, so failures during
 * startup are written to error.log under local app data. Startup then does these steps in order:
 * it flags whether the exe runs from a WindowsApps path, moves an older settings folder (and
 * relaunches if it did), renames an older settings file, reads the language from the settings XML,
 * and takes a named mutex. ErrorReporter drops repeat exceptions, appends the rest to a
 * size-capped log and shows at most three dialogs per run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xml;

using ClosedXML.Excel;
using Microsoft.Win32;

namespace EventLogTimesheet
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Holds the single-instance mutex for the life of the process. It is set back to null when
        /// another instance already owns it, so OnExit then releases and disposes nothing.
        /// </summary>
        private static Mutex? appMutex;

        /// <summary>
        /// MSIX packaged mode (Microsoft Store) 判定
        /// </summary>
        public static bool IsStoreApp { get; private set; }

        /// <summary>
        /// Runs before the Startup event, so the handlers also cover the migration and settings
        /// code below. The language lambda is called only when a report is shown, so it uses
        /// whatever LocalizationHelper.CurrentLanguage holds at that moment.
        /// </summary>
        public App()
        {
            ErrorReporter.InstallWpf(this, "EventLogTimesheet",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "LormeRia", "EventLogTimesheet"),
                () => LocalizationHelper.CurrentLanguage);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // MSIX 判定: WindowsApps 配下から起動されていれば true
            IsStoreApp = false;
            // ProcessPath can be null; the empty fallback keeps IsStoreApp false and avoids a null
            // check in the relaunch command.
            string exePath = Environment.ProcessPath ?? "";
            // string.Contains(string) is ordinal and case-sensitive, so only this exact casing of
            // the folder name counts as a packaged install.
            if (exePath.Contains(@"\WindowsApps\")) IsStoreApp = true;

            // 旧設定フォルダからのマイグレーション (移行した場合は再起動)
            if (TryMigrateLegacySettings())
            {
                try
                {
                    // The new copy is started through cmd after a one-second timeout, so it
                    // launches only after this process has had time to shut down. The empty ""
                    // after start is taken as the window title, so the quoted exe path is run as
                    // the program.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c timeout 1 /nobreak > nul & start \"\" \"" + exePath + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // A failed relaunch is swallowed. The app still shuts down below, so the user
                    // then has to start it again by hand.
                    Process.Start(psi);
                }
                catch { }
                Shutdown();
                return;
            }

            // 設定ファイル名の変更対応 (旧 getEvlog.xml → EventLogTimesheet.xml)
            TryMigrateLegacySettingsFile();

            // 言語の初期化（設定ファイルから取得）
            string languageCode = ReadLanguageFromSettingFile();
            // An empty code is passed through when there is no settings file, no Language element,
            // or the XML cannot be read.
            LocalizationHelper.Initialize(languageCode);

            // 多重起動の防止
            string mutexName = @"Local\勤務時間取得ツール";
            // The Local\ prefix scopes the name to the current logon session. With initiallyOwned
            // true, createdNew is false only when another process in this session already holds
            // the name.
            appMutex = new Mutex(true, mutexName, out bool createdNew);
            if (!createdNew)
            {
                // Disposed without ReleaseMutex because this process never became the owner.
                appMutex.Dispose();
                appMutex = null;
                MessageBox.Show(EventLogTimesheet.Properties.Resources.MsgAlreadyRunning,
                    EventLogTimesheet.Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }

        /// <summary>
        /// 旧フォルダ名からのマイグレーション。
        /// 旧: %LocalAppData%\OsadaSoft\勤務時間取得ツール\ の設定を
        ///     %LocalAppData%\OsadaSoft\EventLogTimesheet\ へコピーし、旧フォルダを削除する。
        /// 既に新しいフォルダが存在する場合、または日本語マシン以外では何もしない。
        /// </summary>
        private static bool TryMigrateLegacySettings()
        {
            // Returns true only after the whole copy succeeds. That return makes
            // Application_Startup relaunch. Example: on a Japanese-UI machine with the old folder
            // present and no new folder, the contents are copied, the old folder is removed and
            // the result is true. If the new folder already exists, the method returns false at
            // once.
            try
            {
                string baseFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LormeRia");
                string newPath = Path.Combine(baseFolder, "EventLogTimesheet");

                // 既に新フォルダが存在すれば、もう移行不要
                if (Directory.Exists(newPath)) return false;

                // 日本語マシン以外ではマイグレーションをスキップ（設定は新規作成される）
                if (CultureInfo.InstalledUICulture.TwoLetterISOLanguageName != "ja") return false;

                // 旧フォルダが存在するならマイグレーションを検討
                string oldPath = Path.Combine(baseFolder, "勤務時間取得ツール");
                // The checks run in this order: new folder present, then installed UI culture,
                // then old folder missing. A machine that already has the new folder is never
                // probed further.
                if (!Directory.Exists(oldPath)) return false;

                // 新しい場所にコピー
                Directory.CreateDirectory(newPath);
                // Any exception in the copy is caught below and returns false. The app then keeps
                // starting without a restart. The partial copy is removed so the next start tries
                // again.
                try { CopyDirectoryContents(oldPath, newPath); }
                catch { Directory.Delete(newPath, true); throw; }

                // 旧フォルダを削除
                try { Directory.Delete(oldPath, true); } catch { }
                // Reached even when deleting the old folder failed. The new folder now exists, so
                // the next start returns false at the first check and does not migrate again.
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 設定ファイル名のマイグレーション
        /// 旧: %LocalAppData%\OsadaSoft\EventLogTimesheet\getEvlog.xml
        /// 新: %LocalAppData%\OsadaSoft\EventLogTimesheet\EventLogTimesheet.xml
        /// </summary>
        private static void TryMigrateLegacySettingsFile()
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LormeRia", "EventLogTimesheet");
                // Skips quietly when the settings folder has not been created yet, for example on
                // a first run.
                if (!Directory.Exists(folder)) return;

                string newPath = Path.Combine(folder, "EventLogTimesheet.xml");
                string oldPath = Path.Combine(folder, "getEvlog.xml");  // 旧自動生成ファイル名

                // 新パスが既に存在すれば移行不要
                if (File.Exists(newPath)) return;

                // 旧形式ファイルが存在すればリネーム
                if (File.Exists(oldPath))
                {
                    // Runs only when the new name is free, so the move cannot replace an existing
                    // file. Any I/O error is swallowed and the old file stays where it is.
                    File.Move(oldPath, newPath);
                }
            }
            catch { }
        }

        /// <summary>
        /// Recursively copies every file and subfolder under the same names, overwriting files
        /// already in the target. Exceptions are not caught here; they reach
        /// TryMigrateLegacySettings, which deletes the partial copy.
        /// </summary>
        private static void CopyDirectoryContents(string sourceDir, string destDir)
        {
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, overwrite: true);
            }
            foreach (string dir in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
                Directory.CreateDirectory(destSubDir);
                CopyDirectoryContents(dir, destSubDir);
            }
        }

        /// <summary>
        /// 設定ファイル(XML)から言語設定を読み取る
        /// </summary>
        private string ReadLanguageFromSettingFile()
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // 新形式: LormeRia\EventLogTimesheet\{EXE 名}.xml
                string exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? System.Reflection.Assembly.GetExecutingAssembly().Location);
                string settingFile = Path.Combine(localAppData,
                    "LormeRia", "EventLogTimesheet",
                    $"{exeName}.xml");

                if (!File.Exists(settingFile)) return "";

                var xdoc = new XmlDocument();
                xdoc.Load(settingFile);

                // Languageノードからvalue属性を取得
                XmlNodeList? languageNodes = xdoc.GetElementsByTagName("Language");
                // Uses the first Language element anywhere in the document and returns the value
                // of its attribute named "value". Any other attribute is ignored.
                if (languageNodes != null && languageNodes.Count > 0)
                {
                    XmlNode languageNode = languageNodes[0]!;
                    for (int i = 0; i < languageNode.Attributes!.Count; i++)
                    {
                        if (languageNode.Attributes[i]!.Name == "value")
                        {
                            return languageNode.Attributes[i]!.Value;
                        }
                    }
                }
            }
            catch { }
            // Reached for a missing element, a missing value attribute, or any load or parse
            // exception; each of these yields the empty string.
            return "";
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex must run on the thread that acquired the mutex. Startup and OnExit both
            // run on the application's dispatcher thread, and the null-conditional skips instances
            // that never owned it.
            appMutex?.ReleaseMutex();
            appMutex?.Dispose();
            base.OnExit(e);
        }
    }

    /// <summary>
    /// 未処理例外をログへ追記し、利用者へエラー画面を出す共通ハンドラ。
    /// </summary>
    internal static class ErrorReporter
    {
        /// <summary>
        /// 512 * 1024 = 524,288 bytes. Past this size the log is deleted and restarted with no
        /// backup.
        /// </summary>
        private const long LogMaxBytes = 512 * 1024;   // error.log を丸める上限
        private const int MaxDialogs = 3;              // 1回の起動で出すエラー画面の上限
        private const int MaxHandledErrors = 500;      // 復旧継続の連続例外がログを溢れさせないよう上限
        /// <summary>
        /// Holds a duplicate key for every exception already logged in this run. It also serves as
        /// the lock object for _dialogCount.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static int _dialogCount;
        /// <summary>
        /// Changed only through Interlocked.Increment, because dispatcher exceptions and other
        /// handlers can count concurrently.
        /// </summary>
        private static int _handledCount;
        private static string _appName = "";
        private static string _logPath = "";
        private static Func<string>? _languageProvider;
        private static Action<string, string>? _showDialog;    // (title, message)。既定は MessageBox (WPF)

        private static void Configure(string appName, string logFolder,
            Func<string>? languageProvider, Action<string, string>? showDialog)
        {
            _appName = appName;
            _logPath = Path.Combine(logFolder, "error.log");
            _languageProvider = languageProvider;
            _showDialog = showDialog;
        }

        /// <summary>復旧して動作継続させる例外の件数を数える。上限超過なら true。</summary>
        private static bool CountHandledAndCheckLimit()
            => Interlocked.Increment(ref _handledCount) > MaxHandledErrors;

        /// <summary>未処理と判定した例外を記録し、利用者へエラー画面を出す。</summary>
        public static void Report(string source, object? exceptionObject)
        {
            // Log returns false only for a repeated key. A failed log write still returns true, so
            // the dialog is shown even when the file could not be written.
            if (!Log(source, exceptionObject)) return;      // 同一例外はログも画面も抑止

            // 1回の起動で出すエラー画面は最大3件まで。超過分はウィンドウを増やさず
            // ログ記録のみにして画面の洪水を防ぐ。
            lock (Reported)
            {
                // Example: the fourth distinct exception finds the count at 3 and returns here; it
                // is logged but shows no dialog.
                if (_dialogCount >= MaxDialogs) return;
                _dialogCount++;
            }

            try
            {
                var (title, guidance) = Strings.Get(SafeLanguage());
                // The message is the localized title, a blank line, the log path as the user can
                // find it, a blank line, and the guidance text.
                string text = title + "\n\n" + DisplayPath() + "\n\n" + guidance;

                _showDialog?.Invoke(_appName, text);
            }
            catch
            {
                // エラー画面の表示に失敗しても、以後の処理への影響を防ぐ
            }
        }

        /// <summary>
        /// 未処理と判定した例外をログへ記録する(エラー画面は出さない)。
        /// 復旧して動作を継続する箇所から呼び出す。
        /// </summary>
        /// <returns>新規に記録したら true、同一例外で抑止したら false。</returns>
        public static bool Log(string source, object? exceptionObject)
        {
            try
            {
                var ex = exceptionObject as Exception;
                string detail = ex != null ? ex.ToString()
                              : exceptionObject != null ? exceptionObject.ToString() ?? ""
                              : "(no exception object)";

                // 同一例外によるログ洪水を防ぐ。WPF の Dispatcher 再入で同じ例外が
                // 何重にも通知されるため、種類+メッセージ+発生箇所の先頭行を重複キーにする。
                string key = ex != null
                    ? $"{ex.GetType().FullName}|{ex.Message}|{(ex.StackTrace ?? "").Split('\n')[0]}"
                    : detail;
                lock (Reported)
                {
                    // The key is added before the file write. If the write then fails, later
                    // repeats of the same exception are still dropped.
                    if (!Reported.Add(key)) return false;
                }

                string? dir = Path.GetDirectoryName(_logPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // The size check runs before the append, so the log can exceed the cap by at most
                // one entry before it is cleared.
                if (File.Exists(_logPath) && new FileInfo(_logPath).Length > LogMaxBytes)
                    File.Delete(_logPath);

                var sb = new StringBuilder();
                // Each entry starts with an invariant-culture timestamp, the source name, the
                // assembly version and the OS version string.
                sb.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                    + "] " + source + $" (v{typeof(ErrorReporter).Assembly.GetName().Version}, "
                    + Environment.OSVersion.VersionString + ")");
                sb.AppendLine(detail);
                sb.AppendLine();
                File.AppendAllText(_logPath, sb.ToString(), Encoding.UTF8);
                return true;
            }
            catch
            {
                return true;    // ログ記録自体の失敗では起動を止めない
            }
        }

        private static string SafeLanguage()
        {
            // Guards against a failing language callback. An empty result falls back to the
            // current UI culture in Strings.Normalize.
            try { return _languageProvider?.Invoke() ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// 利用者に伝えるログパス。MSIX(Store) では保存先が
        /// %LOCALAPPDATA%\Packages\&lt;PFN&gt;\LocalCache\Local\... へリダイレクトされ、
        /// PC に見える %LOCALAPPDATA% を開く案内では同じ場所へ行き着けない。
        /// リダイレクト先にファイルが実在する場合だけ実パスを、それ以外は記録先パスを返す。
        /// </summary>
        private static string DisplayPath()
        {
            try
            {
                string pfn = PackageFamilyName();
                if (pfn.Length > 0)
                {
                    string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Example: a log at %LOCALAPPDATA%\A\B\error.log gives the relative path
                    // A\B\error.log. That becomes %LOCALAPPDATA%\Packages\<family
                    // name>\LocalCache\Local\A\B\error.log.
                    string relative = Path.GetRelativePath(local, _logPath);
                    // 記録先が LOCALAPPDATA 配下のときだけ Packages 配下の実パスを組み立て、
                    // 実在する場合に限り返す(存在しないパスを案内してしまうのを防ぐ)。
                    if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative))
                    {
                        string actual = Path.Combine(local, "Packages", pfn, "LocalCache", "Local", relative);
                        if (File.Exists(actual)) return actual;
                    }
                }
            }
            catch { }
            return _logPath;
        }

        /// <summary>自プロセスのパッケージファミリ名。パッケージ外なら空文字。</summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int GetCurrentPackageFamilyName(ref int length, System.Text.StringBuilder name);

        private static string PackageFamilyName()
        {
            try
            {
                int len = 256;
                var sb = new System.Text.StringBuilder(len);
                // The API returns 0 on success and a nonzero error otherwise, for example for an
                // unpackaged process or a name longer than the 256-character buffer. Both give an
                // empty string. A missing entry point on an older Windows throws and is caught
                // below.
                return GetCurrentPackageFamilyName(ref len, sb) == 0 ? sb.ToString() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// エラー画面の文言。対応外の言語は en にフォールバックする。
        /// </summary>
        private static class Strings
        {
            /// <summary>
            /// Keys are normalized codes: two-letter codes, plus zh-CN and zh-TW for the two
            /// Chinese script variants.
            /// </summary>
            private static readonly Dictionary<string, (string title, string guidance)> Table = new Dictionary<string, (string, string)>
            {
                ["ja"]    = ("予期しないエラーが発生しました。詳細を次のファイルに記録しました。",
                              "このエラーが繰り返し発生する場合は、上のファイルを添えて作者にお知らせください。"),
                ["en"]    = ("An unexpected error occurred. Details were saved to the following file.",
                              "If this error keeps occurring, please send the file above to the author."),
                ["de"]    = ("Es ist ein unerwarteter Fehler aufgetreten. Details wurden in der folgenden Datei gespeichert.",
                              "Wenn dieser Fehler wiederholt auftritt, senden Sie bitte die oben genannte Datei an den Autor."),
                ["fr"]    = ("Une erreur inattendue s'est produite. Les détails ont été enregistrés dans le fichier suivant.",
                              "Si cette erreur se reproduit, veuillez envoyer le fichier ci-dessus à l'auteur."),
                ["es"]    = ("Se ha producido un error inesperado. Los detalles se han guardado en el siguiente archivo.",
                              "Si el error se repite, envíe el archivo anterior al autor."),
                ["pt"]    = ("Ocorreu um erro inesperado. Os detalhes foram salvos no seguinte arquivo.",
                              "Se o erro continuar a ocorrer, envie o arquivo acima ao autor."),
                ["it"]    = ("Si è verificato un errore imprevisto. I dettagli sono stati salvati nel file seguente.",
                              "Se l'errore si ripete, invia il file indicato sopra all'autore."),
                ["ko"]    = ("예기치 않은 오류가 발생했습니다. 자세한 내용을 다음 파일에 기록했습니다.",
                              "이 오류가 반복되면 위 파일을 첨부하여 개발자에게 알려 주세요."),
                ["nl"]    = ("Er is een onverwachte fout opgetreden. De details zijn opgeslagen in het volgende bestand.",
                              "Als deze fout zich blijft voordoen, stuur dan het bovenstaande bestand naar de auteur."),
                ["pl"]    = ("Wystąpił nieoczekiwany błąd. Szczegóły zapisano w poniższym pliku.",
                              "Jeśli błąd będzie się powtarzał, wyślij powyższy plik autorowi."),
                ["sv"]    = ("Ett oväntat fel inträffade. Detaljer har sparats i följande fil.",
                              "Om felet upprepas, skicka filen ovan till utvecklaren."),
                ["nb"]    = ("Det oppstod en uventet feil. Detaljer er lagret i følgende fil.",
                              "Hvis feilen gjentar seg, send filen ovenfor til utvikleren."),
                ["da"]    = ("Der opstod en uventet fejl. Detaljer er gemt i følgende fil.",
                              "Hvis fejlen gentager sig, bedes du sende filen ovenfor til udvikleren."),
                ["fi"]    = ("Tapahtui odottamaton virhe. Tiedot tallennettiin seuraavaan tiedostoon.",
                              "Jos virhe toistuu, lähetä yllä oleva tiedosto ohjelman tekijälle."),
                ["cs"]    = ("Došlo k neočekávané chybě. Podrobnosti byly uloženy do následujícího souboru.",
                              "Pokud se chyba opakuje, pošlete výše uvedený soubor autorovi."),
                ["tr"]    = ("Beklenmeyen bir hata oluştu. Ayrıntılar aşağıdaki dosyaya kaydedildi.",
                              "Bu hata tekrar ederse, yukarıdaki dosyayı yazara gönderin."),
                ["zh-CN"] = ("发生了意外错误。详细信息已保存到以下文件。",
                              "如果此错误反复出现，请将上述文件发送给作者。"),
                ["zh-TW"] = ("發生了未預期的錯誤。詳細資訊已儲存至下列檔案。",
                              "如果此錯誤反覆發生，請將上述檔案傳送給作者。"),
            };

            public static (string title, string guidance) Get(string languageCode)
            {
                string key = Normalize(languageCode);
                // Any code not in the table, such as "ru", gets the English texts.
                return Table.TryGetValue(key, out var v) ? v : Table["en"];
            }

            private static string Normalize(string languageCode)
            {
                // Examples: "" with UI culture ja-JP becomes "ja". "zh-Hant-HK" contains "hant"
                // and becomes zh-TW. "zh_SG" becomes "zh-sg" and then zh-CN. "nn-NO" becomes nb.
                // "pt-BR" becomes "pt".
                string code = string.IsNullOrWhiteSpace(languageCode)
                    ? System.Globalization.CultureInfo.CurrentUICulture.Name
                    : languageCode.Trim();
                code = code.Replace('_', '-').ToLowerInvariant();

                if (code.StartsWith("zh", StringComparison.Ordinal))
                    return code.Contains("tw") || code.Contains("hk") || code.Contains("mo") || code.Contains("hant")
                        ? "zh-TW" : "zh-CN";
                if (code == "no" || code.StartsWith("nb", StringComparison.Ordinal) || code.StartsWith("nn", StringComparison.Ordinal))
                    return "nb";
                int dash = code.IndexOf('-');
                return dash > 0 ? code.Substring(0, dash) : code;
            }
        }

        /// <summary>WPF のアプリケーションに、共通ハンドラを取り付ける。</summary>
        public static void InstallWpf(Application app, string appName, string logFolder,
            Func<string>? languageProvider)
        {
            // ShowWpfDialog is passed as the dialog callback, so Report uses a WPF MessageBox.
            Configure(appName, logFolder, languageProvider, ShowWpfDialog);

            // UI(Dispatcher) スレッドの未処理例外
            app.DispatcherUnhandledException += (sender, e) =>
            {
                Report("DispatcherUnhandledException", e.Exception);
                // Marking the exception handled keeps the dispatcher running instead of ending the
                // process.
                e.Handled = true;               // ウィンドウコードの中断で済むものはここで守る

                // メインウィンドウが表示されていない場合は復旧できないため明示的に終了させる。
                // 例外を何度飲んでも続く場合は、再入で同じ失敗を繰り返して詰むのを防ぐ。
                if (app.MainWindow is not { IsLoaded: true } || CountHandledAndCheckLimit())
                {
                    app.Shutdown(1);
                }
            };

            // UI スレッド以外の未処理例外
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                // This event cannot mark the exception handled. The handler only records it and
                // shows the dialog.
                Report("UnhandledException", e.ExceptionObject);     // 終了は強制しない
            };

            // 観測されない Task 例外
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, e) =>
            {
                // ログに残すだけで画面は出さない
                Log("UnobservedTaskException", e.Exception);
                // Marks the task exception as observed, so the runtime's escalation for unobserved
                // task exceptions does not apply to it.
                e.SetObserved();
            };
        }

        /// <summary>
        /// MessageBox.Show takes the text first and the caption second, which is the reverse of the
        /// (title, message) order of the callback.
        /// </summary>
        private static void ShowWpfDialog(string title, string message)
            => MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
