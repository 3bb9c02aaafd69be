/*
 * Appends timestamped lines to a text file at a fixed path. Each Append opens, writes and closes
 * the file, creating it if it is absent. The exception helpers write a header line and then
 * further entries, each with its own timestamp.
 */
namespace ElbeDor.Integration {
	using System;
	using System.IO;

	public class LogFile {
		private readonly string _filepath;

		public LogFile(string filepath) {
			_filepath = filepath;
		}

		public string FilePath {
			get {
				return _filepath;
			}
		}

		public void Append(string text) {
			File.AppendAllText(FilePath, BuildText(text));
		}

		public void AppendException(Exception e, string message = null) {
			message = message ?? string.Empty;
			if (message.Length > 0) {
				message = " " + message;
			}
			var text = string.Format("EXCEPTION{1}: {0}", e.Message, message);
			Append(text);
			Append(e.ToString());
			Append(e.StackTrace);
		}

		public void AppendException(Exception e, string message, string exceptionDetail) {
			// Here a null message falls back to the exception's own message, while the overload
			// above turns it into an empty string.
			message = message ?? e.Message;
			if (message.Length > 0) {
				message = " " + message;
			}
			var text = string.Format("EXCEPTION{0}: {1}", message, exceptionDetail);
			Append(text);
			Append(e.StackTrace);
		}

		private string BuildText(string text) {
			var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			return string.Format("{0} {1}{2}", now, text, Environment.NewLine);
		}
	}
}
