/*
 * Keeps the list of known users in user.xml next to job.xml and gives each user a unique uid built
 * from their login. register returns an existing user or creates one, picks a free uid and saves
 * at once; find is a read-only lookup. reload replaces the whole list from disk, and save writes
 * through a temporary file and a backup.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Xml;
using System.Xml.Serialization;

using System.Windows.Forms;

using common;

namespace K_server
{
	public class KUser
	{
		public String login_;
		public String uid_;
	}

	class KUserList
	{
		internal void reload()
		{
			user_.Clear();

			String appDir = Util.Remove_Dir_Version(Application.UserAppDataPath);
			String fileName = Path.Combine(appDir, "user.xml");
			if (File.Exists(fileName))
			{
				XmlSerializer x_list = new XmlSerializer( typeof( List<KUser> ) );
				try
				{
					using (XmlTextReader xr = new XmlTextReader(fileName))
					{
						xr.XmlResolver = null;
						// Deserialize can return null, which the check after the try replaces with
						// an empty list.
						user_ = (List<KUser>)x_list.Deserialize(xr);
					}
				}
				catch(Exception e)
				{
					K_server.Instance.Log("ERROR: unable to read '"+fileName+"', msg="+e);
					// save replaces user.xml, so the users that could not be read are kept here.
					File.Copy(fileName, fileName + ".unread", true);
				}
			}

			// Also covers a failed read or a missing file, so user_ is never left null.
			if (user_ == null)
			{
				user_ = new List<KUser>();
			}
		}

		private void save()
		{
			// Same temp-file, replace-with-backup sequence as the job list, so a failed write
			// keeps the old user.xml.
			XmlSerializer x = new XmlSerializer( typeof( List<KUser> ) );

			var appDir = Util.Remove_Dir_Version(Application.UserAppDataPath);
			String fileName = Path.Combine(appDir, "user.xml");
			String fileName_tmp = Path.Combine(appDir, "user.tmp.xml");
			String fileName_bak = Path.Combine(appDir, "user.xml.bak");
			using (XmlTextWriter xw = new XmlTextWriter(fileName_tmp,Encoding.UTF8))
			{
				xw.Formatting = Formatting.Indented;
				x.Serialize( xw, user_ );
			}
			if (File.Exists(fileName))
			{
				File.Replace( fileName_tmp, fileName, fileName_bak );
			}
			else
			{
				File.Move( fileName_tmp, fileName );
			}
		}

		private KUser find_By_Login(String login)
		{
			foreach (var user in user_)
			{
				if (user.login_ == login)
				{
					return user;
				}
			}
			return null;
		}

		private KUser find_By_Uid(String uid)
		{
			foreach (var user in user_)
			{
				if (user.uid_ == uid)
				{
					return user;
				}
			}
			return null;
		}

		private List<KUser> user_ = new List<KUser>();

		public KUser register( String login )
		{
			lock (user_)
			{
				KUser user = find_By_Login(login);
				if (user != null)
				{
					return user;	// already registered, return as is
				}

				user = new KUser();
				user.login_ = login;

				// for convenience, we store userdata to their login_ + id
				String basis = Util.Make_Safe_Filename(login);
				// Tries the safe-filename basis, then basis_1 up to basis_33, 34 candidates in
				// all; if every one is taken, null is returned and nothing is added or saved.
				for (int i=0; true; i++)
				{
					String uid = basis;
					if (i > 0)
					{
						uid += "_"+i;
					}
					if (null == find_By_Uid(uid))
					{
						user.uid_ = uid;
						break;
					}
					if (i > 32)
					{
						return null;
					}
				}

				user_.Add(user);
				save();

				return user;
			}
		}

		public KUser find( String login )
		{
			lock (user_)
			{
				return find_By_Login(login);
			}
		}
	}
}
