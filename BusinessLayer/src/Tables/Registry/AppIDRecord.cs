/*
 * Holds one AppId row and writes it to an MSI database. The constructor refuses a null AppId;
 * IsCorrectConvert and WriteToMSIDB then call AppId.ToString() without checking it again, while
 * they treat the other text columns as empty when null. IsCorrectConvert asks CodePageChecker
 * whether the text columns fit a code page. WriteToMSIDB turns the same columns plus the two
 * numbers into SqlConstructor items and passes them to DataHelper.SetData, choosing the overload
 * by DB.PackageType.
 */
using System;
using BusinessLayer.Common.Utils;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry
{
    /// <summary>
    /// One row of the AppId table: the DCOM settings of an HKCR\AppID\{GUID} key.
    /// </summary>
    internal class AppIDRecord : RecordBase, IRecord
    {
        /// <summary>
        /// The AppID GUID, upper case with braces; the key column.
        /// </summary>
        [NotNullable]
        public Identifier AppId { get; set; }

        /// <summary>
        /// The four Formatted columns may be null; both IsCorrectConvert and WriteToMSIDB read a
        /// null one as empty text.
        /// </summary>
        public Formatted RemoteServerName { get; set; }

        public Formatted LocalService { get; set; }

        public Formatted ServiceParameters { get; set; }

        public Formatted DllSurrogate { get; set; }

        /// <summary>
        /// 1 when ActivateAtStorage is "Y"; null leaves the column empty.
        /// </summary>
        public int? ActivateAtStorage { get; set; }

        /// <summary>
        /// 1 when RunAs is "Interactive User"; null leaves the column empty.
        /// </summary>
        public int? RunAsInteractiveUser { get; set; }

        /// <summary>
        /// The two nullable integers are kept as given, so a caller passes null to leave a column
        /// empty rather than writing zero.
        /// </summary>
        public AppIDRecord(Identifier appId,
                           Formatted remoteServerName,
                           Formatted localService,
                           Formatted serviceParameters,
                           Formatted dllSurrogate,
                           int? activateAtStorage,
                           int? runAsInteractiveUser)
        {
            // Only appId is checked here; the other six arguments are stored as they are, null
            // included.
            if (appId == null) throw new ArgumentNullException("appId");

            AppId = appId;
            RemoteServerName = remoteServerName;
            LocalService = localService;
            ServiceParameters = serviceParameters;
            DllSurrogate = dllSurrogate;
            ActivateAtStorage = activateAtStorage;
            RunAsInteractiveUser = runAsInteractiveUser;
        }

        /// <summary>
        /// The text columns are joined and tested as one string; a null column counts as empty.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            // The texts are joined with no separator, so for AppId "{A}", RemoteServerName null
            // and LocalService "Svc" the tested string is "{A}Svc".
            string all = AppId.ToString()
                         + (RemoteServerName != null ? RemoteServerName.ToString() : string.Empty)
                         + (LocalService != null ? LocalService.ToString() : string.Empty)
                         + (ServiceParameters != null ? ServiceParameters.ToString() : string.Empty)
                         + (DllSurrogate != null ? DllSurrogate.ToString() : string.Empty);

            // ActivateAtStorage and RunAsInteractiveUser take no part in the check, as they are
            // numbers and not text.
            return CodePageChecker.FitCodePage(all, codePage);
        }

        /// <summary>
        /// AppId is the only key column.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            // Each null text column becomes an empty string, and a null integer becomes an empty
            // string in its NUMBER field, so every column is always present in the item list.
            DataHelper.SqlConstructor[] items =
            {
                new DataHelper.SqlConstructor
                {
                    // This is the one item marked IsKey, and it is the row's identity in the AppId
                    // table.
                    Field = "AppId",
                    IsKey = true,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = AppId.ToString()
                },
                new DataHelper.SqlConstructor
                {
                    Field = "RemoteServerName",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = RemoteServerName != null ? RemoteServerName.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor
                {
                    Field = "LocalService",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = LocalService != null ? LocalService.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor
                {
                    Field = "ServiceParameters",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = ServiceParameters != null ? ServiceParameters.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor
                {
                    Field = "DllSurrogate",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.STRING,
                    Value = DllSurrogate != null ? DllSurrogate.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor
                {
                    Field = "ActivateAtStorage",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.NUMBER,
                    Value = ActivateAtStorage.HasValue ? ActivateAtStorage.Value.ToString() : string.Empty
                },
                new DataHelper.SqlConstructor
                {
                    Field = "RunAsInteractiveUser",
                    IsKey = false,
                    Type = DataHelper.SqlConstructor.NUMBER,
                    Value = RunAsInteractiveUser.HasValue ? RunAsInteractiveUser.Value.ToString() : string.Empty
                }
            };

            // For a transform package the row's PersistAction is handed to SetData as well.
            if (DB.PackageType == PackageType.Mst)
            {
                return DataHelper.SetData(hDatabase, "AppId", items, PersistAction);
            }

            // Other package types go through the three-argument overload, which takes no
            // PersistAction.
            return DataHelper.SetData(hDatabase, "AppId", items);
        }
    }
}
