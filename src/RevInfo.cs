namespace VSS2VCS
{
    /// <summary>
    /// Data and User must match a label's exactly; RevHash is empty for Subversion.
    /// </summary>
    public class RevInfo
    {
        public string Data{get;set;}
        public string User{get;set;}
        public string RevHash{get;set;}
    }
}
