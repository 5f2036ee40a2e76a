/*
 * Renders an enum type as JavaScript source for a frozen object that maps each member name to its
 * numeric value.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.Caching;
using System.Text;

namespace EPDMCompanionMVC.Helpers
{
    public class JsonWriter
    {
        public static string ConvertEnum<T>() where T : struct, IConvertible
        {
            // The generic constraint also admits non-enum structs such as int, so the check has to
            // run at run time.
            if(!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }
            string[] names = Enum.GetNames(typeof(T));
            var sb = new StringBuilder();
            var addComma = false;

            sb.AppendLine("Object.freeze({");

            foreach (string name in names)
            {
                if(addComma)
                {
                    sb.AppendLine(",");
                }
                else
                {
                    addComma = true;
                }

                T tValue;
                Enum.TryParse(name, out tValue);
                sb.Append("\t");
                sb.Append("\"" + name + "\": ");
                
                // Converting through the value's own type code yields the underlying number. An
                // enum with A = 1 and B = 2 gives Object.freeze({ "A": 1, "B": 2}) over several
                // lines.
                var value = Convert.ChangeType(tValue, tValue.GetTypeCode());

                sb.Append(value);
            }
            sb.Append("})");
            return sb.ToString();
        }
    }
}
