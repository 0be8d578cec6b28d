namespace VSS2VCS
{
    /// <summary>
    /// Data is a VSS date string, matched to RevInfo.Data by equality.
    /// </summary>
    public class VSSLabel
    {
        public string LabelName{get;set;}
        public string LabelComment{get;set;}
        public string Data{get;set;}
        public string User{get;set;}

    }
}
