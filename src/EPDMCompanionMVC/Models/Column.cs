/*
 * Maps vault list-column types to display names and sorts them into two groups. LocalizeColumnName
 * returns localized captions for three custom column types and otherwise falls back to the
 * column's own caption. The two predicates test a column's integer type against the values
 * declared in the two enums.
 */
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Localization;

namespace EPDMCompanionMVC.Models
{
    public class Column
    {
        /// <summary>
        /// Each member is matched to EdmColType by its numeric value through a cast, so the value
        /// matters and the declaration order does not.
        /// </summary>
        public enum StandardColumns
        {
            Name = 1,
            Date = 3,
            Size = 2,
            State = 6,
            LockedByUser = 7,
            DaysInState = 32,
        }

        public enum CustomStandardColumns
        {
            CheckedOutIn = 8,
            FileType = 10,
            Category = 12,
        }

        /// <summary>
        /// Only FileType, Category and CheckedOutIn have localization keys. Every other type,
        /// including the StandardColumns types, returns mbsCaption unchanged.
        /// </summary>
        public static string LocalizeColumnName(EdmListCol col)
        {
            switch (col.meColType)
            {
                case (EdmColType)CustomStandardColumns.FileType:
                    return LocalizationManager.GetLocalizedString("Columns.FileType");
                case (EdmColType)CustomStandardColumns.Category:
                    return LocalizationManager.GetLocalizedString("Columns.Category");
                case (EdmColType)CustomStandardColumns.CheckedOutIn:
                    return LocalizationManager.GetLocalizedString("Columns.CheckedOutIn");

            }
            return col.mbsCaption;
        }

        /// <summary>
        /// True when the column's type is one of StandardColumns.
        /// </summary>
        public static bool IsStandardColumn(EdmListCol col)
        {
            // IsDefined gets an int, so a column counts as standard only when its type's numeric
            // value equals a declared member's value.
            return System.Enum.IsDefined(typeof(StandardColumns), (int)col.meColType);
        }

        /// <summary>
        /// True when the column's type is one of CustomStandardColumns.
        /// </summary>
        public static bool IsCustomStandardColumn(EdmListCol col)
        {
            return System.Enum.IsDefined(typeof(CustomStandardColumns), (int)col.meColType);
        }
    }
}
