/*
 * Describes a file, directory or registry key whose permissions differ. It exposes the differing
 * rules and a text form for an INF file.
 */
using System.Collections.Generic;

namespace BusinessLayer.Permissions.Interfaces
{
  public interface IPermissionDifferenceObject
  {
    string Path { get; }
    PermissonType Type { get; }
    IEnumerable<IPermissionDifferenceRule> IRules { get; }
    string InfFileString { get; }
    uint IncludedRulesCount { get; }
  }
}
