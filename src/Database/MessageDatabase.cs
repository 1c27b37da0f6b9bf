/*
 * Stores chat messages and per-conversation seen flags in a local SQLite file, and loads them back
 * as chat model objects. The public save, load and mark methods turn their arguments into string
 * parameters and hand fixed SQL to Execute. Execute opens a fresh connection and transaction for
 * each call and returns the requested columns as a DatabaseResults. Direct, self and group
 * messages live in separate tables keyed by their formatted timestamp, while ConversationSeen
 * keeps a seen value per conversation name. Failures are logged and swallowed, so callers get
 * empty or partial results instead of exceptions.
 */
using Korero.Chat;

using Microsoft.Data.Sqlite;

using Serilog;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Korero.Database
{
	public class MessageDatabase : IDisposable
	{
		/// <summary>
		/// Each message table uses the formatted time as its primary key. A second message with the
		/// identical timestamp string in the same table fails to insert, and that failure is only
		/// logged.
		/// </summary>
		const string CreateSelfMessageTableSql =
		@"CREATE TABLE IF NOT EXISTS ""SelfMessage"" ( ""FirstName"" TEXT NOT NULL, ""LastName"" TEXT NOT NULL, ""Message"" TEXT NOT NULL, ""Time"" Text NOT NULL, PRIMARY KEY (""Time""))";

		const string CreateMessageTableSql =
		@"CREATE TABLE IF NOT EXISTS ""Message"" ( ""FirstName"" TEXT NOT NULL, ""LastName"" TEXT NOT NULL, ""Message"" TEXT NOT NULL, ""Time"" Text NOT NULL, PRIMARY KEY (""Time""))";

		const string CreateMessageGroupTableSql =
		@"CREATE TABLE IF NOT EXISTS ""MessageGroup"" ( ""FirstName"" TEXT NOT NULL, ""LastName"" TEXT NOT NULL, ""Group"" TEXT NOT NULL, ""Message"" TEXT NOT NULL, ""Time"" Text NOT NULL, PRIMARY KEY (""Time""))";

		const string SaveMessageSql =
		@"INSERT INTO ""Message"" ( ""FirstName"", ""LastName"", ""Message"", ""Time"" ) VALUES ( @firstName, @lastName, @message, @time )";

		const string SaveSelfMessageSql =
		@"INSERT INTO ""SelfMessage"" ( ""FirstName"", ""LastName"", ""Message"", ""Time"" ) VALUES ( @firstName, @lastName, @message, @time )";

		const string SaveMessageGroupSql =
		@"INSERT INTO ""MessageGroup"" ( ""FirstName"", ""LastName"", ""Message"", ""Group"", ""Time"" ) VALUES ( @firstName, @lastName, @message, @group, @time )";

		/// <summary>
		/// Rows come newest first so that LIMIT keeps the latest ones. Sorting this text column is
		/// chronological because the stored time format is fixed-width and zero-padded.
		/// </summary>
		const string LoadMessagesSql =
		@"SELECT ""FirstName"", ""LastName"", ""Message"", ""Time"" FROM ""Message"" WHERE FirstName = @firstName AND LastName = @lastName ORDER BY ""Time"" DESC LIMIT @limit";

		const string LoadSelfMessagesSql =
		@"SELECT ""FirstName"", ""LastName"", ""Message"", ""Time"" FROM ""SelfMessage"" WHERE FirstName = @firstName AND LastName = @lastName ORDER BY ""Time"" DESC LIMIT @limit";

		const string LoadMessagesGroupSql =
		@"SELECT ""FirstName"", ""LastName"", ""Message"", ""Time"", ""Group"" FROM ""MessageGroup"" WHERE ""Group"" = @group ORDER BY ""Time"" DESC LIMIT @limit";

		const string LoadConversationSql =
		@"SELECT DISTINCT ""FirstName"", ""LastName"" FROM ""Message""";

		const string LoadSelfConversationSql =
		@"SELECT DISTINCT ""FirstName"", ""LastName"" FROM ""SelfMessage""";

		const string LoadGroupConversationSql =
		@"SELECT DISTINCT ""Group"" FROM ""MessageGroup""";

		/// <summary>
		/// Seen is text holding "0" or "1", which the conversation loaders parse back to an int.
		/// Rows are written by MarkConversationSeen.
		/// </summary>
		const string CreateConversationSeenTableSql =
		@"CREATE TABLE IF NOT EXISTS ""ConversationSeen"" ( ""Name"" TEXT NOT NULL, ""Seen"" TEXT DEFAULT '0', PRIMARY KEY (""Name""))";

		const string LoadConversationSeenSql =
		@"SELECT ""Name"", ""Seen"" FROM ""ConversationSeen"" WHERE ""Name"" = @name";

		/// <summary>
		/// REPLACE overwrites any existing row with the same Name, so repeated marks keep one row
		/// per conversation.
		/// </summary>
		const string MarkConversationSeenSql =
		@"REPLACE INTO ""ConversationSeen"" ( ""Name"", ""Seen"" ) VALUES ( @name, @seen )";

		/// <summary>
		/// The database sits under the user's Personal special folder.
		/// </summary>
		static string DatabaseDirectory { get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Example Labs", "Korero"); }

		static string DatabaseFilePath { get => Path.Combine(DatabaseDirectory, "Korero.db"); }

		public MessageDatabase()
		{
			// SQLite can create the database file but not missing parent folders, so the directory
			// has to exist first.
			Directory.CreateDirectory(DatabaseDirectory);

			// IF NOT EXISTS lets these statements run on every construction without touching
			// existing tables or data.
			CreateTable(CreateSelfMessageTableSql);
			CreateTable(CreateMessageTableSql);
			CreateTable(CreateMessageGroupTableSql);
			CreateTable(CreateConversationSeenTableSql);
		}

		/// <summary>
		/// Nothing is released here, because each database call opens and disposes its own
		/// connection.
		/// </summary>
		public void Dispose()
		{

		}

		public async Task SaveSelfMessage(DatabaseMessage databaseMessage)
		{
			// The time is written in the same fixed format that the load methods pass to
			// TryParseExact. Rows that fail to parse are skipped, so changing one format without
			// the other makes stored messages disappear from loads.
			var parameters = new Dictionary<string, string>()
			{
				["firstName"] = databaseMessage.FirstName,
				["lastName"] = databaseMessage.LastName,
				["message"] = databaseMessage.Message,
				["time"] = databaseMessage.Time.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),
			};

			await Execute(SaveSelfMessageSql, parameters);
		}

		public async Task SaveMessage(DatabaseMessage databaseMessage)
		{
			var parameters = new Dictionary<string, string>()
			{
				["firstName"] = databaseMessage.FirstName,
				["lastName"] = databaseMessage.LastName,
				["message"] = databaseMessage.Message,
				["time"] = databaseMessage.Time.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),
			};

			await Execute(SaveMessageSql, parameters);
		}

		public async Task SaveGroupMessage(DatabaseMessageGroup databaseGroupMessage)
		{
			// The value order differs from the table definition, but the INSERT names its columns,
			// so each value still lands in the right column.
			var parameters = new Dictionary<string, string>()
			{
				["firstName"] = databaseGroupMessage.FirstName,
				["lastName"] = databaseGroupMessage.LastName,
				["message"] = databaseGroupMessage.Message,
				["group"] = databaseGroupMessage.Group,
				["time"] = databaseGroupMessage.Time.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ", CultureInfo.InvariantCulture),
			};

			await Execute(SaveMessageGroupSql, parameters);
		}

		public async Task<IEnumerable<ConversationAvatar>> LoadSelfConversations()
		{
			var queries = new List<string> { "FirstName", "LastName", };
			var results = new List<ConversationAvatar>();
			var result = await Execute(LoadSelfConversationSql, new Dictionary<string, string>(), queries);
			for (int i = 0; i < result.Count; ++i)
			{
				var firstName = result.Columns["FirstName"][i];
				var lastName = result.Columns["LastName"][i];
				// Self conversations are always reported with seen set to 1, and the
				// ConversationSeen table is not read for them.
				results.Add(new ConversationAvatar(firstName, lastName, 1));
			}

			return results;
		}

		public async Task<IEnumerable<ConversationAvatar>> LoadConversations()
		{
			var queries = new List<string> { "FirstName", "LastName", };
			var results = new List<ConversationAvatar>();
			var result = await Execute(LoadConversationSql, new Dictionary<string, string>(), queries);
			for (int i = 0; i < result.Count; ++i)
			{
				var firstName = result.Columns["FirstName"][i];
				var lastName = result.Columns["LastName"][i];

				// This issues one extra query per conversation, and the seen row is keyed by the
				// first and last name joined with a single space.
				var results_seen = await Execute(
					LoadConversationSeenSql,
					new Dictionary<string, string>
					{
						["name"] = firstName + " " + lastName,
					},
					new List<string> { "Name", "Seen", });
				var seen = 0;
				// Without a ConversationSeen row the reader returns nothing, so Columns stays
				// empty. The Count check then skips the "Seen" lookup, which would otherwise
				// throw, and seen stays 0. A stored value that is not an integer also ends up as
				// 0.
				if (results_seen.Columns.Count > 0 && !int.TryParse(results_seen.Columns["Seen"].FirstOrDefault(), out seen))
				{
					seen = 0;
				}

				results.Add(new ConversationAvatar(firstName, lastName, seen));
			}

			return results;
		}

		public async Task<IEnumerable<ConversationGroup>> LoadGroupConversations()
		{
			var queries = new List<string> { "Group", };
			var results = new List<ConversationGroup>();
			var result = await Execute(LoadGroupConversationSql, new Dictionary<string, string>(), queries);
			for (int i = 0; i < result.Count; ++i)
			{
				var group = result.Columns["Group"][i];

				var results_seen = await Execute(
					LoadConversationSeenSql,
					new Dictionary<string, string>
					{
						["name"] = group ?? "",
					},
					new List<string> { "Name", "Seen", });
				var seen = 0;
				if (results_seen.Columns.Count > 0 && !int.TryParse(results_seen.Columns["Seen"].FirstOrDefault(), out seen))
				{
					seen = 0;
				}

				results.Add(new ConversationGroup(group, seen));
			}

			return results;
		}

		public async Task<IEnumerable<DatabaseMessage>> LoadMessages(string firstName, string lastName, int limit)
		{
			var parameters = new Dictionary<string, string>
			{
				["firstName"] = firstName,
				["lastName"] = lastName,
				["limit"] = string.Format("{0}", limit),
			};

			var queries = new List<string> { "Message", "Time", };
			var messages = new List<DatabaseMessage>();
			var results = await Execute(LoadMessagesSql, parameters, queries);
			// Each column list holds one value per row in read order, so index i refers to the
			// same row in every column.
			for (int i = 0; i < results.Count; ++i)
			{
				var message = results.Columns["Message"][i];
				// Rows whose Time does not match the storage format are silently dropped.
				if (DateTime.TryParseExact(
					results.Columns["Time"][i],
					"yyyy-MM-ddTHH:mm:ss.ffffffZ",
					CultureInfo.InvariantCulture,
					DateTimeStyles.None,
					out DateTime parsedTime))
				{
					var databaseMessage = new DatabaseMessage(firstName, lastName, message, parsedTime);
					messages.Add(databaseMessage);
				}
			}
			// Reversing turns the newest-first query output into oldest-first order. For example,
			// with times t1<t2<t3 and limit 2, the query returns t3, t2 and the method returns t2,
			// t3.
			messages.Reverse();
			return messages;
		}

		public async Task<IEnumerable<DatabaseMessage>> LoadSelfMessages(string firstName, string lastName, int limit)
		{
			var parameters = new Dictionary<string, string>
			{
				["firstName"] = firstName,
				["lastName"] = lastName,
				["limit"] = string.Format("{0}", limit),
			};

			var queries = new List<string> { "Message", "Time", };
			var messages = new List<DatabaseMessage>();
			var results = await Execute(LoadSelfMessagesSql, parameters, queries);
			for (int i = 0; i < results.Count; ++i)
			{
				var message = results.Columns["Message"][i];
				if (DateTime.TryParseExact(
					results.Columns["Time"][i],
					"yyyy-MM-ddTHH:mm:ss.ffffffZ",
					CultureInfo.InvariantCulture,
					DateTimeStyles.None,
					out DateTime parsedTime))
				{
					var databaseMessage = new DatabaseMessage(firstName, lastName, message, parsedTime);
					messages.Add(databaseMessage);
				}
			}
			// This uses the same newest-N, oldest-first ordering as LoadMessages.
			messages.Reverse();
			return messages;
		}

		public async Task<IEnumerable<DatabaseMessageGroup>> LoadMessagesGroup(string group, int limit)
		{
			var parameters = new Dictionary<string, string>
			{
				["group"] = group,
				["limit"] = string.Format("{0}", limit),
			};

			var queries = new List<string> { "FirstName", "LastName", "Message", "Time", };
			var messages = new List<DatabaseMessageGroup>();
			var results = await Execute(LoadMessagesGroupSql, parameters, queries);
			for (int i = 0; i < results.Count; ++i)
			{
				var firstName = results.Columns["FirstName"][i];
				var lastName = results.Columns["LastName"][i];
				var message = results.Columns["Message"][i];
				if (DateTime.TryParseExact(
					results.Columns["Time"][i],
					"yyyy-MM-ddTHH:mm:ss.ffffffZ",
					CultureInfo.InvariantCulture,
					DateTimeStyles.None,
					out DateTime parsedTime))
				{
					// Group is taken from the argument rather than read back, since every selected
					// row matched it in the WHERE clause.
					var databaseMessage = new DatabaseMessageGroup(firstName, lastName, message, parsedTime) { Group = group };
					messages.Add(databaseMessage);
				}
			}
			messages.Reverse();
			return messages;
		}

		public async Task MarkConversationSeen(string name, bool seen)
		{
			var parameters = new Dictionary<string, string>()
			{
				["name"] = name,
				["seen"] = seen ? "1" : "0",
			};

			await Execute(MarkConversationSeenSql, parameters);
		}

		/// <summary>
		/// No columns are requested, so the statement runs through the reader but nothing is
		/// collected, and the returned result is discarded.
		/// </summary>
		static async Task Execute(string sql, Dictionary<string, string> parameters)
		{
			await Execute(sql, parameters, new List<string>());
		}

		/// <summary>
		/// Each call opens a new connection and runs the statement in its own transaction. Any
		/// exception rolls back, is logged, and leaves in the returned result whatever rows were
		/// collected before the failure.
		/// </summary>
		static async Task<DatabaseResults> Execute(string sql, Dictionary<string, string> parameters, List<string> queries)
		{
			var result = new DatabaseResults();
			var builder = new SqliteConnectionStringBuilder
			{
				ConnectionString = $"Data Source={DatabaseFilePath};",
				Mode = SqliteOpenMode.ReadWriteCreate,
			};

			try
			{
				using (var conn = new SqliteConnection(builder.ConnectionString))
				{
					await conn.OpenAsync();
					using (var transaction = conn.BeginTransaction())
					using (var command = new SqliteCommand(sql, conn, transaction))
					{
						try
						{
							foreach (var param in parameters)
							{
								// Every parameter binds as a string value, including numbers such
								// as the limit.
								var sqlParameter = new SqliteParameter(param.Key, param.Value);
								command.Parameters.Add(sqlParameter);
							}

							command.Prepare();

							using (var reader = await command.ExecuteReaderAsync())
							{
								while (await reader.ReadAsync())
								{
									foreach (var query in queries)
									{
										// Each requested column must exist in the row and hold
										// text. Otherwise the lookup or cast throws, and the whole
										// call drops into the catch below.
										var value = (string)reader[query];
										// The first row creates each column's list and later rows
										// append to it.
										if (result.Columns.ContainsKey(query))
										{
											result.Columns[query].Add(value);
										}
										else
										{
											result.Columns.Add(query, new List<string>());
											result.Columns[query].Add(value);
										}
									}
									// Count rises once per row, so it matches the length of every
									// column list.
									result.Count++;
								}
							}

							transaction.Commit();
						}
						catch
						{
							// Rolling back first means nothing from a failed statement is
							// committed. Rethrowing then lets the outer catch log the error.
							transaction.Rollback();
							throw;
						}
					}
				}
			}
			catch (Exception e)
			{
				// Errors never reach callers, so a failed query looks the same as one that matched
				// no rows.
				Log.Warning(e, "Unable to execute SQL.");
			}

			return result;
		}

		/// <summary>
		/// Runs one table-creation statement on its own connection and transaction, logging rather
		/// than throwing if it fails.
		/// </summary>
		static async Task CreateTable(string sql)
		{
			var builder = new SqliteConnectionStringBuilder
			{
				ConnectionString = $"Data Source={DatabaseFilePath};",
				Mode = SqliteOpenMode.ReadWriteCreate,
			};

			try
			{
				using (var conn = new SqliteConnection(builder.ConnectionString))
				{
					await conn.OpenAsync();
					using (var transaction = conn.BeginTransaction())
					using (var command = new SqliteCommand(sql, conn, transaction))
					{
						try
						{
							command.ExecuteNonQuery();
							transaction.Commit();
							return;
						}
						catch
						{
							transaction.Rollback();
							throw;
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Warning(e, "Unable to create database.");
			}
		}
	}
}
