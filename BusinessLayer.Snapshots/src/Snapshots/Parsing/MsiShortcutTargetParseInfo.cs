/*
 * Holds the fields read from an MSI shortcut target, with flags for whether parsing succeeded and
 * whether the target is local.
 */
namespace BusinessLayer.Snapshots.Snapshots.Parsing
{
	public class MsiShortcutTargetParseInfo
	{
		public bool IsParsed
		{
			get;
			set;
		}
		public bool IsLocal
		{
			get;
			set;
		}
		public string Target
		{
			get;
			set;
		}
		public string ShortcutPath
		{
			get;
			set;
		}
		public string WorkingDir
		{
			get;
			set;
		}
		public string Arguments
		{
			get;
			set;
		}
		public string IconPath
		{
			get;
			set;
		}
		public string Description
		{
			get;
			set;
		}
		public string WindowStyle
		{
			get;
			set;
		}
		public string HotKey
		{
			get;
			set;
		}
		/// <summary>
		/// This is a string, unlike the bool flags IsParsed and IsLocal.
		/// </summary>
		public string IsAdvertized
		{
			get;
			set;
		}
		public string ExtractedIconPath
		{
			get;
			set;
		}
	}
}
