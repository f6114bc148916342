using System;

namespace Voltaic.Util
{
	/// <summary>
	/// Summary description for VoltaicUtils.
	/// </summary>
	public class VoltaicUtils
	{
		// Helper constants for file size indicators
		const long lnBYTE = 1;
		/// <summary>
		/// These are binary multiples: 1 kb is 1024 bytes and 1 MB is 1048576 bytes.
		/// </summary>
		const long lnKILO = lnBYTE * 1024;
		const long lnMEGA = lnKILO * 1024;
		const long lnGIGA = lnMEGA * 1024;
		const long lnTERA = lnGIGA * 1024;

		public enum OutputDirectoryType
		{
			SAME_AS_SOURCE		= 0,
			PROMPT_USER			= 1,
			SPECIFIC_DIRECTORY	= 2
		};

		//
		// This helper function takes a double representing a frame rate and 
		// converts it to a string.
		//
		public static string convertFrameRate(double fps)
		{
			// Send the fps value to a string, but convert "," to "."
			System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
			// The invariant culture always uses "." as the decimal separator. For example, 29.97
			// gives "29.97" even where the user culture writes "29,97".
			System.Globalization.NumberFormatInfo numberFormat = (System.Globalization.NumberFormatInfo)culture.GetFormat(typeof(System.Globalization.NumberFormatInfo));
			return System.Convert.ToString(fps, numberFormat);
		}

		/// <summary>
		/// Take an inputed value and create a two-digit string.  All non-digits
		/// are returned as "0".
		/// </summary>
		/// <param name="value">The value for the string.</param>
		/// <returns>The string.</returns>
		public static string TwoDigits(int value)
		{
			// Only values from 0 to 99 keep their own digits, so 7 gives "07". Any position
			// outside '0' to '9' becomes '0': 123 gives "03" because 123 / 10 is 12, and -5 gives
			// "00".
			char[] pair = new char[2];
			pair[0] = (char)((value / 10) + 48);
			if(!Char.IsDigit(pair[0]))
			{
				pair[0] = '0';
			}
			pair[1] = (char)((value % 10) + 48);
			if(!Char.IsDigit(pair[1]))
			{
				pair[1] = '0';
			}
			return new String(pair);
		}

		// Extract directory from the path
		public static String extractDirectory(String infile)
		{
			// A backslash takes precedence, and the forward slash is used only when no backslash
			// exists. With no separator the whole string is returned.
			int lastBackSlash = infile.LastIndexOf('\\');
			if(lastBackSlash < 0)
				lastBackSlash = infile.LastIndexOf('/');
			String directory = infile;
			if(lastBackSlash >= 0)
			{
				directory = infile.Substring(0, lastBackSlash);
			}
			return directory;
		}

		// Extract filename from the path
		public static String extractFilename(String infile)
		{
			int lastBackSlash = infile.LastIndexOf('\\');
			if(lastBackSlash < 0)
				lastBackSlash = infile.LastIndexOf("/");
			String outfile = infile;
			if(lastBackSlash >= 0)
			{
				outfile = infile.Substring(lastBackSlash + 1);
			}

			// Next remove the extension
			lastBackSlash = outfile.LastIndexOf('.');
			// This throws when there is no dot or the name starts with its last dot. For example,
			// "a.mts" gives "a" but ".mts" throws.
			if(lastBackSlash > 0)
			{
				outfile = outfile.Substring(0, lastBackSlash);
			}
			else
			{
				throw new Exception("Invalid File");
			}
			return outfile;
		}

		public static Boolean isOutputDirectorySet()
		{
			Boolean isOk = false;

			// Defensive programming, as we should have already verified output dir.
			if(Voltaic.UI.Properties.Settings.Default.outputDirectoryType == (int)OutputDirectoryType.PROMPT_USER)
			{
				System.Windows.Forms.FolderBrowserDialog fileDialog = new System.Windows.Forms.FolderBrowserDialog();
				fileDialog.RootFolder = Environment.SpecialFolder.MyComputer;
				fileDialog.Description = "Select Output Folder";
				System.Windows.Forms.DialogResult result = fileDialog.ShowDialog();
				if(result == System.Windows.Forms.DialogResult.OK)
				{
					UI.Properties.Settings.Default.outputDirectoryLocation = fileDialog.SelectedPath;
					isOk = true;
				}
				else
				{
					// If they have not selected an output dir and don't wanna, return false
					isOk = (UI.Properties.Settings.Default.outputDirectoryLocation != null);
				}
			}

			return isOk;
		}

		public static Boolean isValidFile(String filename)
		{
			Boolean isValid = true;

			// CHECK DEMONSTRATION LIMIT
			if(!Registration.getInstance().isRegistered())
			{
				// FileInfo.Length throws if the file does not exist. The limit applies only to
				// unregistered copies with DEMO_CHECK_FILESIZE on: 52428800 is 50 × 1048576, which
				// is 50 MB.
				System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);

				if(VoltaicConstants.DEMO_CHECK_FILESIZE && fileInfo.Length > 52428800L)
				{
					isValid = false;
				}
			}

			return isValid;
		}

		// Converts the number of bytes into M, k, and GB, or just bytes
		public static String toFileSize(long bytes)
		{
			double size;
			String suffix;

			// Use binary kb (realistically it is right now)
			if(bytes < lnMEGA)
			{
				size = (bytes / 1024.0);
				suffix = "kb";
			}
			else if(bytes < lnGIGA)
			{
				size = (bytes / 1048576.0);
				suffix = "MB";
			}
			else if(bytes < lnTERA)
			{
				size = (bytes / 1073741824.0);
				suffix = "GB";
			}
			else
			{
				size = (bytes / 1099511627776.0);
				suffix = "TB";
			}

			// The format "0.##" keeps at most two decimals and drops trailing zeros. For example,
			// 1572864 bytes gives "1.5MB" and 5368709120 gives "5GB".
			return String.Format("{0:0.##}", size) + suffix;
		}

		// Transforms an audio / video codec type string into its human-readable format.
		public static String extractCodeType(String codecType)
		{
			// Lose the CODEC_ prefix if it exists.
			if(codecType != null && codecType.StartsWith("CODEC_"))
			{
				codecType = codecType.Remove(0, 9);
			}

			return codecType;
		}

		public bool updateCheck()
		{
			try
			{
				SparkleReader sr = SparkleReader.getInstance();
				String myBuild = sr.build();

				// Parse throws on a non-numeric build string. That failure and any reader failure
				// fall into the catch, which shows a message and reports no update.
				int build = Int32.Parse(myBuild);
				int buildOld = Voltaic.UI.Properties.Settings.Default.VoltaicHD_build;
				int skipbuild = Voltaic.UI.Properties.Settings.Default.skipversion;

				// A build the user chose to skip reports no update, even when it is newer than the
				// installed build.
				if(build == skipbuild)
				{
					/* update available but skipping */
					return false;
				}

				bool updateAvailable = (build > buildOld);
				return updateAvailable;
			}
			catch(Exception)
			{
				System.Windows.Forms.MessageBox.Show("Unable to check for updates. Please check internet connection or contact support if the problem continues.");
				return false;
			}

		}

		public static bool isWriteable(String directory)
		{
			bool success = true;

			try
			{
				// Any failure to create, write or delete the probe file counts as not writeable.
				String filePath = directory + "\\testfile.bak";
				byte[] tempBytes = new byte[1];
				System.IO.FileStream sampleFile = System.IO.File.Open(filePath, System.IO.FileMode.Create);
				sampleFile.Write(tempBytes, 0, tempBytes.Length);
				sampleFile.Close();

				if(System.IO.File.Exists(filePath))
				{
					System.IO.File.Delete(filePath);
				}
			}
			catch(Exception)
			{
				// Failed.
				success = false;
			}
			return success;
		}

		/// <summary>
		/// Sees if a file already exists in the conversion queue.
		/// </summary>
		/// <param name="filename">Name of the file.</param>
		/// <param name="fileConversionList">The queue list.</param>
		/// <returns>If it exists:  true |  Otherwise:  false</returns>
		public static bool fileExists(String filename, System.Windows.Forms.DataGridView fileConversionList)
		{
			bool retVal = false;

			// The path in column 1 is compared with case-sensitive ordinal equality, and null
			// cells never match.
			for(int i = 0; i < fileConversionList.RowCount; i++)
			{
				String rowFile = (String)fileConversionList.Rows[i].Cells[VoltaicConstants.COL_FILENAME].Value;
				if(rowFile != null && filename != null && rowFile.Equals(filename))
				{
					retVal = true;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Gets if WMP v11 is installed.
		/// </summary>
		/// <returns>If installed:  true | Otherwise:  false</returns>
		public static bool IsWMPv11Installed()
		{
			bool retVal = false;

			Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;

			try
			{
				// Keys are opened one level at a time, so a missing level gives null instead of an
				// exception.
				key = key.OpenSubKey("SOFTWARE", false);

				// The Registry.SOFTWARE key SHOULD always exist... just in case.
				if(key != null)
				{
					key = key.OpenSubKey("Microsoft", false);
				}
				if(key != null)
				{
					key = key.OpenSubKey("Windows", false);
				}
				if(key != null)
				{
					key = key.OpenSubKey("CurrentVersion", false);
				}
				if(key != null)
				{
					key = key.OpenSubKey("Uninstall", false);
				}
				if(key != null)
				{
					key = key.OpenSubKey("Windows Media Player", false);
				}

				if(key != null)
				{
					// A missing DisplayName value makes GetValue return null and ToString throw,
					// and the catch then returns false.
					String friendlyName = key.GetValue("DisplayName").ToString();

					// Only a display name containing "11" counts.
					if(friendlyName != null && friendlyName.Contains("11"))
					{
						retVal = true;
					}

					key.Close();
				}
			}
			catch(Exception)
			{
				if(key != null)
				{
					key.Close();
				}
			}

			return retVal;
		}
	}
}
