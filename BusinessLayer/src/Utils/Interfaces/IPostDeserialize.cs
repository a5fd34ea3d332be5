/*
 * Declares one hook, PostDeserialized, for implementers to run after deserialization.
 */
namespace BusinessLayer.Utils.Interfaces
{
  public interface IPostDeserialize
  {
    void PostDeserialized();
  }
}
