namespace Arc.Communication.Common.Exceptions
{
    /// <summary>
    /// Error codes of the baud rate control; NONE reports no error.
    /// </summary>
    public static class BaudrateControl
    {
        public const int NONE = 0;
    }
}
