/*
 * Appends text to a single error file named after the app base name and can also report exceptions
 * to crash tracking. Every Message overload funnels into the three-argument form. That form opens
 * the file, writes to it and closes it under a static lock, so writers in the same process do not
 * interleave. Write failures are swallowed. Info writes only when m_bLogInfoMessages is set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;

namespace Galvira.AppBase
{

	// Simple app logging facilities
	// -- a single app logging object is made available by App object

	internal class AppLogging
	{
		/// <summary>
		/// Static, so all AppLogging instances serialize on the same lock.
		/// </summary>
		private static readonly Object _locker = new Object();
		private String	m_sFileName;

		private bool	m_bLogInfoMessages;

		public AppLogging(String sDirectoryPath, string sAppBaseName)
		{
			// A null directory is treated as empty, so the file name is relative; for example,
			// base name "MyApp" gives "MyAppError.txt".
			if (sDirectoryPath == null)
			{
				sDirectoryPath = "";
			}

			if (sDirectoryPath != "" && !Directory.Exists(sDirectoryPath))
			{
				Directory.CreateDirectory(sDirectoryPath);
			}

			m_sFileName = Path.Combine(sDirectoryPath, sAppBaseName + "Error.txt");
		}

		public string FileName
		{
			get
			{
				return m_sFileName;
			}
		}

		/// <summary>
		/// The text always goes to the file. With bLogAsCrash, the exception is also sent to
		/// Crashes.TrackError with the method name and the stack at this call, which is not the
		/// exception's own stack.
		/// </summary>
		public void	Exception(Exception x, String sMethodName, bool bLogAsCrash = true)
		{
			Message(String.Format("Exception in {0}:\n{1}", sMethodName, x.ToString()));

			if (bLogAsCrash)
			{
				String sStackTrace = "";
				System.Diagnostics.StackTrace aTrace = new System.Diagnostics.StackTrace();
				sStackTrace = " " + aTrace.ToString();

				Dictionary<string, string> properties = new Dictionary<string, string>()
				{
					{"Method", sMethodName},
					{"StackTrace", sStackTrace},
				};
					
				Crashes.TrackError(x, properties);
			}
		}

		public void	Log(String sMessage)
		{
		}
		public void	Info(String sMessage)
		{
			if (m_bLogInfoMessages)
			{
				Message(sMessage);
			}
		}

		public void	Message(String sMessage)
		{
			Message(sMessage, true);
		}
		public void	Message(String sMessage, bool bAddTimestamp)
		{
			Message(sMessage, bAddTimestamp, true);
		}
		public void	Message(String sMessage, bool bAddTimestamp, bool bAddNewLine)
		{
			lock (_locker)
			{
				try
				{
					StreamWriter  aWriter = File.AppendText(m_sFileName);

					string sData = "";
					if (bAddTimestamp)
					{
						// Prefix is Environment.TickCount in milliseconds, then the local time,
						// for example "123456 -- <local time> text".
						sData = Environment.TickCount + " -- " + DateTime.Now + " " + sMessage;
					}
					else
					{
						sData = sMessage;
					}

					if (bAddNewLine)
					{
						aWriter.WriteLine(sData);
					}
					else
					{
						aWriter.Write(sData);
					}

					aWriter.Close();
				}
				catch (Exception)
				{
				}
			}
		}
	}

}
