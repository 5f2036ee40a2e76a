// Stand-in for the vault client API: data cards and their controls. DB-backed: each keeps only
// the vault and its id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal class CardObject : IEdmCard6, IEdmCard7, IEdmCardInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public CardObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int Webview
        {
            get { return Data(c => c.Webview); }
        }

        public IEdmPos5 GetFirstControlPosition()
        {
            return new PosObject(Controls());
        }

        public object GetNextControl(IEdmPos5 poPos)
        {
            return PosObject.Next(poPos);
        }

        // Every control of the card in its stored order, as they are: a tab or frame without a
        // variable comes with VariableID 0 (the caller keeps controls by their variable).
        public void GetAllControlsWithSpecialVal(int lDocumentID, out object[] ppControlsList)
        {
            ppControlsList = Controls().ToArray();
        }

        private List<object> Controls()
        {
            return Data(c => c.Controls.ConvertAll(x => (object)new CardControlObject(vault, x.Id)));
        }

        private T Data<T>(Func<CardData, T> query)
        {
            return vault.Read(d =>
            {
                CardData card = d.Cards.Find(c => c.Id == id);
                if (card == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_CARD_NOT_FOUND);
                }
                return query(card);
            });
        }
    }

    internal class CardControlObject : IEdmCardControl6, IEdmCardControl7, IEdmCardControlInternal, IEdmWebCardControlInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public CardControlObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_CardControl; }
        }

        public EdmCardControlType ControlType
        {
            get { return (EdmCardControlType)Enum.Parse(typeof(EdmCardControlType), "EdmCardControl_" + Data((d, c) => c.Type)); }
        }

        public string Name
        {
            get { return Data((d, c) => c.Name); }
        }

        public bool IsReadOnly
        {
            get { return Data((d, c) => c.ReadOnly); }
        }

        public bool IsMultiLine
        {
            get { return Data((d, c) => c.MultiLine); }
        }

        public bool UpdatesAllConfigurations
        {
            get { return Data((d, c) => c.UpdatesAllConfigurations); }
        }

        public int VariableID
        {
            get { return Data((d, c) => c.VariableId); }
        }

        // The variable's type and the control's bounds, boxed as the type compares them: int for
        // integers and for text (its length), float for decimals; null where the card sets none.
        public EdmVariableType GetValidation(out object poMin, out object poMax)
        {
            object[] result = Data((d, c) =>
            {
                VariableData v = d.FindVariable(c.VariableId);
                EdmVariableType type = VariableObject.TypeOf(v);
                return new object[] { type, Bound(type, c.Min), Bound(type, c.Max) };
            });
            poMin = result[1];
            poMax = result[2];
            return (EdmVariableType)result[0];
        }

        // The card's list of values for the control; false when it has none.
        public bool GetControlVariableList(int lFileID, out string[] ppoStrings)
        {
            ppoStrings = Data((d, c) => c.ListValues.ToArray());
            return ppoStrings.Length > 0;
        }

        // The tab or frame holding the control (0 = the card) and the tab page.
        public void GetParentInfo(out int plParentCtrlID, out int plPageNo)
        {
            int[] info = Data((d, c) => new[] { c.ParentId, c.PageNo });
            plParentCtrlID = info[0];
            plPageNo = info[1];
        }

        // IEdmCardControlInternal: a control driven by a variable (its list per value of that
        // variable), or a tab whose pages are named after users or groups.

        public bool ControlledByVariable
        {
            get { return Data((d, c) => c.ControlledByVariableId != 0 || c.TabControlledByUserName || c.TabControlledByGroupName); }
        }

        public int ControlledByVariableID
        {
            get { return Data((d, c) => c.ControlledByVariableId); }
        }

        // The values of the driving variable that have a list of their own; false when none.
        public bool ControlledByVariableList(out string[] pVariableValues)
        {
            pVariableValues = Data((d, c) => c.ListsByValue.Keys.ToArray());
            return pVariableValues.Length > 0;
        }

        public bool TabControlledByUserName
        {
            get { return Data((d, c) => c.TabControlledByUserName); }
        }

        public bool TabControlledByGroupName
        {
            get { return Data((d, c) => c.TabControlledByGroupName); }
        }

        public bool ShowInWeb
        {
            get { return Data((d, c) => c.ShowInWeb); }
        }

        // The list values (shown as they are: the stand-in's lists have no aliases), or those for a
        // value of the driving variable (pVariableItems); false when none.
        public bool GetCardListValuesInfo(string pVariableItems, out CardListValuesInfo[] pCardListValues)
        {
            pCardListValues = Data((d, c) => (pVariableItems != null && c.ListsByValue.ContainsKey(pVariableItems) ? c.ListsByValue[pVariableItems] : c.ListValues).Select(v => new CardListValuesInfo { mbsDisplayedValue = v, mbsAliasValue = "" }).ToArray());
            return pCardListValues.Length > 0;
        }

        // IEdmWebCardControlInternal: the control's place for the web layout.

        // Its place among the controls of the same parent and page, top to bottom, left to right.
        public int Position
        {
            get
            {
                return Data((d, c) => Card(d).Controls.Where(x => x.ParentId == c.ParentId && x.PageNo == c.PageNo)
                    .OrderBy(x => x.Y).ThenBy(x => x.X).ToList().IndexOf(c));
            }
        }

        // The frame holding the control; 0 when it is not in a frame.
        public int FrameID
        {
            get { return Data((d, c) => Card(d).Controls.Exists(x => x.Id == c.ParentId && x.Type == "Frame") ? c.ParentId : 0); }
        }

        // Its place in the card's flat list (the card's own order).
        public int FlatIndex
        {
            get { return Data((d, c) => Card(d).Controls.IndexOf(c)); }
        }

        public string Label
        {
            get { return Data((d, c) => c.Label ?? ""); }
        }

        private CardData Card(VaultData d)
        {
            return d.Cards.Find(k => k.Controls.Exists(x => x.Id == id));
        }

        private static object Bound(EdmVariableType type, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            CultureInfo ci = CultureInfo.InvariantCulture;
            switch (type)
            {
                case EdmVariableType.EdmVarType_Float:
                    return float.Parse(text, ci);
                case EdmVariableType.EdmVarType_Date:
                case EdmVariableType.EdmVarType_Bool:
                    return null;
                default:
                    return int.Parse(text, ci);
            }
        }

        private T Data<T>(Func<VaultData, CardControlData, T> query)
        {
            return vault.Read(d =>
            {
                CardData card = Card(d);
                if (card == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_CARD_NOT_FOUND);
                }
                return query(d, card.Controls.Find(x => x.Id == id));
            });
        }
    }
}
