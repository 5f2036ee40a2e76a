/*
 * Converts text entered for a vault data card control into the form its variable type needs,
 * checks it against the control's min/max validation and records a localized message for each
 * failing variable. ConvertAndValidate chooses the path from the variable's type, calls the
 * matching Try-convert helper, then ValidateNumericSize or ValidateStringLength with the limits
 * from control.GetValidation. Every failure goes through AddValidationError, which files it under
 * the control's variable ID in ValidationErrors or GlobalValidationErrors, so callers read those
 * dictionaries after validating. Dates are parsed against a format chosen at construction or
 * fetched lazily from the vault's database settings.
 */
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EPDMCompanionMVC.Services.DataCard
{
    /// <summary>
    /// The error dictionaries live on the instance, so one validator keeps collecting errors across
    /// successive ConvertAndValidate calls.
    /// </summary>
    public class LocalizedValidator : LocalizedBase
    {
        private string _vaultName;
        /// <summary>
        /// Stays null until a constructor sets it or the DateFormat getter fills it from the vault.
        /// </summary>
        private string _dateFormat;
        private Dictionary<int, string> _validationErrors;
        private Dictionary<int, string> _globalValidationErrors;

        public LocalizedValidator(string vaultName)
        {
            this._vaultName = vaultName;
        }

        public LocalizedValidator(string vaultName, string dateFormat)  : this(vaultName)
        {
            this._dateFormat = dateFormat;
        }

        /// <summary>
        /// Maps a numeric date style code through DateCodeFormatMap, e.g. 104 gives "dd.MM.yyyy";
        /// an unknown code such as 999 leaves the format null, so DateFormat later falls back to
        /// the vault's database format.
        /// </summary>
        public LocalizedValidator(string vaultName, int dateFormatID, string defaultFormat) : this(vaultName)
        {
            string dateFormatFromCodeID;
            if (DateCodeFormatMap.TryGetValue(dateFormatID, out dateFormatFromCodeID))
            {
                this._dateFormat = dateFormatFromCodeID;
            }
        }

        public string DateFormat
        {
            get
            {
                // The vault lookup runs only on a read while the field is null; after that the
                // cached result is returned.
                if (_dateFormat == null)
                {
                    _dateFormat = DBDateFormatter.GetDBDateFormat(_vaultName);
                }
                return _dateFormat;
            }
        }

        /// <summary>
        /// Created on first read, so the getter never returns null; assigning null through the
        /// setter just makes the next read create a fresh empty dictionary.
        /// </summary>
        public Dictionary<int, string> ValidationErrors
        {
            get
            {
                if (this._validationErrors == null)
                {
                    this._validationErrors = new Dictionary<int, string>();
                }
                return this._validationErrors;
            }
            set { this._validationErrors = value; }
        }
        public Dictionary<int, string> GlobalValidationErrors
        {
            get
            {
                if (this._globalValidationErrors == null)
                {
                    this._globalValidationErrors = new Dictionary<int, string>();
                }
                return this._globalValidationErrors;
            }
            set { this._globalValidationErrors = value; }
        }

        /// <summary>
        /// Controls that update all configurations go to the global dictionary, others to the
        /// per-configuration one. Both are keyed by VariableID, so Dictionary.Add throws if that
        /// variable already has an error in the chosen dictionary.
        /// </summary>
        private void AddValidationError(Control control, string error)
        {
            if (control.UpdatesAllConfigurations)
            {
                GlobalValidationErrors.Add(control.VariableID, error);

            }
            else
            {
                ValidationErrors.Add(control.VariableID, error);
            }
        }

        /// <summary>
        /// Keys are numeric date style codes. Most codes from 102 up repeat the code 100 lower with
        /// a four-digit year, e.g. 4 is "dd.MM.yy" and 104 is "dd.MM.yyyy".
        /// </summary>
        public static Dictionary<int, string> DateCodeFormatMap = new Dictionary<int, string>
        {
            {  1, "MM/dd/yy" }, // USA
		{  2, "yy.MM.dd" }, // ANSI
		{  3, "dd/MM/yy" }, // British French
		{  4, "dd.MM.yy" }, // German
		{  5, "dd-MM-yy" }, // Italian
		{  6, "dd MMM yy" },
			{  7, "MMM dd, yy" },
			{ 10, "MM-dd-yy" }, // usa
		{ 11, "yy/MM/dd" },// Japanese
		{ 12, "yyMMdd" }, // ISO norm
		{102, "yyyy.MM.dd"}, // ANSI
		{103, "dd/MM/yyyy"}, // British French
		{104, "dd.MM.yyyy"},// German
		{105, "dd-MM-yyyy"}, // Italian
		{106, "dd MMM yyyy"},
			{107, "MMM dd, yyyy"},
			{110, "MM-dd-yyyy"},// usa
		{111, "yyyy/MM/dd"},// Japan
		{112, "yyyyMMdd"},// iso
		{120, "yyyy-MM-dd"},// isod
		};
        /// <summary>
        /// Returns true when the value is acceptable. validValue gets the converted form: a short
        /// date string, "1"/"0", a float, an int or the raw string. It stays null for blank date
        /// and numeric input, and for boolean text that is not true/false, 1/0 or yes/no.
        /// </summary>
        public bool ConvertAndValidate(string value, Control control, out object validValue)
        {
            int controlId = control.VariableID;
            // The branch is picked from the vault variable's type; control.Type only matters for
            // untyped or text variables, just below.
            EdmVariableType controlType = control.Variable.VariableType;

            if (controlType == EdmVariableType.EdmVarType_NoType || controlType == EdmVariableType.EdmVarType_Text)
            {
                // If the type is set to boolean, just skip all the dancing and go back to
                // the boolean type in the meta-data.
                if (control.Type == "bool")
                {
                    controlType = EdmVariableType.EdmVarType_Bool;
                }
            }


            validValue = null;
            // Any exception in the conversions or checks lands in the catch and yields false. This
            // includes the unboxing casts of the limits to float? or int?, which throw when
            // GetValidation returns a different boxed type.
            try
            {
                switch (controlType)
                {
                    case EdmVariableType.EdmVarType_Date:
                        System.DateTime? dateValue;

                        if (!string.IsNullOrEmpty(value))
                        {
                            if (!TryConvertDate(value, out dateValue))
                            {
                                AddValidationError(control, GetString("Dialogs.DataCard.Validation.InvalidDate"));
                                return false;
                            }
                            // Stored in the current thread culture's short date pattern, not in
                            // DateFormat, e.g. "26.11.2019" parsed with "dd.MM.yyyy" becomes
                            // "11/26/2019" under en-US; any time part is dropped.
                            validValue = ((System.DateTime)dateValue).ToShortDateString();
                        }
                        else
                        {
                            // A blank date is accepted as an empty value and gets no error.
                            validValue = null;
                        }
                        return true;
                    case EdmVariableType.EdmVarType_Bool:
                        bool boolValue;
                        if (TryConvertBool(value, out boolValue))
                        {
                            // Stored as the strings "1" or "0", not as a bool.
                            validValue = (boolValue) ? "1" : "0";
                        }
                        return true;
                    case EdmVariableType.EdmVarType_Float:
                        // Blank input is accepted before the limits are even read.
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            return true;
                        }
                        object lengthMin;
                        object lengthMax;
                        float floatValue;

                        // A null limit is treated by ValidateNumericSize as no bound on that side.
                        control.GetValidation(out lengthMin, out lengthMax);

                        if (TryConvertFloat(value, out floatValue))
                        {
                            // validValue is set before the range check, so a number rejected as
                            // out of range still comes back in validValue.
                            validValue = floatValue;
                            return ValidateNumericSize(control, floatValue, (float?)lengthMin, (float?)lengthMax);
                        }
                        else
                        {
                            AddValidationError(control, GetString("Dialogs.DataCard.Validation.ValueNotNumeric"));
                            return false;
                        }
                    case EdmVariableType.EdmVarType_Int:
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            return true; 
                        }
                        int intValue;

                        control.GetValidation(out lengthMin, out lengthMax);

                        if (TryConvertInteger(value, out intValue))
                        {
                            validValue = intValue;
                            return ValidateNumericSize(control, intValue, (int?)lengthMin, (int?)lengthMax);
                        }
                        else
                        {
                            // The message is formatted with the raw input text.
                            AddValidationError(control, string.Format(GetString("Dialogs.DataCard.Validation.ValueNotInteger"), value));
                            return false;
                        }
                    default:
                        // Every remaining variable type is handled as text: the value passes
                        // through unchanged and only its length is checked.
                        controlType = control.GetValidation(out lengthMin, out lengthMax);

                        validValue = value;
                        return ValidateStringLength(control, value, (int?)lengthMin, (int?)lengthMax);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions are always filed in ValidationErrors by control ID, even for controls
                // that update all configurations.
                ValidationErrors.Add(controlId, ex.Message);
            }
            validValue = null;
            return false;
        }

        private bool TryConvertBool(string value, out bool boolValue)
        {
            // Boolean.TryParse takes "true"/"false" in any case; the fallbacks take exact "1"/"0"
            // and "yes"/"no" in any case, with no trimming.
            if (!Boolean.TryParse(value, out boolValue))
            {
                //some people refuse to use proper true and false, instead using 0 and 1
                if (value == "1")
                {
                    boolValue = true;
                    return true;
                }
                if (value == "0")
                {
                    boolValue = false;
                    return true;
                }

                //Others like Yes and No
                if (value.ToLower() == "yes")
                {
                    boolValue = true;
                    return true;
                }
                if (value.ToLower() == "no")
                {
                    boolValue = false;
                    return true;
                }
                return false;
            }
            return true;
        }

        public bool TryConvertDate(string value, out DateTime? dateValue)
        {
            dateValue = null;

            if (value == null)
            {
                dateValue = null;
                return false;
            }

            // Four parsers are tried in turn, stopping at the first success. The first two are
            // exact parses with Culture, using DateFormat and then Settings.DateFormat. The third
            // is an exact parse of the vault's database format with the invariant culture. The
            // last is a free TryParse in the current culture. The first read of DateFormat may
            // itself query the vault.
            if (!DateTime.TryParseExact(value, DateFormat, Culture, DateTimeStyles.None, out DateTime dateTimeValue))
            {
                // Special case, leave this as a fail safe since different metadata settings exposed through Register -> control
                if (!DateTime.TryParseExact(value, Settings.DateFormat, Culture, DateTimeStyles.None, out dateTimeValue))
                {
                    
                    // Special case?  Sometimes data comes back in the format of the DB cache settings
                    if (!DateTime.TryParseExact(value, DBDateFormatter.GetDBDateFormat(_vaultName), CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeValue))
                    {

                        // Another level deeper, some custom properties hold values like "11/26/19 12:09:20"
                        if (!DateTime.TryParse(value, out dateTimeValue))
                        {
                            return false;
                        }   
                    }
                }
               

            }
            // Any time part parsed by the last fallback is kept in dateValue.
            dateValue = dateTimeValue;
            return true;
        }

        private bool TryConvertFloat(string value, out float floatValue)
        {
            // Parsing is delegated to LocalizableValue using this validator's Culture.
            LocalizableValue localizableValue = new LocalizableValue(value, Culture);

            if (localizableValue.TrySingle(out floatValue))
            {
                return true;
            }
            return false;
        }

        private bool TryConvertInteger(string value, out int intValue)
        {
            LocalizableValue localizableValue = new LocalizableValue(value, Culture);

            if (localizableValue.TryInt(out intValue))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// With a single limit, the values are arranged so that one test, comparableMax &lt;
        /// comparableMin, covers both cases. Min only: value sits in the max slot, e.g. min 5 and
        /// value 3 gives BelowMin. Max only: value sits in the min slot, e.g. max 10 and value 12
        /// gives OverMax.
        /// </summary>
        private bool ValidateNumericSize(Control control, IComparable value, IComparable min, IComparable max)
        {
            SizeResult verificationResult = SizeResult.NoConstraints;
            IComparable comparableMax = null;
            IComparable comparableMin = null;
            SizeResult errorOnTest = SizeResult.Valid;

            // No limits on either side means the value passes without any comparison.
            if (min == null && max == null)
            {
                verificationResult = SizeResult.NoConstraints;
                return true;
            }

            if (max == null)
            {
                comparableMax = value;
                comparableMin = min;
                errorOnTest = SizeResult.BelowMin;
            }
            else if (min == null)
            {
                comparableMax = max;
                comparableMin = value;
                errorOnTest = SizeResult.OverMax;
            }

            // When both limits are present, one combined test reports OutsideRange instead of
            // naming the side that failed.
            if (min != null && max != null)
            {
                if ((value.CompareTo(max) >= 0) || (value.CompareTo(min) <= 0))
                {
                    verificationResult = SizeResult.OutsideRange;
                }
            }
            else if (comparableMax.CompareTo(comparableMin) < 0)
            {
                verificationResult = errorOnTest;
            }

            // NoConstraints and Valid pass. Every other result records a message formatted with
            // the relevant limit or limits and returns false.
            switch (verificationResult)
            {
                case SizeResult.NoConstraints:
                case SizeResult.Valid:
                    return true;
                case SizeResult.BelowMin:
                    AddValidationError(control, string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.NumberTooSmall"), min));
                    break;
                case SizeResult.OverMax:
                    AddValidationError(control, string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.NumberTooLarge"), max));
                    break;
                case SizeResult.OutsideRange:
                    AddValidationError(control, string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.NumberOutOfRange"), min, max));
                    break;
            }
            return false;
        }

        /// <summary>
        /// Null or empty text counts as length 0, so a minimum can reject a blank entry. Unlike the
        /// numeric check, each one-sided case compares the length straight against its own limit.
        /// </summary>
        private bool ValidateStringLength(Control control, string value, int? min, int? max)
        {
            int valueLength = 0;
            if (!string.IsNullOrEmpty(value))
            {
                valueLength = value.Length;
            }
            SizeResult verificationResult = SizeResult.Valid;

            if ((min == null) && (max == null))
            {
                verificationResult = SizeResult.NoConstraints;
            }
            else if (max == null)
            {
                if (valueLength.CompareTo(min) <= 0)
                {
                    verificationResult = SizeResult.BelowMin;
                }
            }
            else if (min == null)
            {
                if (valueLength.CompareTo(max) >= 0)
                {
                    verificationResult = SizeResult.OverMax;
                }
            }
            else if ((valueLength.CompareTo(max) >= 0) || (valueLength.CompareTo(min) <= 0))
            {
                verificationResult = SizeResult.OutsideRange;
            }

            // The outcome maps to messages the same way as in ValidateNumericSize, with length
            // wording instead of number wording.
            switch (verificationResult)
            {
                case SizeResult.NoConstraints:
                case SizeResult.Valid:
                    return true;
                case SizeResult.BelowMin:
                    AddValidationError(control, string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.LengthTooShort"), min));
                    break;
                case SizeResult.OverMax:
                    AddValidationError(control, string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.LengthTooLong"), max));
                    break;
                case SizeResult.OutsideRange:
                    AddValidationError(control, string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.LengthOutOfRange"), min, max));
                    break;
            }
            return false;
        }
    }
}
