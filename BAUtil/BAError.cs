using System;
using System.Runtime.Serialization;

namespace BAUtil
{
	/// <summary> The one and only class for exceptions in Breeze Axis Manager </summary>
	[Serializable]
	public sealed class BAError : System.Exception
	{
		public BAError(string sErr, Exception innerException, bool bWriteToLog)
			:base(sErr, innerException)
		{
			// A BAError inner exception is rethrown as is rather than wrapped, so a BAError never
			// nests another BAError; the outer object is discarded.
			if (innerException is BAError)
			{
				if (bWriteToLog)
					((BAError)innerException).LogError(false);
				throw innerException;
			}

			if (bWriteToLog)
				LogError(false);
		}

		public BAError(string sErr, Exception innerException)
			:this(sErr, innerException, false)
		{
		}

		/// <summary> Exception with custom message and without inner exception </summary>
		public BAError(string sErr)
			:this(sErr, null, false)
		{
		}

		// Constructor needed for serialization when exception propagates from a remoting server to the client.
		protected BAError(SerializationInfo info, StreamingContext context)
			:base(info, context)
		{
		}

        #region Error logging

		//Writes exception to the log file
		public void LogError(bool bShortLog)
		{
			// Guards against writing the same exception twice when it is logged again while
			// propagating.
			if (!m_bLogged) //check whether this exception has already been loged
			{
				string sMessage = bShortLog ? Message : ("Exception occured:\n" + excToString(this));
				Logger.LogError(sMessage);
				m_bLogged = true;
			}
		}

		/// <summary> Together with the corresponding constructor, it wraps any exception into a BAError
		/// that contains a predefined detailed message and logs the very same BAError  </summary>
		public static void LogError(Exception x, string sDefaultMsg)
		{
			try
			{
				// The constructor logs and may throw the inner BAError itself; the catch swallows
				// that throw so logging never raises.
				new BAError(sDefaultMsg, x, true);
			}
			catch {}
		}

		public static void LogError (Exception x) {LogError(x, "An unpredicted error has occured");}
		#endregion

		#region Helper functions
		//Returns a string composition of all the messages in the inner exceptions
		static string excToString(Exception x)
		{
			// Recurses through the inner chain; a null exception yields an empty string.
			return x != null ? ( 
                "\tmessage: " 
                + x.Message + "\n\tStack trace:\n"
                + x.StackTrace + "\n"
                + (x.InnerException == null ? "" : ("Inner exception:\n" + excToString(x.InnerException)))
                ) : "";
		}
		#endregion

		bool m_bLogged = false;
	}
}
