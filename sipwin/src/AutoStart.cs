/*
 * Adds or removes the running executable under the current user's Windows Run key, stored under
 * the given name, so Windows starts it at logon. The getter reports whether that entry is present.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace sipwin
{
	/// <summary>Autostart class</summary>
public class AutoStart
{
	private string _Name;
	/// <summary>class ctor</summary>
	/// <param name="name">application name</param>
	public AutoStart(string name)
	{
		_Name=name;
	}
	/// <summary>Path to application</summary>
	private string Path
	{
		get
		{
				return Application.ExecutablePath;
		}
	}
	public bool Active
	{
		get
		{
			using (RegistryKey key=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run",false))
			{
				if (key!=null)
				{
					// Active only when the stored value is a string exactly equal to the current
					// executable path, so a moved executable reads false.
					return key.GetValue(_Name) as string==Path;
				}
			}
			return false;
		}
		set
		{
			using (RegistryKey key=Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run",true))
			{
				if (value)
				{
					key.SetValue(_Name,Path,RegistryValueKind.String);
				}
				else
				{
					key.DeleteValue(_Name,false);
				}
			}
		}
	}
}
}
