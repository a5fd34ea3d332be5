using BusinessLayer.Utils;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc.Interfaces
{
  /// <summary>
  /// Execute sequence record interface.
  /// </summary>
  public interface IExecuteSequenceRecord
  {
    /// <summary>
    /// Gets or sets Action property
    /// </summary>
    [NotNullable]
    Identifier Action { get; set; }

    /// <summary>
    /// Gets or sets Condition property
    /// </summary>
    Condition Condition { get; set; }

    /// <summary>
    /// Gets or sets Sequence property
    /// </summary>
    int? Sequence { get; set; }
  }
}
