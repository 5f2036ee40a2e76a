/*
 * Turns a vault card control into a serializable object that describes one field for a web data
 * card. The private constructor copies identity and layout parent info and fills the attribute
 * dictionary. The public constructor then wraps the bound variable, adds min/max validation, works
 * out the type string, loads alias lists, reads web layout values and finally computes options.
 * The order matters: Variable must be set before the type is worked out, and the type must be
 * known before options, since GetOptions depends on IsListType.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDMCompanionMVC.AppVault;
using EPDMCompanionMVC.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EPDMCompanionMVC.Services.DataCard
{
	public class Control
	{
		private IEdmVariable5 _variable = null;
		private IEdmCardControl7 control = null;
		private int _docId;
		/// <summary>
		/// Runs the private constructor first, so control, _docId and the read-only and update-all
		/// attributes already exist when this body runs.
		/// </summary>
		public Control(IEdmCardControl7 control, IEdmVariable5 variable, int documentID) : this(control, documentID)
		{
            if (variable != null)
            {
                this._variable = variable;
                this.Variable = new Variable(variable);

                object min;
                object max;
                // The bounds come from the card control, not the variable. Each one becomes an
                // attribute only when it is non-null, so a control with just a max gets a "max"
                // key and no "min" key.
                this.GetValidation(out min, out max);
                this.setAttrib(min != null, "min", min);
                this.setAttrib(max != null, "max", max);


            }

			// Needs Variable to be set first. Without a variable, only frames and tabs get a real
			// type and everything else becomes "other".
			this._type = this.GetControlType();

			IEdmCardControlInternal internalControl = this.control as IEdmCardControlInternal;

			if (internalControl != null)
			{
				this.ShowInWeb = internalControl.ShowInWeb;
				
				// The unfiltered alias list (null controlling value). It is replaced below if the
				// control turns out to depend on another variable's value.
				this.List = this.GetAliasList(internalControl, null);

				if (internalControl.ControlledByVariable)
				{
					if (this.Type == "tab")
					{
						if (internalControl.TabControlledByUserName)
						{
							this.IsUserSpecific = true;
						}
						if (internalControl.TabControlledByGroupName)
						{
							this.IsGroupSpecific = true;
						}
					}

					try
					{
						string[] controllingValues;
						// When the control depends on a variable with known values, List is
						// emptied and each controlling value gets its own alias list in Lists. A
						// repeated controlling value makes Add throw; the catch below absorbs that
						// and keeps the entries added so far.
						if (internalControl.ControlledByVariableList(out controllingValues))
						{
							this.List = new List<object>();
							foreach (string controllingValue in controllingValues)
							{
								List<object> list = this.GetAliasList(internalControl, controllingValue);
								if (Lists == null)
								{
									Lists = new Dictionary<string, List<object>>();
								}
								Lists.Add(controllingValue, list);
							}
						}
					}
					catch (Exception ex)
					{
						Console.Write(ex.Message);
					}
				}
			}

			// Layout values come only from the web interface. Without it, -1 and an empty label
			// mark them as unknown.
			IEdmWebCardControlInternal webInterface = control as IEdmWebCardControlInternal;
			if (webInterface != null)
			{
				this.FlatIndex = webInterface.FlatIndex;
				this.FrameID = webInterface.FrameID;
				this.Label = webInterface.Label;
				this.Position = webInterface.Position;
			}
			else
			{
				this.FlatIndex = -1;
				this.FrameID = -1;
				this.Label = "";
				this.Position = -1;
			}

            // Must run after _type is set, because GetOptions returns an empty list unless
            // IsListType is true.
            _options = GetOptions();
		}

        private List<object> _options = new List<object>();
		/// <summary>
		/// Sets control before SetAttributes, which reads this.control to get the controlling
		/// variable id.
		/// </summary>
		private Control(IEdmCardControl7 c, int documentID)
		{
			this.control = c;
			this._docId = documentID;
			this.ID = c.ID;
			this.Name = c.Name;
			this.ObjectType = c.ObjectType;
			this.VariableID = c.VariableID;

			
			this.SetAttributes(c);

			int parentId;
			int pageIndex;

			c.GetParentInfo(out parentId, out pageIndex);

			this.ParentID = parentId;
			this.PageIndex = pageIndex;
		}

		public int ID;

		public int FlatIndex;

		public int FrameID;

		public string Label;

		public string Name;

		public int ParentID;

		public int PageIndex;

		public int Position;

		[System.Web.Script.Serialization.ScriptIgnore]
		public bool ShowInWeb;

		public int VariableID;

		/// <summary>
		/// Maps card control kinds to the type strings sent to the client. Kinds not listed here
		/// resolve to "other" in GetControlType.
		/// </summary>
		private static Dictionary<EdmCardControlType, string> controlTypes = new Dictionary<EdmCardControlType, string>()
		{
			{
				EdmCardControlType.EdmCardControl_DateBox,
				"date"
			},
			{
				EdmCardControlType.EdmCardControl_Checkbox,
				"bool"
			},
			{
				EdmCardControlType.EdmCardControl_EditableText,
				"text"
			},
			{
				EdmCardControlType.EdmCardControl_ListBox,
				"listbox"
			},
			{
				EdmCardControlType.EdmCardControl_ComboBox,
				"combobox"
			},
			{
				EdmCardControlType.EdmCardControl_EditDropdown,
				"dropdown"
			},
			{
				EdmCardControlType.EdmCardControl_EditableCombobox,
				"comboboxlist"
			},
			{
				EdmCardControlType.EdmCardControl_Tab,
				"tab"
			},
			{
				EdmCardControlType.EdmCardControl_Frame,
				"frame"
			},
			{
				EdmCardControlType.EdmCardControl_RadioButton,
				"radio"
			}
		};

		private string _type;

		public string Type
		{
			get
			{
				return this._type;
			}

			set
			{
				this._type = value;
			}
		}

		private List<object> _list;

		public List<object> Options
		{
			get
			{
				return this._options;
			}

			set
			{
				this._options = value;
			}
		}

		public List<object> List
		{
			get
			{
				return this._list;
			}

			set
			{
				this._list = value;
			}
		}

		public Dictionary<string, List<object>> Lists;

		[System.Web.Script.Serialization.ScriptIgnore]
		public bool IsUserSpecific = false;

		[System.Web.Script.Serialization.ScriptIgnore]
		public bool IsGroupSpecific = false;

		/// <summary>
		/// Returns null when the call reports failure or throws. Otherwise each entry is the
		/// displayed string, or a two-element array of displayed value and alias when an alias
		/// exists.
		/// </summary>
		public List<object> GetAliasList(IEdmCardControlInternal internalControl, string value)
		{
			CardListValuesInfo[] info;
			try
			{
				if (internalControl.GetCardListValuesInfo(value, out info))
				{
					List<object> alias = new List<object>();
					foreach (CardListValuesInfo c in info)
					{
						if (string.IsNullOrEmpty(c.mbsAliasValue))
						{
							alias.Add(c.mbsDisplayedValue);
						}
						else
						{
							alias.Add(new string[] { c.mbsDisplayedValue, c.mbsAliasValue });
						}
					}
					return alias;
				}
			}
			catch (Exception)
			{
				// ignore
			}
			return null;
		}

		/// <summary>
		/// A variable's data type takes priority over the control kind. Bool and date variables
		/// always map to "bool" and "date". Other variable types give "expandableEdit" for a
		/// multi-line control, or the controlTypes entry otherwise. For example, a text variable on
		/// a single-line editable text control gives "text", while a checkbox with no variable
		/// gives "other".
		/// </summary>
		private string GetControlType()
		{
			string controlType = null;

			if (Variable != null)
			{
				switch (Variable.VariableType)
				{
					case EdmVariableType.EdmType_Bool:
						controlType = "bool";
						break;

					case EdmVariableType.EdmType_Date:
						controlType = "date";
						break;

					default:
						if (control.IsMultiLine)
						{
							controlType = "expandableEdit";
						}
						else
						{
							// TryGetValue leaves controlType null for an unmapped kind, and the
							// check below turns that into "other".
							controlTypes.TryGetValue(control.ControlType, out controlType);
						}
						break;
				}
			}
			else
			{
				switch (control.ControlType)
				{
					case EdmCardControlType.EdmCardControl_Frame:
						return "frame";

					case EdmCardControlType.EdmCardControl_Tab:
						return "tab";
				}
			}
			if (controlType == null)
			{
				return "other";
			}
			return controlType;
		}

		/// <summary>
		/// Never returns null. List-type controls that are not controlled by another variable first
		/// try the card's alias list. If that is empty or null, they fall back to the variable's
		/// value list for _docId. Every other case gives an empty list.
		/// </summary>
		public List<object> GetOptions()
		{
			string[] list = null;
			if (IsListType)
			{
				try
				{
					IEdmCardControlInternal internalInterface = control as IEdmCardControlInternal;
					if (internalInterface != null && !internalInterface.ControlledByVariable)
					{
						List<object> alias = GetAliasList(internalInterface, null);
						if (alias != null && alias.Count > 0)
						{
							return alias;
						}
						else if (control.GetControlVariableList(_docId, out list))
						{
							List<object> values = new List<object>();
							foreach (string l in list)
							{
								values.Add(l);
							}
							return values;
						}
					}
				}
				catch (COMException)
				{
					// Some selections, that require variable selection, throw COM exceptions
					// because the variable control is "IsReadOnly"
				}
			}
			
			return new List<object>();
		}

		[System.Web.Script.Serialization.ScriptIgnore]
		public bool IsListType
		{
			get
			{
				// These four strings are the only types for which GetOptions loads values.
				return this.Type == "combobox" || this.Type == "comboboxlist" || this.Type == "dropdown"
					|| this.Type == "listbox";
			}
		}

		[System.Web.Script.Serialization.ScriptIgnore]
		public bool IsReadOnly
		{
			get
			{
				return this.getAtrribFlag("IsReadOnly");
			}
		}

		[System.Web.Script.Serialization.ScriptIgnore]
		public bool UpdatesAllConfigurations
		{
			get
			{
				return this.getAtrribFlag("UpdatesAllConfigurations");
			}
		}

		[System.Web.Script.Serialization.ScriptIgnore]
		public EdmObjectType ObjectType { get; set; }

		public Variable Variable { get; set; }

		private Dictionary<string, object> _Attribs = null;

		public Dictionary<string, object> Attribs
		{
			get
			{
				return this._Attribs;
			}
		}

        /// <summary>
        /// Creates the dictionary on first use, so Attribs stays null when no attribute applies.
        /// Add throws on a repeated key, so each name may be set only once per instance.
        /// </summary>
        private void setAttrib(bool add, string attribName, object attribValue)
		{
			if (add)
			{
				if (this._Attribs == null)
				{
					this._Attribs = new Dictionary<string, object>();
				}
				this._Attribs.Add(attribName, attribValue);
			}
		}

		/// <summary>
		/// A missing key leaves attrib null, and Convert.ToBoolean(null) returns false, so absent
		/// flags read as false.
		/// </summary>
		private bool getAtrribFlag(string attribName)
		{
			if (Attribs != null)
			{
				object attrib;
				Attribs.TryGetValue(attribName, out attrib);
				return Convert.ToBoolean(attrib);
			}
			return false;
		}

		private void SetAttributes(IEdmCardControl7 c)
		{
			setAttrib(c.IsReadOnly, "IsReadOnly", true);
			setAttrib(c.UpdatesAllConfigurations, "UpdatesAllConfigurations", true);

			IEdmCardControlInternal internalEdmCardControl = this.control as IEdmCardControlInternal;
			if (internalEdmCardControl != null)
			{
				// Only positive ids are recorded, so zero or negative means no controlling
				// variable.
				int controlledByVariableId = internalEdmCardControl.ControlledByVariableID;
				setAttrib(controlledByVariableId > 0, "ControlledByVariableID", controlledByVariableId);
            }
        }

		/// <summary>
		/// Returns the validation type and fills min/max. Used by the constructor to add the "min"
		/// and "max" attributes.
		/// </summary>
		public EdmVariableType GetValidation(out object min, out object max)
		{
			return this.control.GetValidation(out min, out max);
		}
	}
}
