/*
 * Runs the MSI facade, DataHelper.SetData and the Msi reader against a new database for each test.
 * The constructor creates test.msi in a unique temp folder with Property and Component tables
 * through raw MSI API calls, and Dispose deletes that folder. Each test opens the file through
 * Facade, writes and commits, then reads the rows back through Facade or Msi. xUnit builds a new
 * instance for every test, so no two tests share a database.
 */
using System;
using System.IO;
using System.Linq;
using DataLayer;
using MSILayer;
using Tordadex.MsiEditor;
using Xunit;
using static DataLayer.DataHelper;

namespace MSIGenerator.Tests.MsiLayer
{
    public class MsiLayerTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form gives 32 hex digits with no hyphens, so concurrent runs never share
        /// a folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "msigen-msi-" + Guid.NewGuid().ToString("N"));
        private readonly string _msi;

        public MsiLayerTests()
        {
            Directory.CreateDirectory(_folder);
            _msi = Path.Combine(_folder, "test.msi");
            IntPtr db;
            // MSIDBOPEN_CREATE makes a new empty database file; the handle stays open until the
            // commit below and is then released.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiOpenDatabase(_msi, MSIDBOPEN.MSIDBOPEN_CREATE, out db));
            Run(db, "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL LOCALIZABLE PRIMARY KEY `Property`)");
            Run(db, "CREATE TABLE `Component` (`Component` CHAR(72) NOT NULL, `ComponentId` CHAR(38), `Directory_` CHAR(72) NOT NULL, `Attributes` SHORT NOT NULL, `Condition` CHAR(255), `KeyPath` CHAR(72) PRIMARY KEY `Component`)");
            // Without this commit the CREATE TABLE statements would not reach the file that Facade
            // opens later.
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseCommit(db));
            MSIAPI.MsiCloseHandle(db);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Opens a view for one statement, executes it with no parameter record (IntPtr.Zero), then
        /// closes the view and frees its handle. It is meant for statements that return no rows,
        /// such as CREATE TABLE.
        /// </summary>
        private static void Run(IntPtr db, string sql)
        {
            IntPtr view;
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseOpenView(db, sql, out view));
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiViewExecute(view, IntPtr.Zero));
            MSIAPI.MsiViewClose(view);
            MSIAPI.MsiCloseHandle(view);
        }

        /// <summary>
        /// Builds one string column value; isKey marks the column that identifies the row for
        /// updates and deletes.
        /// </summary>
        private static SqlConstructor Str(string field, string value, bool isKey = false)
        {
            return new SqlConstructor { Field = field, IsKey = isKey, Type = SqlConstructor.STRING, Value = value };
        }

        [Fact]
        public void SetData_InsertsThenUpdatesRows_AndMsiReadsThemBack()
        {
            using (var facade = Facade.CreateFacade(_msi))
            {
                // The first call inserts with the default action; the second call, with Update and
                // the same key, overwrites Value, so only one row remains and it reads "Second".
                Assert.Equal(MSIERROR.ERROR_SUCCESS, SetData(facade.Handle, "Property", new[] { Str("Property", "ProductName", true), Str("Value", "First") }));
                Assert.Equal(MSIERROR.ERROR_SUCCESS, SetData(facade.Handle, "Property", new[] { Str("Property", "ProductName", true), Str("Value", "Second") }, RecordAction.Update));
                Assert.Equal(MSIERROR.ERROR_SUCCESS, SetData(facade.Handle, "Component", new[]
                {
                    Str("Component", "Main", true), Str("ComponentId", "{11111111-2222-3333-4444-555555555555}"), Str("Directory_", "INSTALLDIR"),
                    new SqlConstructor { Field = "Attributes", Type = SqlConstructor.NUMBER, Value = "256" }, Str("Condition", string.Empty), Str("KeyPath", "file.txt")
                }));
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Commit());
            }

            var msi = new Msi();
            msi.Load(_msi);
            // Table lookup ignores case, which is why "property" and "COMPONENT" both resolve.
            var property = msi.GetTable("property");
            Assert.Equal("Second", Assert.Single(property.Rows)["Value"]);
            var component = msi.GetTable("COMPONENT");
            var row = Assert.Single(component.Rows);
            Assert.Equal(256, row.GetInteger(component.Columns["Attributes"]));
            Assert.Equal(typeof(short), component.Columns["Attributes"].DataType.Type);
            Assert.Equal(DBNull.Value, row["Condition"]);
            // An absent table yields null, whereas an absent column throws KeyNotFoundException.
            Assert.Null(msi.GetTable("Registry"));
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => component.Columns["Missing"]);
        }

        [Fact]
        public void SetData_DeleteRemovesTheRowAndUnknownTableReturnsError()
        {
            using (var facade = Facade.CreateFacade(_msi))
            {
                SetData(facade.Handle, "Property", new[] { Str("Property", "A", true), Str("Value", "1") });
                // The delete locates the row by its key column, so Property is empty once the
                // commit below has run.
                Assert.Equal(MSIERROR.ERROR_SUCCESS, SetData(facade.Handle, "Property", new[] { Str("Property", "A", true), Str("Value", "1") }, RecordAction.Delete));
                // The unknown table makes the plain call fail; with the extra true argument the
                // same call reports success.
                Assert.NotEqual(MSIERROR.ERROR_SUCCESS, SetData(facade.Handle, "NoSuchTable", new[] { Str("Key", "A", true) }));
                Assert.Equal(MSIERROR.ERROR_SUCCESS, SetData(facade.Handle, "NoSuchTable", new[] { Str("Key", "A", true) }, true));
                facade.Commit();
                // A null condition selects every row of the table.
                Assert.Empty(facade.Select("Property", null));
            }
        }

        [Fact]
        public void Facade_WritesAndReadsSummaryInfo_AndUpdatesSelectedRows()
        {
            // The time has whole seconds and is compared for exact equality after the round trip.
            var created = new DateTime(2020, 5, 4, 3, 2, 1);
            using (var facade = Facade.CreateFacade(_msi))
            {
                SetData(facade.Handle, "Property", new[] { Str("Property", "ProductVersion", true), Str("Value", "1.0") });
                var info = new SummaryInfo
                {
                    Title = "Installation Database", Author = "Tester", Platform = "x64", Languages = "1033",
                    PackageCode = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}", Schema = 200, Compressed = true, CreateTime = created
                };
                // This block never calls Commit, yet the later blocks still find both the summary
                // values and the ProductVersion row.
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.SetSummaryInfo(info));
            }

            using (var facade = Facade.CreateFacade(_msi))
            {
                var record = facade.Select("Property", "`Property` = 'ProductVersion'").Single();
                // The new value is set on the selected record, and Update writes only the columns
                // named in its list.
                record["Value"].StringData = "2.0";
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.Update("Property", record, new[] { "Value" }));
                facade.Commit();
            }

            // With true, a file that does not exist gives null instead of a facade, as the last
            // assertion shows.
            using (var facade = Facade.CreateFacade(_msi, true))
            {
                SummaryInfo read;
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.GetSummaryInfo(out read));
                Assert.Equal("Tester", read.Author);
                Assert.Equal("x64", read.Platform);
                Assert.Equal("1033", read.Languages);
                Assert.Equal(200, read.Schema);
                Assert.True(read.Compressed);
                // AdminImage was never set, so it reads false.
                Assert.False(read.AdminImage);
                Assert.Equal(created, read.CreateTime);
                Assert.Equal("2.0", facade.GetProperty("ProductVersion"));
                Assert.Null(facade.GetProperty("Missing"));
                // TablePersistent is true for a table created in the constructor and false for one
                // that never existed.
                Assert.True(facade.TablePersistent("Component"));
                Assert.False(facade.TablePersistent("Registry"));
            }

            Assert.Null(Facade.CreateFacade(Path.Combine(_folder, "missing.msi"), true));
        }
    }
}
