using System;

namespace Platform.Logging.ConsoleLogger
{
	/// <summary>
	/// Either colour may be null, meaning leave that console colour unchanged.
	/// </summary>
	internal class ConsoleColors
	{
		public ConsoleColors(ConsoleColor? foreground, ConsoleColor? background)
		{
			this.Foreground = foreground;
			this.Background = background;
		}

		/// <summary>
		/// Gets foreground color of text.
		/// </summary>
		public ConsoleColor? Foreground { get; }

		/// <summary>
		/// Gets background color of text.
		/// </summary>
		public ConsoleColor? Background { get; }
	}
}
