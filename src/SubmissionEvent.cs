/*
 * Holds one distinct saved event line, split into module, name and optional custom text, with how
 * many times that line appeared.
 */
namespace ZenroRen
{
    internal sealed class SubmissionEvent
    {
        public SubmissionEvent()
        {
        }

        public string Module
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }
        public string Cust
        {
            get; set;
        }
        public int Count
        {
            get; set;
        }
    }
}
