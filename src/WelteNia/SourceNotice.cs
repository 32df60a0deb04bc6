namespace WelteNia
{
    /// <summary>
    /// Points a reader of the compiled mod at its source; it changes nothing at run time.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = false)]
    internal sealed class SourceNoticeAttribute : System.Attribute
    {
        internal SourceNoticeAttribute(string notice) { Notice = notice; }

        internal string Notice { get; }
    }
}
