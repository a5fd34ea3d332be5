/*
 * Reads the ServiceControl table of every source MSI package reported by the injected parse
 * strategy and turns each usable row into a ServiceControlRecord. For each package that still
 * exists on disk it opens the database through Facade, runs a SELECT view and fetches rows one by
 * one. It closes each record and view handle it opens. Packages that cannot be opened are logged
 * and skipped, and a package whose view cannot be opened adds no rows.
 */
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tables.Registry.ParseStrategies;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using ZetaLongPaths;
using log4net;

namespace BusinessLayer.Tables.Services
{
    class SourceMsiScourceControlTableReader
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string SC_QUERY_SELECT = "SELECT * FROM ServiceControl";

        private ISourceMsiParseStrategy _sourceMsiStrategy;

        public SourceMsiScourceControlTableReader(ISourceMsiParseStrategy sourceMsiStrategy)
        {
            _sourceMsiStrategy = sourceMsiStrategy;
        }

        /// <summary>
        /// The strategy must already have collected its packages, for example through
        /// ParseRegistry, because only its current list is read here.
        /// </summary>
        public List<ServiceControlRecord> ReadSourceMsiRecords()
        {
            List<ServiceControlRecord> returnRecords = new List<ServiceControlRecord>();

            foreach (var sourceMsiPackage in _sourceMsiStrategy.SourceMsiPackages)
            {
                if (ZlpIOHelper.FileExists(sourceMsiPackage))
                {
                    using (var facade = Facade.CreateFacade(sourceMsiPackage, true))
                    {

                        if (facade == null)
                        {
                            Log.ErrorFormat(Messages.GetText("FAILED_OPEN_MSI"), sourceMsiPackage);
                            continue;
                        }

                        IntPtr phView = IntPtr.Zero;
                        MSIERROR result = 0;
                        result = MSIAPI.MsiDatabaseOpenView(facade.Handle, SC_QUERY_SELECT, out phView);
                        if (result == MSIERROR.ERROR_SUCCESS)
                        {
                            result = MSIAPI.MsiViewExecute(phView, IntPtr.Zero);
                            if (result == MSIERROR.ERROR_SUCCESS)
                            {
                                IntPtr phRecord = IntPtr.Zero;
                                result = MSIAPI.MsiViewFetch(phView, ref phRecord);
                                while (result == MSIERROR.ERROR_SUCCESS)
                                {
                                    // Columns are read by position 1 to 6, so they follow the
                                    // ServiceControl column order: ServiceControl, Name, Event,
                                    // Arguments, Wait, Component_.
                                    var ServiceControl = GetStringValue(phRecord, 1);
                                    var Name = GetStringValue(phRecord, 2);
                                    var Event = GetIntValue(phRecord, 3);
                                    var Arguments = GetStringValue(phRecord, 4);
                                    var Wait = GetIntValue(phRecord, 5);
                                    var Component_ = GetStringValue(phRecord, 6);
                                    // Rows lacking ServiceControl, Name or Component_ are dropped,
                                    // while Arguments may be null. A null Event reads as
                                    // int.MinValue, and casting that to short gives 0 because its
                                    // low 16 bits are zero.
                                    if (ServiceControl != null && Name != null && Component_ != null)
                                    {
                                        returnRecords.Add(new ServiceControlRecord()
                                        {
                                            ServiceControl = new Identifier(ServiceControl, false),
                                            Name = new Formatted(Name),
                                            Event = (short)Event,
                                            Arguments = new Formatted(Arguments),
                                            // A null Wait (int.MinValue) means the same as 1, so the control still waits.
                                            Wait = (short)(Wait == int.MinValue ? 1 : Wait),
                                            Component_ = new Identifier(Component_, false)
                                        }
                                    );
                                    }
                                    // Each fetched record handle is closed before the next fetch
                                    // reuses the variable.
                                    MSIAPI.MsiCloseHandle(phRecord);
                                    result = MSIAPI.MsiViewFetch(phView, ref phRecord);
                                }
                                // Closes the handle left from the last fetch, the one that ended
                                // the loop by returning something other than success.
                                MSIAPI.MsiCloseHandle(phRecord);
                            }
                            MSIAPI.MsiViewClose(phView);
                            MSIAPI.MsiCloseHandle(phView);
                        }
                    }
                }
            }

            return returnRecords;
        }

        private string GetStringValue(IntPtr hRecord, uint field)
        {
            // Reads into a fixed 1024-character buffer. A value that does not fit makes
            // MsiRecordGetString return a non-success code, so null is returned, the same as for
            // any other read failure.
            uint Size = Convert.ToUInt32(1024);
            StringBuilder Builder = new StringBuilder(Convert.ToInt32(1024));

            if (MSIAPI.MsiRecordGetString(hRecord, field, Builder, ref Size) != MSIERROR.ERROR_SUCCESS)
                return null;

            return Builder.ToString();
        }

        /// <summary>
        /// Returns the raw MsiRecordGetInteger result, which is int.MinValue for a null field; the
        /// Wait mapping in ReadSourceMsiRecords relies on that value.
        /// </summary>
        private int GetIntValue(IntPtr hRecord, uint field)
        {
            return MSIAPI.MsiRecordGetInteger(hRecord, field);
        }
    }
}
