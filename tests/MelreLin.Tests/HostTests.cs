/*
 * Checks three host services. The first is scoped configuration lookup, and the second is
 * file-backed data tables shared between two DataService instances. The third is the configuration
 * manager's change event. Each test writes its own temporary config file or data folder and
 * removes it in a finally block.
 */
using System;
using System.IO;
using System.Threading;
using Context.Host;
using Context.Interfaces.Data;
using Context.Interfaces.Services;
using Xunit;

namespace MelreLin.Tests
{
	public class HostTests
	{
		[Fact]
		public void ScopedKeysResolveFromTheItemOutwardThenAsGlobalSectionKeys()
		{
			var file = Path.GetTempFileName();
			File.WriteAllText(file, "<configuration><Context>" +
				"<Communication StatusSource='Status' />" +
				"<SkyDrive DataSource='Drive' Filter='section' a.Filter='item' a.Login='user' />" +
				"<FileSystem b.Login='other' />" +
				"</Context></configuration>");
			try
			{
				var contexts = (IContextService) new ServiceManager(file).GetService(typeof(IContextService));
				using (contexts.CreateScope("Communication"))
				using (contexts.CreateScope("SkyDrive"))
				{
					using (contexts.CreateScope("a"))
					{
						// In item a, Filter and Login come from the a.-prefixed keys of its
						// section and DataSource from the section itself. StatusSource comes from
						// the enclosing Communication section, and a fully qualified key reaches
						// an item of another section.
						var context = contexts.Current;
						Assert.Equal("a", context.Name);
						Assert.Equal("item", context["Filter"]);
						Assert.Equal("user", context["Login"]);
						Assert.Equal("Drive", context["DataSource"]);
						Assert.Equal("Status", context["StatusSource"]);
						Assert.Equal("other", context["FileSystem.b.Login"]);
						// A key found at no level resolves to null rather than throwing.
						Assert.Null(context["Password"]);
					}
					// Leaving the item scope returns Current to the section, which sees its own
					// Filter and no longer resolves item-prefixed keys such as a.Login.
					Assert.Equal("SkyDrive", contexts.Current.Name);
					Assert.Equal("section", contexts.Current["Filter"]);
					Assert.Null(contexts.Current["Login"]);
				}
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void TableRowsKeepTheirIdentityUnderTheirKeysAndReachAnotherProcessOnFlushAndRefresh()
		{
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			var schemas = new SchemaService();
			// The schema applies to every Drive.* table and gives the columns Path, Info and
			// Version the indices 0, 1 and 2, with only Path required.
			schemas.RegisterSchema("Drive.*", "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='Row'><xs:complexType><xs:sequence>" +
				"<xs:element name='Path' type='xs:string' /><xs:element name='Info' type='xs:string' minOccurs='0' /><xs:element name='Version' type='xs:int' minOccurs='0' />" +
				"</xs:sequence></xs:complexType></xs:element></xs:schema>");
			var source = new DataService(folder, schemas).GetDataSource("Drive");
			// The other process registers no schema: the columns come from the file.
			var otherSource = new DataService(folder, new SchemaService()).GetDataSource("Drive");
			// otherTable is taken before any data exists, so the checks below show that Refresh
			// updates an existing table object in place.
			var otherTable = otherSource.GetTable("a");
			try
			{
				var table = source.GetTable("a");
				// Create takes the key, but column 0 is still set by hand, and it is column 0 that
				// Update indexes the row under.
				var moved = table.Create("/x");
				moved[0] = "/x";
				moved[2] = 5;
				table.Update(moved);
				Assert.Same(moved, table.Find("/x"));
				// An optional column that was never set reads as DBNull.Value.
				Assert.Equal(DBNull.Value, moved[1]);
				// After Update, changing column 0 to /y re-keys the same object: /x no longer
				// finds it, and /y does.
				moved[0] = "/y";
				table.Update(moved);
				Assert.Null(table.Find("/x"));
				Assert.Same(moved, table.Find("/y"));

				var kept = table.Create("/z");
				kept[0] = "/z";
				kept[2] = 7;
				table.Update(kept);
				// Updating every row while enumerating the table must leave the rows and their
				// identities intact.
				foreach (var row in table)
					table.Update(row);
				// Deleting the row at index 0 shifts /z into that place as the same instance.
				table.Delete(table[0]);
				Assert.Same(kept, table[0]);

				var queue = source.GetTable("b");
				var key = Guid.NewGuid();
				// Table b is keyed by a Guid rather than a path string.
				var queued = queue.Create(key);
				queued[0] = "address";
				queue.Update(queued);
				Assert.Same(queued, queue.Find(key));

				// Flush writes this source to the shared folder, and Refresh reloads the other
				// one; FieldCount 3 shows the columns were read from the file, since the other
				// side registered no schema.
				source.Flush();
				otherSource.Refresh();
				Assert.Equal(1, otherTable.Count);
				Assert.Equal(3, otherTable.FieldCount);
				Assert.Equal(7, otherTable.Find("/z")[2]);
				Assert.Equal(DBNull.Value, otherTable.Find("/z")[1]);
				Assert.Equal("address", otherSource.GetTable("b").Find(key)[0]);
			}
			finally
			{
				if (Directory.Exists(folder))
					Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void ConfigurationChangedFiresAfterTheFileChangesAndTheNewValuesAreRead()
		{
			var file = Path.GetTempFileName();
			File.WriteAllText(file, "<configuration><Context><HttpServer Port='1' /></Context></configuration>");
			try
			{
				var config = new ConfigurationManager(file);
				var changed = new ManualResetEvent(false);
				// The handler only signals, so the test thread can wait with a timeout.
				config.ConfigurationChanged += () => changed.Set();
				Assert.Equal("1", config["HttpServer.Port"]);
				// Rewriting the file with a new Port must raise the event within ten seconds,
				// after which the indexer returns the new value.
				File.WriteAllText(file, "<configuration><Context><HttpServer Port='2' /></Context></configuration>");
				Assert.True(changed.WaitOne(10000));
				Assert.Equal("2", config["HttpServer.Port"]);
			}
			finally
			{
				File.Delete(file);
			}
		}
	}
}
