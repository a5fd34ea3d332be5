namespace BusinessLayer.Tables
{
  /// <summary>
  /// Provides interface for tables, that can be filled from another sources.
  /// </summary>
  internal interface IFillable
  {
    /// <summary>
    /// Fills current object with data from other sources.
    /// </summary>
    void Fill();
  }
}
