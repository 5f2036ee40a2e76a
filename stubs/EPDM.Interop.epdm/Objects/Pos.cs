// Stand-in for the vault client API: position cursors (IEdmPos5) and string lists (IEdmStrLst5).
using System.Collections;
using System.Collections.Generic;

namespace EPDM.Interop.epdm.Server
{
    // A cursor over a fixed list. Next() returns the current item and moves this same cursor on;
    // IsNull turns true after the last item.
    internal sealed class PosObject : IEdmPos5
    {
        private readonly List<object> items = new List<object>();
        private int index;

        public PosObject(IEnumerable items)
        {
            if (items != null)
            {
                foreach (object item in items)
                {
                    this.items.Add(item);
                }
            }
        }

        public bool IsNull
        {
            get { return index >= items.Count; }
        }

        // Returns null once the list is exhausted.
        public object Next()
        {
            if (IsNull)
            {
                return null;
            }
            return items[index++];
        }

        // GetNextXxx(pos) helper for the objects handing out cursors.
        public static object Next(IEdmPos5 pos)
        {
            PosObject p = pos as PosObject;
            return p != null ? p.Next() : null;
        }
    }

    internal sealed class StrLstObject : IEdmStrLst5
    {
        private readonly List<string> strings;

        public StrLstObject(IEnumerable<string> strings)
        {
            this.strings = new List<string>(strings ?? new string[0]);
        }

        public IEdmPos5 GetHeadPosition()
        {
            return new PosObject(strings);
        }

        public string GetNext(IEdmPos5 poPos)
        {
            return (string)PosObject.Next(poPos);
        }
    }
}
