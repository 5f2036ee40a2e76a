using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using System.Web;

namespace EPDMCompanionMVC.Models.WebApi
{
  /// <summary>
  /// Bit flags. FileAndFolder = 1 + 2 = 3.
  /// </summary>
  public enum SearchObjectTypeCriteria
  {
    File = 1,
    Folder = 2, 
    FileAndFolder = File + Folder
  }

  /// <summary>
  /// Search operands are used to define the boolean logic used in a search.
  /// </summary>
  public enum SearchOperand
  {
    NONE = 0,
    AND = 1,
    OR = 2
  }

  /// <summary>
  /// Starts at 1, so 0 is not a valid scope.
  /// </summary>
  public enum SearchPathCriteria
  {
    CurrentFolder = 1,
    CurrentFolderAndSubFolders,
    AllFolders
  }

  /// <summary>
  /// Starts at 1, so 0 is not a valid choice.
  /// </summary>
  public enum SearchVersionCriteria
  {
    LatestVersion = 1,
    AllVersions,
    VersionsMatchingSearchCriteria
  }
}
