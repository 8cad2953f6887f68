using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Armada2526
{
	/// <summary>
	/// Reads a Windows shortcut (.lnk) through the shell's ShellLink object. Where the shell is not
	/// there, Open throws.
	/// </summary>
	class SHLink
	{
		[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
		class ShellLink
		{
		}

		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
		interface IShellLinkW
		{
			void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
			void GetIDList(out IntPtr ppidl);
			void SetIDList(IntPtr pidl);
			void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
			void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
			void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
			void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
			void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
			void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
			void GetHotkey(out short pwHotkey);
			void SetHotkey(short wHotkey);
			void GetShowCmd(out int piShowCmd);
			void SetShowCmd(int iShowCmd);
			void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
			void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
			void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
			void Resolve(IntPtr hwnd, int fFlags);
			void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
		}

		const int STGM_READ = 0;
		const int SLR_NO_UI = 0x1;
		const int SLR_NOUPDATE = 0x8;
		const int MAX_PATH = 260;

		IShellLinkW link;
		string openFile;

		/// <summary>
		/// Loads the shortcut and finds its target, without showing any window and without
		/// rewriting the shortcut.
		/// </summary>
		public void Open(string linkFile, IntPtr hwnd)
		{
			IShellLinkW newLink = (IShellLinkW)new ShellLink();
			((IPersistFile)newLink).Load(linkFile, STGM_READ);
			newLink.Resolve(hwnd, SLR_NO_UI | SLR_NOUPDATE);
			link = newLink;
			openFile = linkFile;
		}

		/// <summary>
		/// The full path of the shortcut's target; the shortcut is opened first if it is not the
		/// one already open.
		/// </summary>
		public string GetPath(string linkFile)
		{
			if (link == null || openFile != linkFile)
			{
				Open(linkFile, IntPtr.Zero);
			}
			StringBuilder path = new StringBuilder(MAX_PATH);
			link.GetPath(path, path.Capacity, IntPtr.Zero, 0);
			return path.ToString();
		}
	}
}
