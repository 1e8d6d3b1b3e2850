/*
 * Grants everyone full control over a folder. Where the separator is a backslash it adds an
 * inheritable Allow rule for the World SID to the folder; elsewhere it runs chmod on each entry
 * below the folder and then on the folder itself. Failures are swallowed unless throw_p is set.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FileACL {
    public class FileACL {
	[DllImport("libc")]
	static extern int chmod(string path, int mode);

	// Full control for everyone over path and all below it; mode 0777 where there are no ACLs.
	public void SetPermissionEveryoneFullControlRecursive(string path, bool throw_p) {
	    try {
		if (Path.DirectorySeparatorChar == '\\') {
		    var security = Directory.GetAccessControl(path);
		    // The inheritance flags let the rule apply to the files and folders inside, so only
		    // the top folder's ACL is written.
		    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl,
			InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
		    Directory.SetAccessControl(path, security);
		} else {
		    foreach (string p in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories).Concat(new[] { path })) {
			// 511 is octal 0777.
			if (chmod(p, 511) != 0) throw new IOException(p);
		    }
		}
	    } catch {
		if (throw_p) throw;
	    }
	}
    }
}
