/*
 * Keeps each user's titles and bookshelves in data.dp5, an XML file in a data folder, and keeps
 * each title's book files in a folder under its books subfolder. InitializeDlManApp builds the
 * Model from the exe's AdminPath and LoginUrl settings and from config.txt in the admin folder,
 * loads data.dp5, and pins the model behind a GCHandle. The static entry points take that handle
 * as an IntPtr and reach the model through M. Changes to data are followed by save, and changes of
 * user or folder also by saveConfig. Long jobs report through setResult into the status block that
 * runProgress lays out.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

/// <summary>
/// Reached through progress_data by pointer; login points the two IntPtrs at pinned strings and
/// reads login_result after networkLogin returns.
/// </summary>
public struct NetworkLoginWorkerData {
    public bool login_result;
    public IntPtr login_url, hmac;
}

// The rest of DlManApp: its model, its start and its thread starters.
public partial class DlManApp {
    /// <summary>
    /// NetworkLoginInApp numbers users from 1 in the order they first log in, so local_user_id is
    /// the user's position in users plus one.
    /// </summary>
    public class User { public int local_user_id; public string name, hmac; }
    public class Title { public int local_user_id; public string id, name; }
    /// <summary>
    /// A real_p shelf lists all of its user's titles; any other shelf lists only the titles whose
    /// ids it holds.
    /// </summary>
    public class Bookshelf { public int local_user_id; public string name; public bool real_p; public List<string> ids = new List<string>(); }
    /// <summary>
    /// Every list holds the entries of all users; each entry's local_user_id picks its owner, and
    /// local_user_id here picks the current user.
    /// </summary>
    public class Data {
	public int local_user_id;
	public List<User> users = new List<User>();
	public List<Title> titles = new List<Title>();
	public List<Bookshelf> bookshelves = new List<Bookshelf>();
    }

    /// <summary>
    /// Shared by save and load, so both read and write the same element layout.
    /// </summary>
    static XmlSerializer xml = new XmlSerializer(typeof(Data));

    // What app_model stands for.
    public class Model {
	/// <summary>
	/// admin holds config.txt; data_dir holds data.dp5 and books/; url is the LoginUrl setting.
	/// </summary>
	public string admin, config, data_dir, url;
	public Data data;

	public string file(string name) { return Path.Combine(data_dir, name); }
	/// <summary>
	/// With data_dir "other" and id "a", this gives other/books/a.
	/// </summary>
	public string book(string id) { return file("books/" + id); }
	/// <summary>
	/// Indexes passed in by the views count into this list, so they follow the order of
	/// data.titles.
	/// </summary>
	public List<Title> mine() { return data.titles.FindAll(t => t.local_user_id == data.local_user_id); }
	public List<Bookshelf> shelves() { return data.bookshelves.FindAll(b => b.local_user_id == data.local_user_id); }
	public void save() { using (Stream s = File.Create(file("data.dp5"))) xml.Serialize(s, data); }
	/// <summary>
	/// Line one is the data folder and line two is the current user id; InitializeDlManApp reads
	/// back only line one.
	/// </summary>
	public void saveConfig() { File.WriteAllLines(config, new[] { data_dir, "" + data.local_user_id }); }

	// A missing data.dp5 reads as empty data; false when it can't be read.
	public bool load() {
	    // A failed read leaves this empty Data in place of the old data.
	    data = new Data();
	    return !File.Exists(file("data.dp5")) || attempt(() => { using (Stream s = File.OpenRead(file("data.dp5"))) data = (Data)xml.Deserialize(s); });
	}

	public void extract(string id, Stream zip) {
	    // Creating and then deleting the folder removes any earlier copy, whether or not it
	    // exists, so ExtractToDirectory never meets files it would refuse to overwrite.
	    Directory.CreateDirectory(book(id)).Delete(true);
	    using (ZipArchive z = new ZipArchive(zip)) z.ExtractToDirectory(book(id));
	}
    }

    /// <summary>
    /// Catches every exception, so callers see only true or false.
    /// </summary>
    static bool attempt(Action action) {
	try {
	    action();
	    return true;
	} catch {
	    return false;
	}
    }

    /// <summary>
    /// Keeps the model alive while native-style callers hold only its IntPtr; ReleaseDlManApp frees
    /// it.
    /// </summary>
    static GCHandle model_handle;
    static string exe = typeof(DlManApp).Assembly.Location;

    internal static Model M(IntPtr p) { return (Model)GCHandle.FromIntPtr(p).Target; }

    // Read from DlMan.exe.config each time.
    static string setting(string key) { return ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings[key]?.Value; }

    static IntPtr InitializeDlManApp() {
	// Without AdminPath the admin folder is the exe's own folder; an absolute AdminPath replaces
	// the exe folder, because Path.Combine drops the first part.
	var m = new Model { admin = Path.Combine(Path.GetDirectoryName(exe), setting("AdminPath") ?? ""), url = setting("LoginUrl") };
	m.config = Path.Combine(m.admin, "config.txt");
	Directory.CreateDirectory(m.admin);
	// Without config.txt the admin folder is also the data folder.
	m.data_dir = File.Exists(m.config) ? File.ReadAllLines(m.config)[0] : m.admin;
	m.load();
	model_handle = GCHandle.Alloc(m);
	return GCHandle.ToIntPtr(model_handle);
    }

    static void ReleaseDlManApp() { if (model_handle.IsAllocated) model_handle.Free(); }
    internal static bool CheckInstallStatus(IntPtr m) { return setting("AdminPath") != null && setting("LoginUrl") != null; }
    internal static bool CheckDataFolder(IntPtr m) { return File.Exists(M(m).file("data.dp5")); }

    /// <summary>
    /// The folder becomes the data folder even if it has no readable data.dp5, in which case data
    /// is empty.
    /// </summary>
    internal static void ImportDpb(IntPtr m, string folder) {
	M(m).data_dir = folder;
	M(m).load();
	M(m).saveConfig();
    }

    static void ImportConfigLocalUserId(IntPtr m) { M(m).saveConfig(); }

    /// <summary>
    /// Clears the current data folder's data and books, then goes back to the admin folder and
    /// writes an empty data.dp5 there.
    /// </summary>
    static void ResetDlManApp(IntPtr p) {
	Model m = M(p);
	File.Delete(m.file("data.dp5"));
	Directory.CreateDirectory(m.file("books")).Delete(true);
	File.Delete(m.config);
	m.data_dir = m.admin;
	m.data = new Data();
	m.save();
    }

    static byte[] AdminPathFromApp(IntPtr m) { return Encoding.UTF8.GetBytes(M(m).admin); }
    static string UTF8toS(byte[] s) { return Encoding.UTF8.GetString(s); }
    static bool RemoveAdminSetting(IntPtr m) { return attempt(() => File.Delete(M(m).config)); }

    static void ChangeUserInApp(IntPtr m, int local_user_id) {
	M(m).data.local_user_id = local_user_id;
	M(m).save();
	M(m).saveConfig();
    }

    static string download(string url) { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(url); }
    static string beside(Model m, string path) { return new Uri(new Uri(m.url), "../" + path).AbsoluteUri; }

    /// <summary>
    /// The login reply, trimmed, is the user's name. A new hmac gets the next id and a real
    /// bookshelf named after the user. A known hmac keeps its user and old name. If the download
    /// fails, nothing changes and the result is false.
    /// </summary>
    static unsafe bool NetworkLoginInApp(IntPtr m, string url, string hmac, NetworkLoginWorkerData* data) {
	Data d = M(m).data;
	return attempt(() => {
		string name = download(url + hmac).Trim();
		var user = d.users.Find(u => u.hmac == hmac);
		if (user == null) {
		    d.users.Add(user = new User { local_user_id = d.users.Count + 1, name = name, hmac = hmac });
		    d.bookshelves.Add(new Bookshelf { local_user_id = user.local_user_id, name = name, real_p = true });
		}
		ChangeUserInApp(m, user.local_user_id);
	    });
    }

    // The server's list: a line a title, "<title id>\t<name>".
    static List<Title> parseTitleList(string list, int local_user_id) {
	// Trim drops a trailing \r. A line without a tab throws at f[1], which fails the surrounding
	// attempt. "a\tX\nb\tY" gives two titles.
	return list.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().Split('\t'))
	    .Select(f => new Title { local_user_id = local_user_id, id = f[0], name = f[1] }).ToList();
    }

    static bool UpdateOnlineBookInstanceList(IntPtr m, IntPtr status) {
	Data d = M(m).data;
	return attempt(() => {
		// With no current user, Find gives null and the call throws, so the result is false.
		var titles = parseTitleList(download(beside(M(m), "list/" + d.users.Find(u => u.local_user_id == d.local_user_id).hmac)), d.local_user_id);
		// The current user's titles are replaced only after the list has been downloaded and
		// parsed.
		d.titles.RemoveAll(t => t.local_user_id == d.local_user_id);
		d.titles.AddRange(titles);
		M(m).save();
	    });
    }

    /// <summary>
    /// Deletes each book folder whose id no title of any user has.
    /// </summary>
    static void removeUnreferencedDownloadedBookInstances() {
	Model m = (Model)model_handle.Target;
	foreach (var dir in Directory.CreateDirectory(m.file("books")).GetDirectories()) {
	    if (!m.data.titles.Exists(t => t.id == dir.Name)) dir.Delete(true);
	}
    }

    /// <summary>
    /// An index outside mine() throws, so the result is false.
    /// </summary>
    static bool DownloadZipAndUnzipInApp(IntPtr m, int index, IntPtr status) {
	return attempt(() => {
		string id = M(m).mine()[index].id;
		M(m).extract(id, new WebClient().OpenRead(beside(M(m), "books/" + id + ".zip")));
	    });
    }

    /// <summary>
    /// False when the title has no book folder.
    /// </summary>
    static bool RemoveTitleFromApp(IntPtr m, int index) {
	string dir = M(m).book(M(m).mine()[index].id);
	return Directory.Exists(dir) && attempt(() => Directory.Delete(dir, true));
    }

    [STAThread]
    public static void Main(string[] args) {
	using (var app = new DlManApp()) {
	    // "/reset" resets without any window; any other first argument goes to setDbPath.
	    if (args.Length > 0 && args[0] == "/reset") {
		app.resetWithoutGui();
		return;
	    }
	    if (args.Length > 0) app.setDbPath(args[0]);
	    app.runAdmin();
	}
    }

    /// <summary>
    /// True without a main view when runCheckDataFolder fails. The loop builds a new MainView each
    /// time one closes with recreate_main_view_p set.
    /// </summary>
    bool startAdminSetting() {
	if (!runCheckDataFolder()) return true;
	M(app_model).save();
	do {
	    recreate_main_view_p = false;
	    main_view = new dlman.MainView(this);
	    Application.Run(main_view);
	} while (recreate_main_view_p);
	return !force_app_close_p;
    }

    // Runs show with an 8-byte status block in progress_data; its byte 4 is the result.
    unsafe bool runProgress(Action show) {
	// The block lives on this frame, so show must finish, with its dialog closed and the work
	// done, before this returns.
	byte* status = stackalloc byte[8];
	status[4] = 0;
	progress_data = (IntPtr)status;
	show();
	return status[4] != 0;
    }

    /// <summary>
    /// max becomes the bar's Maximum. The thread is only made here; ProgressView starts it once the
    /// dialog is shown.
    /// </summary>
    bool runProgress(ParameterizedThreadStart bridge, int max = 1) {
	return runProgress(() => {
		progress_thread = new Thread(bridge);
		progress_view = new dlman.ProgressView(this, max);
		progress_view.ShowDialog();
		progress_view = null;
	    });
    }

    void setResult(bool result) { Marshal.WriteByte(progress_data, 4, (byte)(result ? 1 : 0)); }

    // Logs in, then fetches the online book list.
    public unsafe bool login(string hmac) {
	var data = new NetworkLoginWorkerData();
	// The strings stay pinned only while networkLogin runs, and progress_data points at the stack
	// struct for that time.
	fixed (char* url = M(app_model).url, h = hmac) {
	    data.login_url = (IntPtr)url;
	    data.hmac = (IntPtr)h;
	    progress_data = (IntPtr)(&data);
	    networkLogin();
	}
	// The title list is fetched only when the login succeeded.
	return data.login_result && runProgress(getOnlineBookListThreadBridge);
    }

    int[] checked_titles;

    // indexes count the current user's titles.
    public bool downloadTitles(int[] indexes) {
	// Kept in a field because the worker thread reads it.
	checked_titles = indexes;
	return runProgress(downloadZipAndUnzipThreadBridge, indexes.Length);
    }

    void downloadZipAndUnzipThread() {
	bool result = true;
	// Keeps going after a failure, and the result is false if any title failed. Step i + 1 brings
	// the bar to Maximum after the last title.
	for (int i = 0; i < checked_titles.Length; i++) {
	    result &= downloadZipAndUnzip(checked_titles[i], progress_data);
	    progress_view.setProgressStep(i + 1);
	}
	setResult(result);
	progress_view.progressFinished();
    }

    string portable_path;

    public bool importPortableData(string folder) { portable_path = folder; return runProgress(importSbdd); }
    public bool importPortableDataTitle(string zip) { portable_path = zip; return runProgress(importPortableDataTitleThreadBridge); }
    public bool exportPortableData(string folder) { portable_path = folder; return runProgress(exportPortableDataThreadBridge); }
    void importSbddThread() { importPortableData(portable_path, null); }
    /// <summary>
    /// "portable/a.zip" imports id "a" using the list.txt in "portable".
    /// </summary>
    void importPortableDataTitleThread() { importPortableData(Path.GetDirectoryName(portable_path), Path.GetFileNameWithoutExtension(portable_path)); }

    // Adds and extracts the titles of folder's list.txt, or only id, for the current user.
    void importPortableData(string folder, string id) {
	Model m = M(app_model);
	List<Title> titles = null;
	setResult(attempt(() => {
		// A null id keeps every listed title.
		titles = parseTitleList(File.ReadAllText(Path.Combine(folder, "list.txt")), m.data.local_user_id).FindAll(t => id == null || t.id == id);
		foreach (Title title in titles) {
		    m.extract(title.id, File.OpenRead(Path.Combine(folder, title.id + ".zip")));
		    // Drops any older entry with the same user and id, so titles hold no duplicates.
		    m.data.titles.RemoveAll(t => t.local_user_id == title.local_user_id && t.id == title.id);
		    m.data.titles.Add(title);
		}
		m.save();
	    }) && titles.Count > 0);
	progress_view.progressFinished();
    }

    // list.txt and a zip for each title the current user downloaded.
    void exportPortableDataThread() {
	Model m = M(app_model);
	// Only titles whose book folder exists are exported.
	var titles = m.mine().FindAll(t => Directory.Exists(m.book(t.id)));
	setResult(attempt(() => {
		// Written in the format parseTitleList reads.
		File.WriteAllLines(Path.Combine(portable_path, "list.txt"), titles.Select(t => t.id + "\t" + t.name));
		foreach (Title title in titles) {
		    // CreateFromDirectory fails on an existing file, so any old zip goes first.
		    File.Delete(Path.Combine(portable_path, title.id + ".zip"));
		    ZipFile.CreateFromDirectory(m.book(title.id), Path.Combine(portable_path, title.id + ".zip"));
		}
	    }));
	progress_view.progressFinished();
    }
}
