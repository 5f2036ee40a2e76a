/*
 * Pairs a Variable with its raw value and builds a display string, cached after first use. The
 * base class formats the value in the culture named by the "Locale.Code" localized string. Sorting
 * compares variable names with string.CompareTo, which is culture-sensitive. DateVariableValue
 * parses the value into a DateTime on demand and offers both a fixed-pattern date string and a
 * display string.
 */
namespace EPDMCompanionMVC.Services.DataCard
{
    using EPDMCompanionMVC.Utilities;
    using System;

	public class VariableValue : IComparable<VariableValue>
    {
        [System.Web.Script.Serialization.ScriptIgnore]
        public Variable variable;
        public object value = null;
        private string _displayValue = null;
        public VariableValue(Variable variable)
        {
            this.variable = variable;
        }
        public int variableId
        {
            get { return variable.ID; }
        }
        public virtual string displayValue
        {
            get
            {
                // The cached text is built once, so a later change to value does not appear in
                // displayValue.
                if (_displayValue == null)
                {
                    System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Locale.Code"));

                    EPDMCompanionMVC.Localization.LocalizableValue lValue = new EPDMCompanionMVC.Localization.LocalizableValue(value, cultureInfo);
                    _displayValue = lValue.ToString();
                }
                return _displayValue;
            }
        }

        public int CompareTo(VariableValue other)
        {
            return this.variable.Name.CompareTo(other.variable.Name);
        }
    }

    public class DateVariableValue : VariableValue
    {
        private LocalizedValidator validator;
        public string format;
        private DateTime? _date = null;
        private string _displayValue = null;

        /// <summary>
        /// Returns null when value is missing or cannot be parsed. Because _date stays empty, each
        /// read then tries to parse again.
        /// </summary>
        public string date
        {
            get
            {
                if (!this._date.HasValue)
                {
                    this.initialize();
                }

                if (this._date.HasValue)
                {
                    // The fixed pattern with invariant culture keeps this string the same in every
                    // locale, unlike displayValue.
                    return this._date.Value.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }
        }

        public DateVariableValue(Variable variable, LocalizedValidator localizedValidator): base(variable)
        {
            this.validator = localizedValidator;
            // format stays null when the validator has no date format, and initialize then falls
            // back to round-trip UTC output.
            if (!string.IsNullOrEmpty(localizedValidator.DateFormat))
            {
                this.format = localizedValidator.DateFormat;
            }
        }

        /// <summary>
        /// Separate from the base class's private cache. Null value gives null without parsing, and
        /// a failed parse also leaves the result null.
        /// </summary>
        public override string displayValue
        {
            get
            {
                if (this.value != null)
                {
                    if (this._displayValue == null)
                    {
                        this.initialize();
                    }
                    return this._displayValue;
                }
                return null;
            }
        }
        private void initialize()
        {
            if (this.value != null)
            {
                string value = this.value.ToString();
                if(!string.IsNullOrEmpty(value))
                {
                    if (this.value is DateTime)
                    {
                        this._date = (DateTime)this.value;
                    }
                    else
                    {
                        // Values that are not DateTime are converted as strings by the validator.
                        // On failure _date stays null and no display text is set.
                        this.validator.TryConvertDate(value, out this._date);
                    }

                    if(this._date.HasValue)
                    {
                        if (!string.IsNullOrEmpty(this.format))
                        {
                            this._displayValue = this._date.Value.ToString(this.format);
                        }
                        else
                        {
                            // "o" gives the round-trip ISO 8601 form. ToUniversalTime treats an
                            // unspecified kind as local time before converting.
                            this._displayValue = this._date.Value.ToUniversalTime().ToString("o");
                        }
                    }
                }
            }
        }
        
    }
}
