namespace VSS2VCS
{
    /// <summary>
    /// Date and User must match a label's exactly; RevHash is empty for Subversion.
    /// </summary>
    public class RevInfo
    {
        public string Date{get;set;}
        public string User{get;set;}
        public string RevHash{get;set;}
    }
}
