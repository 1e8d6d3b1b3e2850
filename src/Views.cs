/*
 * WinForms windows over the app's model. View lays out controls in a row and takes the Model from
 * the app's handle. MainView makes a tab for each of the current user's bookshelves, and its
 * buttons call DlManApp and then rebuild the tabs. The setting views change the model in place and
 * save it. ProgressView starts the app's worker thread and lets that thread update and close it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace dlman {
    // The views' base: the app, its model and a panel of controls in a row.
    public class View : Form {
	protected FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
	protected DlManApp app;
	protected DlManApp.Model m;

	public View(string text, DlManApp app) {
	    Text = text;
	    Controls.Add(panel);
	    this.app = app;
	    // Views built with a null app have no model; m stays null.
	    if (app != null) m = DlManApp.M(app.getAppModel());
	}

	protected void add(Control control) { panel.Controls.Add(control); }

	protected void button(string text, Action click) {
	    var button = new Button { Text = text, AutoSize = true };
	    button.Click += (s, e) => click();
	    add(button);
	}
    }

    // Buttons that close it with DialogResult.OK and the index of the one pushed.
    public class ChoiceView : View {
	protected int pushed_button = -1;

	public ChoiceView(string text, params string[] names) : base(text, null) {
	    for (int i = 0; i < names.Length; i++) {
		// A copy for each pass, so each button's lambda keeps its own index.
		int n = i;
		button(names[i], () => { pushed_button = n; DialogResult = DialogResult.OK; Close(); });
	    }
	}
    }

    public class AdminSetupView : ChoiceView {
	/// <summary>
	/// Pushed indexes follow the order of the names: 0, 1 and 2.
	/// </summary>
	public AdminSetupView() : base("管理者用設定", "終了", "管理者用設定を開始", "共有の設定を解除") { }
	public int getPushedButton() { return pushed_button; }
    }

    public class SelectInitializationView : ChoiceView {
	public SelectInitializationView() : base("データの選択", "新しくデータを作成", "既存のデータフォルダを選択") { }
	/// <summary>
	/// pushed_button stays -1 if the window is closed without a button.
	/// </summary>
	public bool newFolderSelectedP() { return pushed_button == 0; }
    }

    public class ProgressView : View {
	ProgressBar bar = new ProgressBar();
	Label label = new Label { AutoSize = true };

	public ProgressView(DlManApp app, int max) : base("処理中", null) {
	    bar.Maximum = max;
	    add(bar);
	    add(label);
	    // The worker starts only after the dialog is visible, so its closing call has a window to
	    // close.
	    Shown += (s, e) => app.startProgressThread();
	}

	// The worker thread calls these too.
	void ui(Action action) {
	    // Invoke blocks the worker until the UI thread has run the action.
	    if (InvokeRequired) Invoke(action); else action();
	}

	public void setProgressStep(int step) { ui(() => bar.Value = step); }
	public void progressFinished() { ui(Close); }
	public void setMarquee() { ui(() => bar.Style = ProgressBarStyle.Marquee); }

	public void setupForPortableDataImport() {
	    setMarquee();
	    ui(() => label.Text = "データを取り込んでいます");
	}
    }

    public unsafe class MainView : View {
	internal TabControl tabs = new TabControl { Dock = DockStyle.Fill };

	public MainView(DlManApp app) : base("管理者用設定", app) {
	    Width = 800;
	    Height = 500;
	    panel.Dock = DockStyle.Top;
	    Controls.Add(tabs);
	    // The tabs are brought to the front so they fill only the space the top-docked panel
	    // leaves.
	    tabs.BringToFront();
	    var mine = m.mine();
	    foreach (var shelf in m.shelves()) {
		// A tab's Tag: the index among the user's titles of each title listed.
		int[] indexes = Enumerable.Range(0, mine.Count).Where(i => shelf.real_p || shelf.ids.Contains(mine[i].id)).ToArray();
		var list = new CheckedListBox { Dock = DockStyle.Fill };
		// "[済] " marks titles whose book folder exists.
		list.Items.AddRange(indexes.Select(i => (Directory.Exists(m.book(mine[i].id)) ? "[済] " : "") + mine[i].name).ToArray());
		tabs.TabPages.Add(new TabPage(shelf.name) { Tag = indexes, Controls = { list } });
	    }
	    var hmac_box = new TextBox { Width = 150 };
	    add(hmac_box);
	    button("ログイン", () => done(app.login(hmac_box.Text)));
	    button("ダウンロード", () => done(app.downloadTitles(checkedTitles())));
	    button("削除", () => {
		int[] titles = checkedTitles();
		fixed (int* index = titles) done(app.removeTitles(titles.Length, index));
	    });
	    button("本だな作成", () => done(true, app.showNewBookshelfView));
	    button("本だな設定", () => {
		// Tabs were added in shelves() order, so the selected index matches a shelf.
		if (tabs.SelectedIndex >= 0) done(true, () => app.showBookshelfSettingView(tabs.SelectedIndex, m.shelves()[tabs.SelectedIndex].real_p));
	    });
	    button("ユーザ変更", () => { if (app.showChangeUserView()) done(true); });
	    button("取り込み", () => run(new FolderBrowserDialog(), app.importPortableData));
	    button("タイトル取り込み", () => run(new OpenFileDialog { Filter = "zip|*.zip" }, app.importPortableDataTitle));
	    button("書き出し", () => run(new FolderBrowserDialog(), app.exportPortableData));
	    button("設定", app.showSettingView);
	    button("初期化", app.reset);
	    button("著作権", app.showCopyrightView);
	}

	int[] checkedTitles() {
	    var tab = tabs.SelectedTab;
	    // Maps checked rows through the tab's Tag to indexes in mine(); on the pupil tab above,
	    // row 0 gives 1.
	    return tab == null ? new int[0] : ((CheckedListBox)tab.Controls[0]).CheckedIndices.Cast<int>().Select(i => ((int[])tab.Tag)[i]).ToArray();
	}

	// After dialog, tells of a failure and rebuilds the tabs.
	void done(bool ok, Action dialog = null) {
	    if (dialog != null) dialog();
	    if (!ok) MessageBox.Show("処理に失敗しました。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
	    app.updateMainViewBookshelfTabs();
	}

	void run(CommonDialog dialog, Func<string, bool> job) {
	    // A folder dialog gives its SelectedPath; a file dialog gives its FileName.
	    if (dialog.ShowDialog() == DialogResult.OK) done(job((dialog as FolderBrowserDialog)?.SelectedPath ?? ((FileDialog)dialog).FileName));
	}
    }

    public class ChangeUserView : View {
	internal ListBox list = new ListBox();
	bool user_changed_p;

	public ChangeUserView(DlManApp app) : base("ユーザ変更", app) {
	    add(list);
	    button("変更", () => {
		if (list.SelectedIndex < 0) return;
		// Rows follow data.users, as updateUserList filled them.
		app.changeUser(m.data.users[list.SelectedIndex].local_user_id);
		user_changed_p = true;
		Close();
	    });
	}

	// Reads the users anew from data.dp5; false when it can't be read.
	public bool updateUserList() {
	    // load replaces m.data, and the list is then filled from the new data.
	    if (!m.load()) return false;
	    list.Items.AddRange(m.data.users.Select(u => u.name).ToArray());
	    return true;
	}

	public bool userChangedP() { return user_changed_p; }
    }

    // Renames a real bookshelf; index counts the current user's bookshelves.
    public class BookshelfSettingView : View {
	protected DlManApp.Bookshelf shelf;
	internal TextBox name_box = new TextBox();

	public BookshelfSettingView(DlManApp app, int index) : base("本だな設定", app) {
	    // -1 makes an unsaved shelf for the current user; save adds it.
	    shelf = index < 0 ? new DlManApp.Bookshelf { local_user_id = m.data.local_user_id } : m.shelves()[index];
	    name_box.Text = shelf.name;
	    add(name_box);
	    button("OK", () => { save(); Close(); });
	}

	public virtual void save() {
	    shelf.name = name_box.Text;
	    // Contains compares references, so an existing shelf is not added twice.
	    if (!m.data.bookshelves.Contains(shelf)) m.data.bookshelves.Add(shelf);
	    m.save();
	}
    }

    // The name and the titles of a pupil's bookshelf; index -1 makes a new one.
    public class StudentBookshelfSettingView : BookshelfSettingView {
	internal CheckedListBox list = new CheckedListBox();

	public StudentBookshelfSettingView(DlManApp app, int index) : base(app, index) {
	    foreach (var title in m.mine()) list.Items.Add(title.name, shelf.ids.Contains(title.id));
	    add(list);
	}

	public override void save() {
	    // Rows follow mine(), so position i is row i.
	    shelf.ids = m.mine().Where((title, i) => list.GetItemChecked(i)).Select(title => title.id).ToList();
	    base.save();
	}
    }

    public class PreferenceView : View {
	bool need_reboot_p;

	public PreferenceView(DlManApp app) : base("設定", app) {
	    add(new Label { Text = "データの保存先: " + m.data_dir, AutoSize = true });
	    button("変更", () => {
		var dialog = new FolderBrowserDialog();
		if (dialog.ShowDialog() == DialogResult.OK) changeDataFolder(dialog.SelectedPath);
		Close();
	    });
	}

	// Copies data.dp5 and books/ to folder and makes it the data folder.
	public void changeDataFolder(string folder) {
	    // Only files under books are copied; save writes data.dp5 in the new folder.
	    foreach (var file in Directory.GetFiles(Directory.CreateDirectory(m.file("books")).FullName, "*", SearchOption.AllDirectories)) {
		// This relies on each path starting with data_dir. With "/x/admin",
		// "/x/admin/books/b/b.html" and folder "new", it gives "new/books/b/b.html".
		var copy = folder + file.Substring(m.data_dir.Length);
		Directory.CreateDirectory(Path.GetDirectoryName(copy));
		File.Copy(file, copy, true);
	    }
	    m.data_dir = folder;
	    m.save();
	    m.saveConfig();
	    need_reboot_p = true;
	}

	public bool needRebootP() { return need_reboot_p; }
    }

    public class CopyrightView : View {
	public CopyrightView() : base("著作権", null) {
	    // Read from the assembly file's version resource.
	    var info = FileVersionInfo.GetVersionInfo(GetType().Assembly.Location);
	    add(new Label { Text = info.ProductName + " " + info.FileVersion + "\n" + info.LegalCopyright, AutoSize = true });
	    button("OK", Close);
	}
    }
}
