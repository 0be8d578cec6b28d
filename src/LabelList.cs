/*
 * Keeps labels with their comment, date and user, at most one entry per name, in the order they
 * were first added.
 */
using System.Collections.Generic;

namespace VSS2VCS
{
    public class LabelList
    {
        public List<VSSLabel> label
        {
            get { return _label; }
            private set { _label = value; }
        }
        public bool AddLabel(string label,string labelcomment,string date,string user)
        {
            // Empty and repeated names both return false; a repeated name keeps the first entry's
            // date and user.
            if (label == "")
            {
                return false;
            }

            if ( _label.Exists( x => x.LabelName == label))
            {
                return false;
            }
            else
            {
                _label.Add(new VSSLabel{LabelName = label, LabelComment = labelcomment, Date = date, User =user});
            }
            return true;
        }
        private List<VSSLabel> _label = new List<VSSLabel>();
    }
}
