/*
 * Holds a snapshot of a vault variable's id, name, types and flag bits, and decodes the flags into
 * boolean properties. Editability comes from application settings by variable name.
 */
namespace EPDMCompanionMVC.Services.DataCard
{
	using EPDM.Interop.epdm;
	using EPDMCompanionMVC.AppVault;
    using EPDMCompanionMVC.Utilities;
    using System;

	public class Variable
	{
		public Variable(IEdmVariable5 v)
		{
			this.Flags = v.Flags;
			this.ID = v.ID;
			this.Name = v.Name;
			this.ObjectType = v.ObjectType;
			this.VariableType = v.VariableType;
		}

		public int Flags { get; set; }

		public int ID { get; set; }

		public string Name { get; set; }

		public EdmObjectType ObjectType { get; set; }

		public EdmVariableType VariableType { get; set; }

		public bool VersionFree
		{
			get
			{
				int f = this.Flags;

				// True if either the 4 or the 8 bit is set. For example, Flags 6 gives VersionFree
				// and Mandatory true and Unique false.
				return ((f & FLAG_VERSION_FREE_UPDATE_ALL) == FLAG_VERSION_FREE_UPDATE_ALL) ||
					((f & FLAG_VERSION_FREE_UPDATE_LATEST) == FLAG_VERSION_FREE_UPDATE_LATEST);
			}
		}

		public bool Mandatory
		{
			get
			{
				return ((this.Flags & FLAG_MANDATORY) == FLAG_MANDATORY);
			}
		}

		public bool Unique
		{
			get
			{
				return ((this.Flags & FLAG_UNIQUE) == FLAG_UNIQUE);
			}
		}

		public bool CanEdit
		{
			get
			{
				// Looked up by Name on every read, so a renamed variable follows its settings
				// entry under the new name.
				return Settings.DataCardCanEdit(Name);
			}
		}
		private static int FLAG_VERSION_FREE_UPDATE_ALL = 4;

		private static int FLAG_VERSION_FREE_UPDATE_LATEST = 8;

		private static int FLAG_MANDATORY = 2;

		private static int FLAG_UNIQUE = 1;
	}
}
