/*
 * Status levels numbered from zero: Nothing is 0, HashingWarning 5.
 */
using System.Web;

namespace EPDMCompanionMVC.Models
{
  public enum StatusType
  {
    Nothing, 
    Warning,
    BlockingWarning,
    Error,
    Information,
		HashingWarning
	}

}
