/*
 * Appends batched log entries to a daily text file in a configured directory and deletes files
 * older than a retention period. Once the file reaches a size limit, it is renamed to a numbered
 * name. OnConfigurationChanged fixes the directory and base name. WriteMessagesAsync formats the
 * whole batch, calls Rollover, and appends the text in one write, while DynamicRetry repeats a
 * failing rename or append with growing delays. File names embed the current date, so each day
 * starts a new file.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.FileLogger
{
	[ProviderAlias("File")]
	public class PlatformFileLoggerProvider : PlatformBatchLoggerProvider<PlatformFileLoggerOptions>
	{
		public PlatformFileLoggerProvider(IConfigurationSection configuration) : base(configuration)
		{
		}

		protected override string SectionName
		{
			get { return "File"; }
		}

		internal override PlatformBatchLogger<PlatformFileLoggerOptions> CreateLoggerImplementation(string categoryName)
		{
			return new PlatformFileLogger(this, categoryName);
		}

		protected override void OnConfigurationChanged()
		{
			base.OnConfigurationChanged();

			_Path = ProviderOptions.Path ?? LoggingOptions.Path ?? _Current;
			_Name = ProviderOptions.Filename ?? "Logging";

			try
			{
				if (!string.IsNullOrEmpty(_Path) && !Directory.Exists(_Path))
				{
					Directory.CreateDirectory(_Path);
				}
			}
			catch (Exception e)
			{
				SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to create directory {1}: {2}", SectionName, _Path, e.Message);
			}
		}
		
		/// <summary>
		/// Runs the action until it succeeds, waiting 10, 20, 40 ms and so on between tries. After
		/// the 5120 ms wait the next delay would exceed 10 s, so ten failed tries end in a
		/// TimeoutException that wraps the last error. Cancellation during a wait throws instead.
		/// </summary>
		private async Task DynamicRetry(Func<Task> action, CancellationToken cancellationToken)
		{
			int delay = 10;
			Exception ex;

			while (true)
			{
				try
				{
					await action();
					return;
				}
				catch (Exception e)
				{
					ex = e;
				}

				await Task.Delay(delay, cancellationToken);

				delay += delay;
				if (delay > 10 * 1000)
				{
					break;
				}
			}

			throw new TimeoutException("Too many failed tries", ex);
		}

		private string GetFilename(int? index = null)
		{
			if (index.HasValue)
			{
				// Index 0 gives suffix 0001, so numbered files run from 0001 to 9999 beside the
				// plain daily file.
				return string.Format("{0}_{1:yyyy-MM-dd}_{2:0000}.log", _Name, DateTime.Now, (index.Value + 1));
			}
			return string.Format("{0}_{1:yyyy-MM-dd}.log", _Name, DateTime.Now);
		}

		private string GetFilepath(int? index = null)
		{
			return Path.Combine(_Path, GetFilename(index));
		}

		private async Task Rollover(CancellationToken cancellationToken)
		{
			// The default limit is 10 MiB (10,485,760 bytes). A file at or above the limit is
			// renamed to the first unused numbered name, and if all 9999 names are taken, it is
			// left as it is.
			int filelimit = ProviderOptions.FileSizeLimit ?? 10 * 1024 * 1024;

			string fullname = GetFilepath();
			if (!File.Exists(fullname))
			{
				return;
			}

			// Any failure here, including cancellation or an exhausted retry, is ignored, so the
			// batch still appends to the current file.
			try
			{
				FileInfo fileinfo = new FileInfo(fullname);
				if (fileinfo.Length < filelimit)
				{
					return;
				}

				for (int i = 0; i < 9999; i++)
				{
					cancellationToken.ThrowIfCancellationRequested();

					string bakfullname = GetFilepath(i);
					if (!File.Exists(bakfullname))
					{
						await DynamicRetry(() =>
						{
							File.Move(fullname, bakfullname);

							return Task.CompletedTask;
						}, cancellationToken);
						return;
					}
				}
			}
			catch
			{
			}
		}

		protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
		{
			string filename = string.Format("{0}_{1:yyyy-MM-dd}.log", _Name, DateTime.Now);
			string fullname = Path.Combine(_Path, filename);

			try
			{
				await Rollover(cancellationToken);

				string text;
				string exceptionMessage;

                System.Text.StringBuilder messageText = new System.Text.StringBuilder();
				foreach (PlatformBatchLoggerMessage message in messages)
				{
					// Returning here discards the whole batch, because nothing is written until
					// the loop ends.
					if (cancellationToken.IsCancellationRequested)
					{
						return;
					}

					// Line breaks of any style become CRLF followed by five spaces, and leading or
					// trailing breaks are trimmed. For example, "a\rb" becomes "a", CRLF, five
					// spaces, "b".
					text = message.Message.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n     ").Trim('\r', '\n');
                    messageText.AppendLine(string.Format("{0} {1:HH:mm:ss.fffff} {2} {3} {4}", GetLogLevelString(message.LogLevel), message.Timestamp, message.Category, message.EventId.Id, message.EventId.Name));
					messageText.AppendLine(string.Format("     {0}", text));
					if (message.Exception != null)
					{
						exceptionMessage = message.Exception.ToString().Replace(Environment.NewLine, "\r\n     ");
						messageText.AppendLine(string.Format("     {0}", exceptionMessage));
					}
				}

				// The batch goes out in a single append, so entries from one flush stay together.
				await DynamicRetry(() =>
				{
					File.AppendAllText(GetFilepath(), messageText.ToString());
				
					return Task.CompletedTask;
				}, cancellationToken);
			}
			catch (Exception e)
			{
				SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to write messages to {1}: {2}", SectionName, fullname, e.Message);
			}
		}

		protected override Task CleanupLoggingAsync(int retention)
		{
			// Builds the file name for the day that lies retention days back. Every .log file in
			// the directory whose name sorts before it, ignoring case, is deleted. A file carrying
			// exactly that day's plain name compares equal and is kept.
			string filename = string.Format("{0}_{1:yyyy-MM-dd}.log", _Name, DateTime.Now - TimeSpan.FromDays(retention));

			IEnumerable<string> files = Directory.GetFiles(_Path, "*.log").Where((f) =>
			{
				return string.Compare(Path.GetFileName(f), filename, true) < 0;
			});
			foreach (string fullname in files)
			{
				try
				{
					File.Delete(fullname);
				}
				catch (Exception e)
				{
					SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to delete file {1}: {2}", SectionName, fullname, e.Message);
				}
			}

			return Task.CompletedTask;
		}

		// Captured once, before the base constructor reads the options, so a path is still
		// available when neither provider nor logging options set one.
		private string _Current = Directory.GetCurrentDirectory();
		private string _Path;
		private string _Name;
	}
}
