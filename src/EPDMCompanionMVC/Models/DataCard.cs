/*
 * Builds a view model of a vault file's data card for each of the file's configurations, reading
 * the card's controls, their variables and the current values through the vault interop API. The
 * DataCard constructor walks the card's controls once and resolves each one to a variable. It then
 * reads values per configuration through a variable enumerator and fills date values from a batch
 * listing whose columns are the date variables in control order. Each configuration becomes a
 * DataCardConf tab holding sorted DataCardControl entries. DataCardControl maps a variable and
 * control pair to a UI control type, normalizes values, tracks edits and checks input against the
 * control's limits, while DataCard answers lock and edit questions from the wrapped file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Utilities;

namespace EPDMCompanionMVC.Models
{
	public class DataCard
	{
		/// <summary>
		/// Private, so instances come only from code inside this class; the file's Vault must
		/// support IEdmVault8, since vault8 is used without a null check.
		/// </summary>
		private DataCard(IEdmCard6 card, FileListModel file)
		{
			this.file = file;
			IEdmVault8 vault8 = file.File.Vault as IEdmVault8;

			// The version 10 enumerator is preferred; the version 9 one is fetched only when the
			// cast fails, and exactly one of the two is used for reads and for the final
			// CloseFile.
			IEdmEnumeratorVariable10 varEnum10 = file.File.GetEnumeratorVariable("") as IEdmEnumeratorVariable10;
			IEdmEnumeratorVariable9 varEnum9 = null;
			if (varEnum10 == null)
			{
				varEnum9 = (file.File.GetEnumeratorVariable("") as IEdmEnumeratorVariable9);
			}
			IEdmVariableMgr7 variableMgr = vault8.CreateUtility(EdmUtility.EdmUtil_VariableMgr) as IEdmVariableMgr7;
			StringBuilder dateColumnNames = new StringBuilder();
			EdmListCol[] variables = null;
			EdmListFile[] variableValues = null;
			// The batch listing below is registered for this first configuration only.
			string configuration = file.Configurations[0];
			IEdmBatchListing2 batchListing = vault8.CreateUtility(EdmUtility.EdmUtil_BatchList) as IEdmBatchListing2;
			Tabs = new List<DataCardConf>();
			IEdmPos5 controlPosition = card.GetFirstControlPosition();
			List<Tuple<IEdmCardControl6, IEdmVariable5>> cardControls = new List<Tuple<IEdmCardControl6, IEdmVariable5>>();
			// GetNextControl advances controlPosition, so the continue below still moves the loop
			// forward.
			while (!controlPosition.IsNull)
			{
				IEdmCardControl6 edmCardControl = (IEdmCardControl6)card.GetNextControl(controlPosition);
				int variableID = edmCardControl.VariableID;
				// Controls not bound to a variable (VariableID 0) are skipped and get no entry.
				if (variableID == 0)
				{
					continue;
				}
				object id = variableID;
				IEdmVariable5 variable = variableMgr.GetVariable(ref id);
				cardControls.Add(new Tuple<IEdmCardControl6, IEdmVariable5>(edmCardControl, variable));
				if (variable.VariableType == EdmVariableType.EdmVarType_Date)
				{
					// Each date variable adds a newline-prefixed name, so the column list for two
					// dates is "\nA\nB", in the same order as cardControls.
					dateColumnNames.Append(string.Format("\n{0}", variable.Name));
				}
			}
			// Queues the file at its Modified value with the first configuration, then lists the
			// date columns and fetches one row; variableValues[0] is that file's row.
			batchListing.AddFileCfg(file.File.ID, file.Modified, 0, configuration, 0);
			batchListing.CreateListEx(dateColumnNames.ToString(), 0, ref variables, null);
			batchListing.GetFiles(ref variableValues);
			// The column data is indexed by dateColumn below. That index advances once per date control
			// that creates a new entry, matching the column order built above.
			string[] fileVars = (string[])variableValues[0].moColumnData;
			foreach (string configName in file.Configurations)
			{
				DataCardConf dataCardConf = new DataCardConf(configName);
				int dateColumn = 0;
				// Several controls can share one variable (for example a radio group); only the
				// first control for a variable creates a DataCardControl.
				foreach (var tuple in cardControls)
				{
					IEdmCardControl6 cardControl = tuple.Item1;
					IEdmVariable5 variable = tuple.Item2;
					int variableID = cardControl.VariableID;
					DataCardControl existingControl = dataCardConf.Controls.Find((DataCardControl v) => v.VariableID == variableID);
					if (existingControl != null)
					{
						if (cardControl.ControlType == EdmCardControlType.EdmCtrl_RadioButton)
						{
							// Later radio buttons of the same variable only add their names as
							// extra choices to the existing entry.
							existingControl.Choices.Add(cardControl.Name);
						}
					}
					else
					{
						object value = null;
						// A read that raises COMException is ignored, leaving value null so the
						// control still appears with no value.
						try
						{
							if (varEnum10 != null)
							{
								varEnum10.GetVarAsText(variable.Name, configName, file.Folder.ID, out value);
							}
							else
							{
								varEnum9.GetVar(variable.Name, configName, out value);
							}
						}
						catch (COMException)
						{
						}
						DataCardControl newControl = new DataCardControl(dataCardConf, variable, cardControl, value);
						if (newControl.VersionFreeVariable)
						{
							HasVersionFreeVariable = true;
						}
						dataCardConf.Controls.Add(newControl);
						if (variable.VariableType == EdmVariableType.EdmVarType_Date)
						{
							// The date read from the batch listing replaces the value read above,
							// without marking the control modified.
							newControl.SetInitialValue(fileVars[dateColumn]);
							dateColumn++;
						}
					}
				}
				dataCardConf.Controls.Sort();
				Tabs.Add(dataCardConf);
			}
			// Tabs are sorted by configuration name, so the tab for an empty name comes before
			// named ones.
			Tabs.Sort();
			// The enumerator that was used for reading is closed; when both are null the call at
			// the end throws.
			if (varEnum10 != null)
			{
				varEnum10.CloseFile(true);
				return;
			}
			varEnum9.CloseFile(true);
		}

		public List<DataCardConf> Tabs { get; private set; }

		public bool HasVersionFreeVariable
		{
			get
			{
				return _HasVersionFreeVariable;
			}
			private set
			{
				_HasVersionFreeVariable = value;
			}
		}

		/// <summary>
		/// Asks the folder for the right only on first use and caches it in the nullable field;
		/// later reads return the cached result.
		/// </summary>
		public bool CanEditVersionFreeVariable
		{
			get
			{
				if (!_CanEditVersionFreeVariable.HasValue)
				{
					_CanEditVersionFreeVariable = file.Folder.HasRightsEx(1048576, 0);
				}
				return _CanEditVersionFreeVariable.Value;
			}
		}

		/// <summary>
		/// Editing needs both the application setting and a locked file; the public overloads add a
		/// check on who holds the lock.
		/// </summary>
		private bool IsEditable()
		{
			return Settings.AllowDataCardEdit && file.Locked;
		}

		public bool IsLocked
		{
			get
			{
				return file.Locked;
			}
		}

		/// <summary>
		/// True only when the file is locked and the lock is not held by the given user.
		/// </summary>
		public bool IsLockedBySomeoneElse(string username)
		{
			return file.Locked && !file.IsLockedByMe(username);
		}

		public bool IsEditable(string username)
		{
			return IsEditable() && file.IsLockedByMe(username);
		}

		/// <summary>
		/// Same test as the username overload, but compares the lock owner's numeric ID.
		/// </summary>
		public bool IsEditable(int userId)
		{
			return IsEditable() && file.File.LockedByUserID == userId;
		}

		private bool _HasVersionFreeVariable;

		/// <summary>
		/// Null until CanEditVersionFreeVariable is first read.
		/// </summary>
		private bool? _CanEditVersionFreeVariable;

		private FileListModel file;
	}

	public class DataCardConf : IComparable<DataCardConf>
	{
		public DataCardConf(string name)
		{
			Name = name;
			// A configuration with no name (null or "") is labelled "Variables".
			DisplayName = (string.IsNullOrEmpty(name) ? "Variables" : name);
			Controls = new List<DataCardControl>();
		}

		public string DisplayName { get; private set; }

		public string Name { get; private set; }

		public List<DataCardControl> Controls { get; private set; }

		public int CompareTo(DataCardConf other)
		{
			return string.Compare(Name, other.Name);
		}
	}

	public class DataCardControl : IComparable<DataCardControl>
	{
		public DataCardControl(DataCardConf conf, IEdmVariable5 variable, IEdmCardControl6 control, object value)
		{
			this.conf = conf;
			this.variable = variable;
			this.control = control;
			this.value = value;
			// Choices always begin with an empty entry and this control's own name; radio buttons
			// that share the variable append more.
			Choices = new List<string>();
			Choices.Add("");
			Choices.Add(control.Name);
		}

		public string DisplayID
		{
			get
			{
				// Prefixes "c" to the tab label and variable name, for example
				// "cVariables.Part_No".
				return string.Format("c{0}.{1}", conf.DisplayName, VariableName);
			}
		}

		public string DisplayValue
		{
			get
			{
				// Formats the raw stored value, not the normalized Value, in the culture named by
				// the localized "Locale.Code" string.
				CultureInfo culture = new CultureInfo(LocalizationManager.GetLocalizedString("Locale.Code"));
				return new LocalizableValue(value, culture).ToString();
			}
		}

		public string HtmlControlID
		{
			get
			{
				// Underscores become hyphens first so the underscores added next are not
				// rewritten: "cVariables.Part_No" becomes "cVariables_Part-No", and a tab named
				// "@" gives "c__Description".
				return DisplayID.Replace('_', '-').Replace('@', '_').Replace(' ', '_').Replace('.', '_');
			}
		}

		public int VariableID
		{
			get
			{
				return variable.ID;
			}
		}

		public string VariableName
		{
			get
			{
				return variable.Name;
			}
		}

		public EdmVariableType VariableType
		{
			get
			{
				return variable.VariableType;
			}
		}

		public ControlType Type
		{
			get
			{
				EdmCardControlType controlType = control.ControlType;
				// The variable type decides first and the control type refines it; any pair not
				// matched here, such as a combo box without edit on a date, falls to Other.
				switch (variable.VariableType)
				{
				case EdmVariableType.EdmVarType_Int:
				case EdmVariableType.EdmVarType_Float:
					return ControlType.Numeric;
				case EdmVariableType.EdmVarType_Text:
					if (controlType == EdmCardControlType.EdmCtrl_Edit || controlType == EdmCardControlType.EdmCtrl_ComboboxEdit)
					{
						return ControlType.Text;
					}
					if (controlType == EdmCardControlType.EdmCtrl_RadioButton)
					{
						return ControlType.Radio;
					}
					if (controlType == EdmCardControlType.EdmCtrl_CheckBox)
					{
						return ControlType.Boolean;
					}
					break;
				case EdmVariableType.EdmVarType_Date:
					if (controlType == EdmCardControlType.EdmCtrl_Edit || controlType == EdmCardControlType.EdmCtrl_Date)
					{
						return ControlType.Date;
					}
					break;
				case EdmVariableType.EdmVarType_Bool:
					if (controlType == EdmCardControlType.EdmCtrl_CheckBox)
					{
						return ControlType.Boolean;
					}
					break;
				}
				return ControlType.Other;
			}
		}

		public bool ReadOnly
		{
			get
			{
				bool controlReadOnly = control.IsReadOnly;
				bool settingsAllowEdit = Settings.DataCardCanEdit(VariableName);
				// Other controls are always read-only, as are those the card marks read-only or
				// the settings do not allow for this variable name.
				return controlReadOnly || !settingsAllowEdit || Type == ControlType.Other;
			}
		}

		public bool IsGlobal
		{
			get
			{
				return control.UpdatesAllConfigurations;
			}
		}

		public bool Modified { get; set; }

		public bool Mandatory
		{
			get
			{
				// Reads bit value 2 of the variable's Flags.
				return (variable.Flags & 2) > 0;
			}
		}

		/// <summary>
		/// Null and "" count as the same value, so replacing null with "" or "" with null is not a
		/// modification.
		/// </summary>
		private bool IsModified(object newValue)
		{
			if (newValue == null && Value == null)
			{
				return false;
			}
			if (newValue != null && Value != null)
			{
				return !Value.Equals(newValue);
			}
			if (newValue != null && Value == null)
			{
				return !"".Equals(newValue);
			}
			if (newValue == null && Value != null)
			{
				return !"".Equals(Value);
			}
			return !Value.Equals(newValue);
		}

		public object Value
		{
			get
			{
				// Normalizes the raw value by control type; other types return it unchanged.
				switch (Type)
				{
				case ControlType.Boolean:
					if (value == null)
					{
						return false;
					}
					if (value is int)
					{
						return (int)value != 0;
					}
					// An int is true when nonzero and a string when it is not "0", so "1" gives
					// true and "0" gives false; null and any other type give false.
					return value is string && value.ToString() != "0";
				case ControlType.Date:
				{
					if (value == null)
					{
						return "";
					}
					DateTime date;
					string text = value.ToString();
					if (value is DateTime)
					{
						date = (DateTime)value;
					}
					else if (!DateTime.TryParseExact(text, Settings.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && !DateTime.TryParseExact(text, DBDateFormatter.GetDBDateFormat(variable.Vault.Name), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && !DateTime.TryParse(text, out date))
					{
						return text;
					}
					return date.ToString(Settings.DateFormat, CultureInfo.InvariantCulture);
				}
				default:
					return value;
				}
			}
			set
			{
				// Compares against the normalized Value before storing, so setting the same value
				// again clears Modified.
				Modified = IsModified(value);
				this.value = value;
			}
		}

		/// <summary>
		/// Stores the value without touching Modified, for values loaded when the card is built.
		/// </summary>
		public void SetInitialValue(string value)
		{
			this.value = value;
		}

		public int CompareTo(DataCardControl other)
		{
			// Controls within a tab are ordered by variable name.
			return VariableName.CompareTo(other.VariableName);
		}

		public List<string> Choices { get; private set; }

		public bool VersionFreeVariable
		{
			get
			{
				// True when either bit value 4 or bit value 8 of Flags is set.
				int flags = variable.Flags;
				int updateAll = flags & 4;
				int updateLatest = flags & 8;
				return updateAll == 4 || updateLatest == 8;
			}
		}

		public bool ValidateSize(out string message)
		{
			message = null;
			object min;
			object max;
			// The control's own validation type picks the check; any type other than text, integer
			// or float passes with no message.
			EdmVariableType validation = control.GetValidation(out min, out max);
			switch (validation)
			{
			case EdmVariableType.EdmVarType_Text:
				return ValidateStringLength(min, max, out message);
			case EdmVariableType.EdmVarType_Int:
			case EdmVariableType.EdmVarType_Float:
				return ValidateNumericSize(min, max, out message);
			default:
				return true;
			}
		}

		public bool ConvertFloat(string value, out float floatValue, out string message)
		{
			// Parses with the culture named by "Locale.Code"; on failure message holds the
			// localized not-numeric text and floatValue is whatever TrySingle left.
			CultureInfo culture = new CultureInfo(LocalizationManager.GetLocalizedString("Locale.Code"));
			LocalizableValue localizableValue = new LocalizableValue(value, culture);
			message = null;
			if (localizableValue.TrySingle(out floatValue))
			{
				return true;
			}
			message = LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.ValueNotNumeric");
			return false;
		}

		public bool ConvertDouble(string value, out double doubleValue, out string message)
		{
			CultureInfo culture = new CultureInfo(LocalizationManager.GetLocalizedString("Locale.Code"));
			LocalizableValue localizableValue = new LocalizableValue(value, culture);
			message = null;
			if (localizableValue.TryDouble(out doubleValue))
			{
				return true;
			}
			message = LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.ValueNotNumeric");
			return false;
		}

		public bool ConvertInteger(string value, out int intValue, out string message)
		{
			CultureInfo culture = new CultureInfo(LocalizationManager.GetLocalizedString("Locale.Code"));
			LocalizableValue localizableValue = new LocalizableValue(value, culture);
			message = null;
			if (localizableValue.TryInt(out intValue))
			{
				return true;
			}
			// Unlike the float and double versions, the failure message includes the rejected
			// input.
			message = string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.ValueNotInteger"), value);
			return false;
		}

		public bool ValidateMandatory(string value, out string message)
		{
			message = null;
			// A non-mandatory variable passes even when empty; a mandatory one fails on null,
			// empty or whitespace-only input.
			if (!Mandatory)
			{
				return true;
			}
			if (string.IsNullOrWhiteSpace(value))
			{
				message = LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.MandatoryValue");
				return false;
			}
			return true;
		}

		private static bool Validate<T>(T arg1, T arg2, compareTo<T> comparison) where T : IComparable
		{
			return !comparison(arg1, arg2);
		}

		private bool ValidateNumericSize(object min, object max, out string message)
		{
			DataCardControl.SizeResult sizeResult = DataCardControl.SizeResult.NoConstraints;
			object upper = null;
			object lower = null;
			DataCardControl.SizeResult failedResult = DataCardControl.SizeResult.Valid;
			// With one bound, the pair is set up so that upper must not be below lower: with min
			// 5, no max and value 3, upper is 3 and lower is 5, so the result is BelowMin.
			if (min == null && max == null)
			{
				sizeResult = DataCardControl.SizeResult.NoConstraints;
			}
			else if (max == null)
			{
				upper = value;
				lower = min;
				failedResult = DataCardControl.SizeResult.BelowMin;
			}
			else if (min == null)
			{
				upper = max;
				lower = value;
				failedResult = DataCardControl.SizeResult.OverMax;
			}
			LocalizableValue localizableValue = new LocalizableValue(value);
			if (variable.VariableType == EdmVariableType.EdmVarType_Int)
			{
				if (min != null && max != null)
				{
					// With both bounds, an integer value of 12 against min 1 and max 10 exceeds
					// max and yields OutsideRange.
					if (localizableValue.ToInt32().CompareTo((int)max) > 0 || localizableValue.ToInt32().CompareTo((int)min) < 0)
					{
						sizeResult = DataCardControl.SizeResult.OutsideRange;
					}
				}
				else if (Convert.ToInt32(upper) < Convert.ToInt32(lower))
				{
					sizeResult = failedResult;
				}
			}
			else if (variable.VariableType == EdmVariableType.EdmVarType_Float)
			{
				if (min != null && max != null)
				{
					// Bounds are compared as the card boxes them, as floats, so a value equal to a
					// bound matches it.
					float number = localizableValue.ToSingle();
					if (number.CompareTo(Convert.ToSingle(max)) > 0 || number.CompareTo(Convert.ToSingle(min)) < 0)
					{
						sizeResult = DataCardControl.SizeResult.OutsideRange;
					}
				}
				else if (!(Convert.ToSingle(upper) >= Convert.ToSingle(lower)))
				{
					sizeResult = failedResult;
				}
			}
			message = null;
			switch (sizeResult)
			{
			case DataCardControl.SizeResult.NoConstraints:
			case DataCardControl.SizeResult.Valid:
				return true;
			case DataCardControl.SizeResult.BelowMin:
				// Each failure message is formatted with the bound or bounds that were set;
				// NoConstraints and Valid return true with a null message.
				message = string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.NumberTooSmall"), min);
				break;
			case DataCardControl.SizeResult.OverMax:
				message = string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.NumberTooLarge"), max);
				break;
			case DataCardControl.SizeResult.OutsideRange:
				message = string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.NumberOutOfRange"), min, max);
				break;
			}
			return false;
		}

		private bool ValidateStringLength(object min, object max, out string message)
		{
			// Length is taken from the normalized Value, and a null or non-string value counts as
			// length 0.
			string text = Value as string;
			int length = 0;
			if (!string.IsNullOrEmpty(text))
			{
				length = text.Length;
			}
			DataCardControl.SizeResult sizeResult = DataCardControl.SizeResult.Valid;
			// When both bounds are null, the max == null branch below still runs, but comparing to
			// a null min returns a positive result, so NoConstraints is kept.
			if (min == null && max == null)
			{
				sizeResult = DataCardControl.SizeResult.NoConstraints;
			}
			if (max == null)
			{
				if (length.CompareTo(min) < 0)
				{
					sizeResult = DataCardControl.SizeResult.BelowMin;
				}
			}
			else if (min == null)
			{
				if (length.CompareTo(max) > 0)
				{
					sizeResult = DataCardControl.SizeResult.OverMax;
				}
			}
			else if (length.CompareTo(max) > 0 || length.CompareTo(min) < 0)
			{
				sizeResult = DataCardControl.SizeResult.OutsideRange;
			}
			message = null;
			switch (sizeResult)
			{
			case DataCardControl.SizeResult.NoConstraints:
			case DataCardControl.SizeResult.Valid:
				return true;
			case DataCardControl.SizeResult.BelowMin:
				message = string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.LengthTooShort"), min);
				break;
			case DataCardControl.SizeResult.OverMax:
				message = string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.LengthTooLong"), max);
				break;
			case DataCardControl.SizeResult.OutsideRange:
				message = string.Format(LocalizationManager.GetLocalizedString("Dialogs.DataCard.Validation.LengthOutOfRange"), min, max);
				break;
			}
			return false;
		}

		public enum SizeResult
		{
			/// <summary>
			/// NoConstraints and Valid both count as passing; the other three choose which message
			/// is shown.
			/// </summary>
			NoConstraints,
			BelowMin,
			OverMax,
			OutsideRange,
			Valid
		}

		private delegate bool compareTo<T>(T arg1, T arg2) where T : IComparable;

		/// <summary>
		/// Raw value as read from the vault, loaded from the date column, or set by the caller;
		/// Value returns it normalized.
		/// </summary>
		private object value;

		private IEdmVariable5 variable;

		private IEdmCardControl6 control;

		private DataCardConf conf;
	}
}
