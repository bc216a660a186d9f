/*
 * Builds an HBCI segment from its parsed data element groups. FromGroups reads the header from the
 * first group's elements, which are name, number, version and an optional reference number, and
 * keeps every later group in Groups. ToString prints the header line and then each group on its
 * own line.
 */
using System;
using System.Collections.Generic;

namespace LanteVio.Protocols.HBCI
{
    public class Segment
    {
        public Segment()
        {
            Groups = new List<DataElementGroup>();
        }

        public List<DataElementGroup> Groups
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public int Number
        {
            get;
            set;
        }

        public int RefNumber
        {
            get;
            set;
        }
        public int Version
        {
            get;
            set;
        }

        public static Segment FromGroups(List<DataElementGroup> groups)
        {
            int number, version;
            // The header needs at least three elements with a numeric number and version, or a
            // plain Exception is thrown. For example, elements "ABC", "1", "3" give Name ABC,
            // Number 1 and Version 3.
            if (groups.Count >= 1 && groups[0].Elements.Count >= 3 && int.TryParse(groups[0].Elements[1], out number) && int.TryParse(groups[0].Elements[2], out version))
            {
                Segment ret = new Segment();
                ret.Name = groups[0].Elements[0];
                ret.Number = number;
                ret.Version = version;

                int refNumber;
                // RefNumber stays 0 when the fourth element is absent or not numeric.
                if (groups[0].Elements.Count >= 4 && int.TryParse(groups[0].Elements[3], out refNumber))
                {
                    ret.RefNumber = refNumber;
                }

                bool first = true;
                foreach (DataElementGroup group in groups)
                {
                    // Skips the first group, since it is the header already read above.
                    if (!first)
                        ret.Groups.Add(group);
                    first = false;
                }
                return ret;
            }
            else
                throw new Exception();
        }

        public override string ToString()
        {
            string ret = Name + "(" + Version + "): " + Number + Environment.NewLine;
            foreach (DataElementGroup group in Groups)
                ret += group.ToString() + Environment.NewLine;
            return ret;
        }
    }
}
