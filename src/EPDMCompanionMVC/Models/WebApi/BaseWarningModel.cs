/*
 * Abstract base for warnings: a message plus flags marking it blocking or an error.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public abstract class BaseWarningModel
    {
        public string Message { get; set; }

        public bool IsBlocking { get; set; }

        public bool IsError { get; set; }
    }
}
