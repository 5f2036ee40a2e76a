/*
 * ObjectInfo with extra display text for the lock holder, category, check-out location and file
 * type.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class ObjectInfoWeb2 : ObjectInfo
    {
        /// <summary>
        /// The base constructor sets the ObjectInfo defaults first; these text fields then start
        /// empty and the date at DateTime.MinValue.
        /// </summary>
        public ObjectInfoWeb2()
        {
            LastTransitionDate = DateTime.MinValue;
            LockedByName = string.Empty;
            Category = string.Empty;
            CheckedOutIn = string.Empty;
            FileType = string.Empty;
        }

        public string LockedByName { get; set; }

        public DateTime LastTransitionDate { get; set; }

        public string Category { get; set; }

        public string CheckedOutIn { get; set; }

        public string FileType { get; set; }
    }
}
