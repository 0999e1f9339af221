/*
 * Plain data holder for a message made of title, head, content and tail texts.
 */
namespace SmartDS
{
    public class EviMessage
    {


        public EviMessage()
        {
        }

        public string Title { get; set; }

        public string Head { get; set; }

        public string Content { get; set; }

        public string Tail { get; set; }

    }
}
