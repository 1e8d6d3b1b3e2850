/*
 * Ties the administrator settings UI to an application model held as an IntPtr handle, which is
 * created in the constructor, passed to every app-level call and released through
 * ReleaseUnmanagedResources or when the admin menu exits. UI actions run the model's reset,
 * import, user-change and title-removal operations. Long tasks share one pattern: a method stores
 * a Thread in progress_thread and shows a modal ProgressView; startProgressThread then starts that
 * thread with this instance as its argument. Static bridge methods cast the argument back and call
 * an instance worker, which reads progress_view and progress_data and ends by calling
 * progressFinished.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;

using DlManAppModel = System.IntPtr;
using System.Runtime.InteropServices;


public partial class DlManApp : IDisposable {
    /// <summary>
    /// Opaque model handle created once in the constructor; every model call below takes it as its
    /// first argument.
    /// </summary>
    DlManAppModel app_model;

    /// <summary>
    /// Set only when a settings change needs the program restarted, just before Application.Exit,
    /// so the caller can tell a forced close from a normal one.
    /// </summary>
    bool force_app_close_p;

    /// <summary>
    /// Set before the main view is closed so the caller can tell that it should build a fresh main
    /// view rather than quit.
    /// </summary>
    bool recreate_main_view_p;

    /// <summary>
    /// Worker waiting to be started by startProgressThread; each setup method replaces it before
    /// showing its progress dialog.
    /// </summary>
    Thread progress_thread;

    /// <summary>
    /// Non-null only while a progress dialog is shown; worker threads call into it.
    /// </summary>
    dlman.ProgressView progress_view;

    /// <summary>
    /// Raw buffer the workers read by layout: as a NetworkLoginWorkerData during login, and with a
    /// bool result flag at byte offset 4 for the book list.
    /// </summary>
    IntPtr progress_data;

    dlman.MainView main_view;

    public DlManApp() {
        this.app_model = InitializeDlManApp();

        this.force_app_close_p = false;

        this.recreate_main_view_p = false;

        progress_thread = null;

        progress_data = IntPtr.Zero;

        main_view = null;
    }	

    void ReleaseUnmanagedResources() {
	ReleaseDlManApp();
    }

    public DlManAppModel getAppModel() {
	return app_model;
    }
    
    public bool forceAppClose() {
	return force_app_close_p;
    }

    public bool recreateMainViewP() {
	return recreate_main_view_p;
    }

    public void setRecreateMainViewP() {
	this.recreate_main_view_p = true;
    }


    /// <summary>
    /// Does nothing unless the user confirms with OK. After the reset it grants Everyone full
    /// control on the admin data path, then ends the process through the C runtime exit, so no form
    /// shutdown or Dispose runs after the completion message.
    /// </summary>
    public void reset() {
	if (MessageBox.Show("初期化を行うと全ての利用者情報とダウンロード済みの" +
                            "\nデイジー教科書のデータが削除されます。" +
                            "\n初期化を行ってもよろしいですか？" +
                            "\n\nなお、再生プレイヤーを起動している場合には、[OK]" +
                            "\nボタンを押す前に全ての再生プレイヤーソフトウェア" +
                            "\nを終了してください。",
                            "警告",
                            MessageBoxButtons.OKCancel,
                            MessageBoxIcon.Warning) != DialogResult.OK) {
	    return;
	}
	ResetDlManApp(app_model);
	new FileACL.FileACL().SetPermissionEveryoneFullControlRecursive(UTF8toS(AdminPathFromApp(app_model)), false);

	MessageBox.Show("初期化が完了しました。" + 
                    "\nOKボタンを押すとデイジーポッド５管理者用設定が終了しますので、" + 
                    "\nデイジーポッド５管理者用設定を再度起動してください。",
                    "初期化完了",
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Information);

	exit(0);
    }

    /// <summary>
    /// Same reset and permission change as reset, but with no confirmation and no process exit.
    /// </summary>
    public void resetWithoutGui() {
	ResetDlManApp(app_model);
	new FileACL.FileACL().SetPermissionEveryoneFullControlRecursive(UTF8toS(AdminPathFromApp(app_model)), false);


    }

    /// <summary>
    /// Imports only when the file exists and its name is exactly "data.dp5" (ordinal,
    /// case-sensitive); the import is given the containing folder, not the file.
    /// </summary>
    public void setDbPath(string path) {
	string file_name = Path.GetFileName(path);

        if (File.Exists(path)
	    && string.Equals(file_name, "data.dp5")) {
	    ImportDpb(app_model, Path.GetDirectoryName(path));
	}

    }

    public bool downloadZipAndUnzip(int index, IntPtr status) {
	return DownloadZipAndUnzipInApp(app_model, index, status);
    }

    /// <summary>
    /// Stops at the first failed removal and returns false; titles removed before it stay removed.
    /// When num is zero or less, nothing is removed and the result is true.
    /// </summary>
    public unsafe bool removeTitles(int num, int* index) {	
	for (int i=0;i<num;i++) {
	    if (RemoveTitleFromApp(app_model, index[i]) == false) {
		return false;
	    }
	}
	
	return true;
    }

    public void showSettingView() {

	dlman.PreferenceView view = new dlman.PreferenceView(this);
	view.ShowDialog();
	// A changed data location needs a restart, so the flag is set before Application.Exit for the
	// caller to read.
	if (view.needRebootP()) {
	    MessageBox.Show("データの保存先を変更しました。" +
                            "\nOKボタンを押すとデイジーポッド５管理者用設定が" + 
                            "\n終了しますので、デイジーポッド５管理者設定を" + 
                            "\n再度起動してください。" +
                            "\n終了します。",
                            "デイジーポッド５管理者用設定",
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Information);
	    force_app_close_p = true;
	    Application.Exit();
	}
    }

    public void showCopyrightView() {

	dlman.CopyrightView view = new dlman.CopyrightView();
	view.ShowDialog();

    }


    public bool showChangeUserView() {

	dlman.ChangeUserView view = new dlman.ChangeUserView(this);

	// When the user list can't be loaded, no dialog is shown and the result is false, the same as
	// when no change was made.
	if (view.updateUserList()) {
	    view.ShowDialog();
	    return view.userChangedP();
	} else {
	    MessageBox.Show("ユーザ一覧の取得に失敗しました。" +
                            "\nデータベースのエラーです。",
                            "デイジーポッド５管理者用設定",
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Error);
	    return false;
	}
    }

    public void changeUser(int local_user_id) {

	ChangeUserInApp(app_model, local_user_id);
    }


    /// <summary>
    /// Passes this instance as the thread argument, which every bridge below casts back. A Thread
    /// can only be started once, so each run needs a new Thread from one of the setup methods.
    /// </summary>
    public void startProgressThread() {
	if (progress_thread != null) {
	    progress_thread.Start(this);	
	}
    }

    public void clearProgressThread() {
	progress_thread = null;
    }

    public void setTestProgressThread() {
	progress_thread = new Thread(testProgressThreadBridge);
    }

    public void testProgress() {
	progress_thread = new Thread(testProgressThreadBridge);
	progress_view = new dlman.ProgressView(this, 100);
	progress_view.ShowDialog();
	// Cleared once the dialog closes; a worker still running after this would reach a null view.
	progress_view = null;
    }

    public void showNewBookshelfView() {
	
	dlman.StudentBookshelfSettingView sv = 
	    new dlman.StudentBookshelfSettingView(this, -1);
	sv.Text = "本だな作成";
	sv.ShowDialog();
    }

    public void showBookshelfSettingView(int bookshelf_index, bool real_p) {
	if (!real_p) {
	    new dlman.StudentBookshelfSettingView(this, bookshelf_index).ShowDialog();
	} else {
	    new dlman.BookshelfSettingView(this, bookshelf_index).ShowDialog();
	}
    }

    public void updateMainViewBookshelfTabs() {
	// The flag must be set before Close so that whatever follows the main view's close sees the
	// rebuild request; main_view must be non-null here.
	recreate_main_view_p = true;
	this.main_view.Close();
    }

    static void testProgressThreadBridge(object obj) {
	DlManApp app = obj as DlManApp;

	// Steps 0 to 99 at 100 ms each, so the test dialog runs about ten seconds before it is told to
	// finish.
	for (int i=0;i<100;i++) {
	    app.progress_view.setProgressStep(i);
	    Thread.Sleep(100);
	}

	app.progress_view.progressFinished();
    }

    void testProgressThreadMethod() {
	for (int i=0;i<100;i++) {
	    progress_view.setProgressStep(i);
	    Thread.Sleep(100);
	}

	progress_view.progressFinished();
    }



    void networkLogin() {
	progress_thread = new Thread(networkLoginThreadBridge);
	progress_view = new dlman.ProgressView(this, 1);
	progress_view.setMarquee();
	progress_view.ShowDialog();
	progress_view = null;
    }


    static void networkLoginThreadBridge(object obj) {
	DlManApp app = obj as DlManApp;
	app.networkLoginThread();
    }

    unsafe void networkLoginThread() {
	
	NetworkLoginWorkerData * data = (NetworkLoginWorkerData*)progress_data;
	int num_try = 0;
	
	// Stores each attempt's outcome in login_result. num_try is increased after each failure and
	// the loop breaks once it passes 2, so there are at most three attempts, with a 100 ms pause
	// after each failed one.
	while (!(data->login_result = NetworkLoginInApp(app_model, Marshal.PtrToStringUni(data->login_url), Marshal.PtrToStringUni(data->hmac), data))) {
	    Thread.Sleep(100);

	    if (++num_try > 2) {
		break;
	    }
	}
	
	progress_view.progressFinished();
    }



    static void getOnlineBookListThreadBridge(object obj) {
	DlManApp app = obj as DlManApp;

	app.getOnlineBookListThread();
    }

    unsafe void getOnlineBookListThread() {
    
	int num_try = 0;
	// The result flag sits 4 bytes into the shared buffer and keeps the last attempt's result;
	// retries follow the same three-attempt rule as login.
	bool* result = (bool*)((byte*)progress_data + 4);
	while (!(*result = UpdateOnlineBookInstanceList(app_model, progress_data))) {
	    Thread.Sleep(100);
	    if (++num_try > 2) {
		break;
	    }
	}
	
	// Runs whether or not the list update succeeded.
	removeUnreferencedDownloadedBookInstances();

	
	progress_view.progressFinished();
    }

    static void downloadZipAndUnzipThreadBridge(object obj) {
	DlManApp app = obj as DlManApp;
	
	app.downloadZipAndUnzipThread();
    }

    static void importSbddThreadBridge(object obj) {
	DlManApp app = obj as DlManApp;
	app.importSbddThread();
    }

    void importSbdd() {
	progress_thread = new Thread(importSbddThreadBridge);
	progress_view = new dlman.ProgressView(this, 1);
	progress_view.setupForPortableDataImport();
	progress_view.ShowDialog();
	progress_view = null;
    }


    static void importPortableDataTitleThreadBridge(object obj) {
	DlManApp app = obj as DlManApp;
	app.importPortableDataTitleThread();
    }

    static void exportPortableDataThreadBridge(object obj) {
	DlManApp app = obj as DlManApp;
	app.exportPortableDataThread();
    }
    
    bool runCheckDataFolder() {

	// When the data folder fails the check, the user may pick a new folder or browse for an
	// existing one. The method returns true on a new folder or a valid existing one, and false
	// once the selection dialog is cancelled.
	if (!CheckDataFolder(app_model)) {

	    dlman.SelectInitializationView view = new dlman.SelectInitializationView();
	    if (view.ShowDialog()!=DialogResult.Cancel) {
		do {	
		    if (view.newFolderSelectedP()) {
			return true;
		    }
			
		    FolderBrowserDialog folder_diag = new FolderBrowserDialog();
		    folder_diag.ShowNewFolderButton =  false;	
			
		    if (folder_diag.ShowDialog() == DialogResult.OK) {				
			string selected_folder = folder_diag.SelectedPath;			
			    
			// The imported folder is checked again; only a folder that passes gets its local user
			// id imported.
			ImportDpb(app_model, selected_folder);

			if (CheckDataFolder(app_model)) {
			    ImportConfigLocalUserId(app_model);
			    return true;
			} else {
			    MessageBox.Show(string.Format("ERROR 010\nデータフォルダ{0}は\n既存のデータフォルダではありません。\n", selected_folder), 
                                            "デイジーポッド５管理者用設定",
                                            MessageBoxButtons.OK, 
                                            MessageBoxIcon.Error);
			}
		    }
		    view = new dlman.SelectInitializationView();
		} while (view.ShowDialog()!=DialogResult.Cancel);
	    }
	    return false;
	}

	return true;	
    }


    public void runAdmin() {
	int button_pushed;

	if (!CheckInstallStatus(app_model)) {
	    MessageBox.Show("ERROR 001\nインストールが不完全なため起動できません。",
                            "デイジーポッド５管理者用設定",
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Error);
	    return;
	}

	while (true) {
	    dlman.AdminSetupView view = new dlman.AdminSetupView();
	    
	    // Each pass runs a fresh setup form as the message loop. Button 0 releases the model and
	    // leaves; 1 and 2 repeat the menu only while their operation succeeds; any other value
	    // leaves without releasing the model.
	    Application.Run(view);

	    button_pushed = view.getPushedButton();			
	    
	    if (button_pushed == 0) {
		ReleaseDlManApp();
		break;
	    } else if (button_pushed == 1) {
		if (!startAdminSetting()) {
		    break;
		}
	    } else if (button_pushed == 2) {
		if (!removeAdminSetting()) {
		    break;
		}
		MessageBox.Show("共有の設定を解除しました。",
                                "デイジーポッド５管理者用設定",
                                MessageBoxButtons.OK, 
                                MessageBoxIcon.Information);
	    } else {
		break;
	    }
	}

	
    }


    
    bool removeAdminSetting() {
	return RemoveAdminSetting(this.app_model);
    }


    [DllImport("msvcrt.dll", SetLastError = false)]
    static extern void exit(int exitCode);    

    #region IDisposable Members

    /// <summary>
    /// The model is released only on an explicit Dispose, when disposing is true.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
        if (disposing) {
            ReleaseUnmanagedResources();
        }
    }

    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion


}
