/*
 * Writes batched log entries as rows in a SQL Server table and deletes rows older than a retention
 * period. OnConfigurationChanged resolves the connection string, insert and delete statements and
 * server name, replacing empty values with defaults, and it discards any open connection.
 * WriteMessagesAsync and CleanupLoggingAsync then lazily open one shared connection and reuse it
 * across calls. Failures are reported through SimpleFileLogger instead of being thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Logging.DatabaseLogger
{
	[ProviderAlias("Database")]
	public class PlatformDatabaseLoggerProvider : PlatformBatchLoggerProvider<PlatformDatabaseLoggerOptions>
	{
		public PlatformDatabaseLoggerProvider(IConfigurationSection configuration) : base(configuration)
		{
			// The process id is read once and sent as text with every row.
			_ProcessId = Process.GetCurrentProcess().Id.ToString();
		}

		protected override string SectionName
		{
			get { return "Database"; }
		}

		internal override PlatformBatchLogger<PlatformDatabaseLoggerOptions> CreateLoggerImplementation(string categoryName)
		{
			return new PlatformDatabaseLogger(this, categoryName);
		}

		protected override void OnConfigurationChanged()
		{
			base.OnConfigurationChanged();

			try
			{
				_SqlConnectionString = ProviderOptions.ConnectionString;
				if (string.IsNullOrEmpty(_SqlConnectionString))
				{
					_SqlConnectionString = "Data Source=.;Initial Catalog=Logging;Integrated Security=true";
				}

				// Custom insert and delete statements must use the parameter names that
				// WriteMessagesAsync and CleanupLoggingAsync bind, such as @date and @message.
				_SqlInsertCommand = ProviderOptions.InsertCommand;
				if (string.IsNullOrEmpty(_SqlInsertCommand))
				{
					_SqlInsertCommand = "INSERT INTO Loggings( [ServerName], [LoggingDate], [ProcessId], [ThreadId], [Category], [Level], [EventId], [EventName], [Message], [Exception] ) VALUES( @servername, @date, @processid, @threadid, @category, @level, @eventid, @eventname, @message, @exception )";
				}

				_SqlDeleteCommand = ProviderOptions.DeleteCommand;
				if (string.IsNullOrEmpty(_SqlDeleteCommand))
				{
					_SqlDeleteCommand = "DELETE FROM Loggings WHERE [LoggingDate] < @date;";
				}

				if (string.IsNullOrEmpty(ProviderOptions.ServerName))
				{
					_ServerName = Environment.MachineName;
				}
				else
				{
					_ServerName = ProviderOptions.ServerName;
				}
				// Closed and dropped so the next write opens a connection with the new settings.
				_SqlConnection?.Dispose();
				_SqlConnection = null;
			}
			catch (Exception e)
			{
				SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to read setting: {1}", SectionName, e.Message);
			}
		}

		protected override async Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
		{
			try
			{
				// Without a connection string, the batch is dropped silently.
				if (string.IsNullOrEmpty(_SqlConnectionString))
				{
					return;
				}

				if (_SqlConnection == null)
				{
					_SqlConnection = new SqlConnection(_SqlConnectionString);
				}
				// A connection that is not open is opened here. The first batch after a
				// configuration change therefore connects with the new settings.
				if (_SqlConnection.State != ConnectionState.Open)
				{
					await _SqlConnection.OpenAsync();
				}

				// Each entry is inserted with its own command. If one insert fails, the catch ends
				// the batch, and rows inserted before it remain.
				foreach (PlatformBatchLoggerMessage message in messages)
				{
					using (SqlCommand command = _SqlConnection.CreateCommand())
					{
						command.CommandTimeout = 240;
						command.CommandType = CommandType.Text;
						command.CommandText = _SqlInsertCommand;
						command.Parameters.Add(new SqlParameter("@servername", _ServerName));
						command.Parameters.Add(new SqlParameter("@date", message.Timestamp));
						command.Parameters.Add(new SqlParameter("@processid", _ProcessId));
						command.Parameters.Add(new SqlParameter("@threadid", message.ThreadId));
						
						command.Parameters.Add(new SqlParameter("@category", message.Category));
						command.Parameters.Add(new SqlParameter("@level", (int)message.LogLevel));
						command.Parameters.Add(new SqlParameter("@eventid", message.EventId.Id));
						// Null event names and exceptions are sent as DBNull.Value so the column
						// gets SQL NULL. A parameter whose value is null would not be sent at all.
						command.Parameters.Add(new SqlParameter("@eventname", (object)message.EventId.Name ?? DBNull.Value));
						
						command.Parameters.Add(new SqlParameter("@message", message.Message));
						command.Parameters.Add(new SqlParameter("@exception", (object)message.Exception?.ToString() ?? DBNull.Value));

						await command.ExecuteNonQueryAsync();
					}
				}
			}
			catch (Exception e)
			{
				SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to write messages: {1}", SectionName, e.Message);
			}
		}

		protected override async Task CleanupLoggingAsync(int retention)
		{
			try
			{
				if (string.IsNullOrEmpty(_SqlConnectionString))
				{
					return;
				}

				if (_SqlConnection == null)
				{
					_SqlConnection = new SqlConnection(_SqlConnectionString);
				}
				if (_SqlConnection.State != ConnectionState.Open)
				{
					await _SqlConnection.OpenAsync();
				}

				using (SqlCommand command = _SqlConnection.CreateCommand())
				{
					command.CommandTimeout = 240;
					command.CommandType = CommandType.Text;
					command.CommandText = _SqlDeleteCommand;
					// Rows dated before now minus the retention in days are deleted, so with
					// retention 30 everything older than 30 days goes.
					command.Parameters.Add(new SqlParameter("@date", DateTime.Now - TimeSpan.FromDays(retention)));

					command.ExecuteNonQuery();
				}
			}
			catch (Exception e)
			{
				SimpleFileLogger.WriteLine(Configuration, "{0} Logger Failed to delete messages: {1}", SectionName, e.Message);
			}
		}

		private string _ProcessId;
		private string _ServerName;
		private string _SqlInsertCommand;
		private string _SqlDeleteCommand;
		private string _SqlConnectionString;
		/// <summary>
		/// Shared by writes and cleanup, and recreated only after OnConfigurationChanged disposes
		/// and clears it.
		/// </summary>
		private SqlConnection _SqlConnection;
	}
}
