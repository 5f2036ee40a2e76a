/*
 * Names the data-card control kinds as string constants, and lists size-check outcomes and card
 * layouts as zero-based enums.
 */
using System;
using System.Web;

namespace EPDMCompanionMVC.Services.DataCard
{
	/// <summary>
	/// Holds only string constants; separate from the Models.ControlType enum despite the shared
	/// name.
	/// </summary>
	public struct ControlType {
		public const string Boolean = "bool";
		public const string ComboBox = "combobox";
		public const string ComboBoxList = "comboboxlist";
		public const string Date = "date";
		public const string Dropdown = "dropdown";
		/// <summary>
		/// The only mixed-case value here.
		/// </summary>
		public const string ExpandableEdit = "expandableEdit";
		public const string Frame = "frame";
		public const string Listbox = "listbox";
		public const string Numeric = "numeric";
		public const string Other = "other";
		public const string Radio = "radio";
		public const string Tab = "tab";
		public const string Text = "text";
	}
	public enum SizeResult
	{
		NoConstraints,
		BelowMin,
		OverMax,
		OutsideRange,
		Valid
	};

	public enum WebCardView
  {
    Flat,
    Tree
  }
}
