/*
 * Shared helpers for the tests, brought into MsmPoolTests through using static. Sql and Row run
 * statements and insert rows on a raw database handle, asserting success at each step. Template
 * gives the path of the empty template package. ParseWithoutCom builds an MsiParsed without
 * running its constructor, fills by reflection the properties the later steps need, reads the
 * package code through Facade, and then invokes the private Resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using BusinessLayer.MsiParser;
using BusinessLayer.MsiParser.Formatted;
using BusinessLayer.Utils.MachineConfiguration;
using MSILayer;
using Tordadex.MsiEditor;
using Xunit;
using static DataLayer.DataHelper;

namespace MSIGenerator.Tests.BusinessLayer
{
    /// <summary>
    /// Packages for the tests, made through MSILayer over the msi.dll stand-in, and MsiParsed's
    /// constructor steps without its first one.
    /// </summary>
    internal static class TestPackages
    {
        public static string Template
        {
            // The template sits in a Templates folder under the test run's base directory.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "BasicClean.msi"); }
        }

        /// <summary>
        /// Opens a view on the statement and runs it with no parameter record; the view is closed
        /// and its handle released after every call.
        /// </summary>
        public static void Sql(IntPtr database, string sql)
        {
            IntPtr view;
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiDatabaseOpenView(database, sql, out view));
            Assert.Equal(MSIERROR.ERROR_SUCCESS, MSIAPI.MsiViewExecute(view, IntPtr.Zero));
            MSIAPI.MsiViewClose(view);
            MSIAPI.MsiCloseHandle(view);
        }

        /// <summary>
        /// Arguments alternate column name, value. The first pair becomes the key, int values are
        /// sent as numbers and everything else as strings. An odd argument count fails when the
        /// last value is read at i + 1.
        /// </summary>
        public static void Row(IntPtr database, string table, params object[] keyThenValues)
        {
            var columns = new List<SqlConstructor>();
            for (int i = 0; i < keyThenValues.Length; i += 2)
            {
                var value = keyThenValues[i + 1];
                columns.Add(new SqlConstructor
                {
                    Field = (string)keyThenValues[i],
                    IsKey = i == 0,
                    Type = value is int ? SqlConstructor.NUMBER : SqlConstructor.STRING,
                    Value = value.ToString()
                });
            }
            Assert.Equal(MSIERROR.ERROR_SUCCESS, SetData(database, table, columns.ToArray()));
        }

        /// <summary>
        /// What new MsiParsed(path, config) does after GetPackageCode, which asks the COM object
        /// WindowsInstaller.Installer for the package code (Type.GetTypeFromProgID throws
        /// NotImplementedException under Mono); the package code is read through Facade instead.
        /// </summary>
        public static MsiParsed ParseWithoutCom(string path, MachineConfiguration config)
        {
            // GetUninitializedObject runs no constructor or field initializer, so each property
            // the later steps read has to be set by hand below.
            var parsed = (MsiParsed)FormatterServices.GetUninitializedObject(typeof(MsiParsed));
            Set(parsed, "Formatter", new FormattedResolveHelper(config, parsed));
            Set(parsed, "ParsedDirectories", new List<MsiDirectory>());
            Set(parsed, "ParsedIniFiles", new List<MsiIniFileItem>());
            using (var facade = Facade.CreateFacade(path, true))
            {
                SummaryInfo info;
                Assert.Equal(MSIERROR.ERROR_SUCCESS, facade.GetSummaryInfo(out info));
                Guid code;
                // If the package code does not parse as a Guid, PackageCode keeps its default and
                // the formatter's PackageCode property stays unset.
                if (Guid.TryParse(info.PackageCode, out code))
                {
                    Set(parsed, "PackageCode", code);
                    parsed.Formatter.SetProp("PackageCode", "{" + code.ToString().ToUpper() + "}");
                }
            }
            var msi = new Msi();
            msi.Load(path);
            Set(parsed, "Msi", msi);
            // TARGETDIR is mapped to C:\ only when the caller has not mapped it. The change lands
            // in the caller's CustomDirectories list.
            if (!config.IsCustomDir("TARGETDIR"))
                config.CustomDirectories.Add(new MachineDirectory("TARGETDIR", @"C:\"));
            // Resolve is private, so it is called through reflection with the configuration and a
            // null second argument.
            typeof(MsiParsed).GetMethod("Resolve", BindingFlags.NonPublic | BindingFlags.Instance)
                             .Invoke(parsed, new object[] { config, null });
            return parsed;
        }

        private static void Set(MsiParsed parsed, string property, object value)
        {
            // The property is looked up by name; a name that does not exist yields null from
            // GetProperty and throws here.
            typeof(MsiParsed).GetProperty(property).SetValue(parsed, value);
        }
    }
}
