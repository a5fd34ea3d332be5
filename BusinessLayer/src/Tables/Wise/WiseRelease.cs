/*
 * Defines the WiseRelease table and its row type, a release with file name, URLs, versions and
 * project settings. For Wsi packages Fill adds one row keyed Default. Only that key and an Unknown
 * Attributes value are set, and the other properties stay null until something else assigns them.
 * Each record checks all its text against a code page and writes itself as one row of 25 columns.
 */
using BusinessLayer.Common.Utils;
using DataLayer;
using static DataLayer.DataHelper;
using MSILayer;
using MSILayer.ColumnDataTypes;
using System;

namespace BusinessLayer.Tables.Wise
{
    /// <summary>
    /// Table of Wise release rows keyed by release identifier, populated through Fill.
    /// </summary>
    class WiseRelease : IdentifierTable<WiseReleaseRecord>, IFillable
    {
        public override string TableName
        {
            get { return "WiseRelease"; }
        }

        /// <summary>
        /// Adds nothing for package types other than Wsi.
        /// </summary>
        public void Fill()
        {
            if (DB.PackageType != PackageType.Wsi)
                return;

            // WiseReleaseMedia.Fill writes the same Default identifier into its Release_ column,
            // so keep the two in step.
            Identifier key = new Identifier("Default", false);
            this[key] = new WiseReleaseRecord(key);
        }
    }

    /// <summary>
    /// Every property except Release and Attributes defaults to null.
    /// </summary>
    class WiseReleaseRecord : RecordBase, IRecord
    {
        public Identifier Release { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Written to the database as the integer behind the enum value.
        /// </summary>
        public WiseReleaseAttributes Attributes { get; set; }
        public string BaseRelease { get; set; }
        public string BaseMedia { get; set; }
        public string BaseLanguage { get; set; }
        public string Password { get; set; }
        public string MsiUrl { get; set; }
        public string InstMsiUrl { get; set; }
        public string InstMsiWUrl { get; set; }
        public string DotNetFXUrl { get; set; }
        public string InstMsiVersion { get; set; }
        public string InstMsiWVersion { get; set; }
        public string DotNetVersion { get; set; }
        public string DotNetFXUpdateUrl { get; set; }
        public string ProjectPath { get; set; }
        public string ProjectName { get; set; }
        public string ThemeType { get; set; }
        public string ReleaseType { get; set; }
        public string InstMsi3Version { get; set; }
        public string InstMsi3Url { get; set; }
        public string SvsExcludes { get; set; }
        public string InstMsiVistaVersion { get; set; }
        public string InstMsiVistaUrl { get; set; }

        /// <summary>
        /// Only the key is required; callers set the remaining properties directly.
        /// </summary>
        public WiseReleaseRecord(Identifier release)
        {
            Release = release;
            Attributes = WiseReleaseAttributes.Unknown;
        }

        /// <summary>
        /// All 24 text values, the Release key included, are concatenated and checked in one call.
        /// Null properties add nothing to the concatenation, so unset fields never fail the check.
        /// </summary>
        public override bool IsCorrectConvert(int codePage)
        {
            string release = Release.ToString();
            string name = FileName;
            string description = Description;
            string b_name = BaseRelease;
            string b_media = BaseMedia;
            string b_lang = BaseLanguage;
            string password = Password;
            string u_pkg = MsiUrl;
            string u_inst = InstMsiUrl;
            string u_instW = InstMsiWUrl;
            string u_netfx = DotNetFXUrl;
            string v_inst = InstMsiVersion;
            string v_instW = InstMsiWVersion;
            string v_net = DotNetVersion;
            string u_netupd = DotNetFXUpdateUrl;
            string p_path = ProjectPath;
            string p_name = ProjectName;
            string p_theme = ThemeType;
            string p_type = ReleaseType;
            string p_inst3 = InstMsi3Version;
            string p_inst3url = InstMsi3Url;
            string p_xcl = SvsExcludes;
            string p_instmsivista = InstMsiVistaVersion;
            string p_instmsivistaurl = InstMsiVistaUrl;

            // For example, Release Default with Description Setup and every other property null
            // yields DefaultSetup.
            string text = release + name + description + b_name + b_media + b_lang + password + u_pkg + u_inst + u_instW
                        + u_netfx + v_inst + v_instW + v_net + u_netupd + p_path + p_name + p_theme + p_type
                        + p_inst3 + p_inst3url + p_xcl + p_instmsivista + p_instmsivistaurl;
            if (CodePageChecker.FitCodePage(text, codePage))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes 25 columns in the order listed. Release is the only key column, Attributes is
        /// written as its integer value and every other column is written as text.
        /// </summary>
        public override MSIERROR WriteToMSIDB(IntPtr hDatabase)
        {
            var sqlConstr = new SqlConstructor[]
            {
                new SqlConstructor() { Field = "Release", IsKey = true, Type = "Str", Value = Release.ToString()}, 
                new SqlConstructor() { Field = "FileName", IsKey = false, Type = "Str", Value = FileName}, 
                new SqlConstructor() { Field = "Description", IsKey = false, Type = "Str", Value = Description}, 
                new SqlConstructor() { Field = "Attributes", IsKey = false, Type = "Num", Value = ((int)Attributes).ToString()}, 
                new SqlConstructor() { Field = "BaseRelease", IsKey = false, Type = "Str", Value = BaseRelease}, 
                new SqlConstructor() { Field = "BaseMedia", IsKey = false, Type = "Str", Value = BaseMedia}, 
                new SqlConstructor() { Field = "BaseLanguage", IsKey = false, Type = "Str", Value = BaseLanguage}, 
                new SqlConstructor() { Field = "Password", IsKey = false, Type = "Str", Value = Password}, 
                new SqlConstructor() { Field = "MsiUrl", IsKey = false, Type = "Str", Value = MsiUrl},
                new SqlConstructor() { Field = "InstMsiUrl", IsKey = false, Type = "Str", Value = InstMsiUrl}, 
                new SqlConstructor() { Field = "InstMsiWUrl", IsKey = false, Type = "Str", Value = InstMsiWUrl}, 
                new SqlConstructor() { Field = "DotNetFXUrl", IsKey = false, Type = "Str", Value = DotNetFXUrl}, 
                new SqlConstructor() { Field = "InstMsiVersion", IsKey = false, Type = "Str", Value = InstMsiVersion}, 
                new SqlConstructor() { Field = "InstMsiWVersion", IsKey = false, Type = "Str", Value = InstMsiWVersion}, 
                new SqlConstructor() { Field = "DotNetVersion", IsKey = false, Type = "Str", Value = DotNetVersion}, 
                new SqlConstructor() { Field = "DotNetFXUpdateUrl", IsKey = false, Type = "Str", Value = DotNetFXUpdateUrl}, 
                new SqlConstructor() { Field = "ProjectPath", IsKey= false, Type = "Str", Value = ProjectPath}, 
                new SqlConstructor() { Field = "ProjectName", IsKey = false, Type = "Str", Value = ProjectName}, 
                new SqlConstructor() { Field = "ThemeType", IsKey = false, Type = "Str", Value = ThemeType}, 
                new SqlConstructor() { Field = "ReleaseType", IsKey = false, Type = "Str", Value = ReleaseType},
                new SqlConstructor() { Field = "InstMsi3Version", IsKey = false, Type = "Str", Value = InstMsi3Version},
                new SqlConstructor() { Field = "InstMsi3Url", IsKey = false, Type = "Str", Value = InstMsi3Url},
                new SqlConstructor() { Field = "SvsExcludes", IsKey = false, Type = "Str", Value = SvsExcludes},
                new SqlConstructor() { Field = "InstMsiVistaVersion", IsKey = false, Type = "Str", Value = InstMsiVistaVersion},
                new SqlConstructor() { Field = "InstMsiVistaUrl", IsKey = false, Type = "Str", Value = InstMsiVistaUrl}
            };

            return DataLayer.DataHelper.SetData(hDatabase, "WiseRelease", sqlConstr, true);
        }
    }
}
