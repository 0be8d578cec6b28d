namespace VSS2VCS
{
    /// <summary>
    /// Date is a VSS date string, matched to RevInfo.Date by equality.
    /// </summary>
    public class VSSLabel
    {
        public string LabelName{get;set;}
        public string LabelComment{get;set;}
        public string Date{get;set;}
        public string User{get;set;}

    }
}
