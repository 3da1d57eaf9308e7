/*
 * Renders each batched log entry to the console as a colored level tag, then the timestamp and the
 * first line of the message. It can add a grayed event and category line, and it indents any
 * exception text beneath the entry. WriteMessagesAsync does the formatting,
 * GetLogLevelConsoleColors picks the tag colors, and Write and WriteLine apply a color pair around
 * a single write. Console colors are process-wide, so a colored write resets them once it is done.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.ConsoleLogger
{
	[ProviderAlias("Console")]
	public class PlatformConsoleLoggerProvider : PlatformBatchLoggerProvider<PlatformConsoleLoggerOptions>
	{
		public PlatformConsoleLoggerProvider(IConfigurationSection configuration) : base(configuration)
		{
		}

		protected override string SectionName
		{
			get { return "Console"; }
		}

		internal override PlatformBatchLogger<PlatformConsoleLoggerOptions> CreateLoggerImplementation(string categoryName)
		{
			return new PlatformConsoleLogger(this, categoryName);
		}

		protected override Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken token)
		{
			// Category lines are shown unless the option is explicitly set to false.
			bool showcategory = ProviderOptions.ShowCategoryInformation ?? true;

			foreach (PlatformBatchLoggerMessage message in messages)
			{
				// Cancellation stops between entries, and entries already written stay on screen.
				if (token.IsCancellationRequested)
				{
					return Task.CompletedTask;
				}

                // Index of the first CR or LF, or -1 when the message has none or is null. Only
                // the text before it is printed, so "a\nb" shows as "a".
                int firstLineLength = message.Message?.IndexOfAny(new char[] { '\r', '\n' }) ?? -1; 
				string logLevelString = GetLogLevelString(message.LogLevel);
				ConsoleColors logLevelColors = GetLogLevelConsoleColors(message.LogLevel);

				string messageLine = string.Format(": {0:HH:mm:ss.fffff} {1}", message.Timestamp, (firstLineLength == -1 ? message.Message : message.Message.Substring(0, firstLineLength)));
				// The event id is zero-padded to five digits, so id 42 prints as 00042.
				string categoryLine = string.Format("      {0:00000} [{1}] {2}", message.EventId.Id, message.EventId.Name, message.Category);
				Write(logLevelString, logLevelColors);
				WriteLine(messageLine);
				if (showcategory)
				{
					WriteLine(categoryLine, GrayedConsoleColors);
				}
				if (message.Exception != null)
				{
					// Each exception line is indented six spaces so it lines up under the category
					// line.
					WriteLine("      " + message.Exception.ToString().Replace(Environment.NewLine, Environment.NewLine + "      "), GrayedConsoleColors);
				}
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Colors are applied only when given, and the reset runs only if one was set. Uncolored
		/// writes therefore leave the console's current colors untouched.
		/// </summary>
		private static void Write(string text, ConsoleColors colors = null)
		{
			if (colors != null)
			{
				if (colors.Foreground.HasValue)
				{
					Console.ForegroundColor = colors.Foreground.Value;
				}
			}

			if (colors != null)
			{
				if (colors.Background.HasValue)
				{
					Console.BackgroundColor = colors.Background.Value;
				}
			}

			Console.Out.Write(text);

			if (colors != null)
			{
				if (colors.Foreground.HasValue || colors.Background.HasValue)
				{
					Console.ResetColor();
				}
			}
		}

		private static void WriteLine(string text, ConsoleColors colors = null)
		{
			if (colors != null)
			{
				if (colors.Foreground.HasValue)
				{
					Console.ForegroundColor = colors.Foreground.Value;
				}
			}

			if (colors != null)
			{
				if (colors.Background.HasValue)
				{
					Console.BackgroundColor = colors.Background.Value;
				}
			}

			Console.Out.WriteLine(text);
			
			if (colors != null)
			{
				if (colors.Foreground.HasValue || colors.Background.HasValue)
				{
					Console.ResetColor();
				}
			}
		}

		/// <summary>
		/// Levels other than the six listed, such as None, get null, so the level tag is written
		/// without colors.
		/// </summary>
		private static ConsoleColors GetLogLevelConsoleColors(LogLevel logLevel)
		{
			switch (logLevel)
			{
				case LogLevel.Critical:
					return new ConsoleColors(ConsoleColor.White, ConsoleColor.Red);
				case LogLevel.Error:
					return new ConsoleColors(ConsoleColor.Black, ConsoleColor.Red);
				case LogLevel.Warning:
					return new ConsoleColors(ConsoleColor.Yellow, ConsoleColor.Black);
				case LogLevel.Information:
					return new ConsoleColors(ConsoleColor.DarkGreen, ConsoleColor.Black);
				case LogLevel.Debug:
					return new ConsoleColors(ConsoleColor.Gray, ConsoleColor.Black);
				case LogLevel.Trace:
					return new ConsoleColors(ConsoleColor.Gray, ConsoleColor.Black);
				default:
					return null;
			}
		}

		private static readonly ConsoleColors GrayedConsoleColors = new ConsoleColors
		(
			ConsoleColor.DarkGray,
			ConsoleColor.Black
		);
	}
}
